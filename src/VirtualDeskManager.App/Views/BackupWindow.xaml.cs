/*
 * Code-behind for a dialog that lets the user restore or delete the backup selected in
 * BackupViewModel, each behind an OK/Cancel confirmation. A confirmed restore stores the view
 * model's result in Outcome and sets DialogResult from its Ok flag, which ends a modally shown
 * window. Delete leaves the window open, and the close button closes it without setting Outcome.
 */
using System.Windows;
using System.Windows.Controls;

using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Backup;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.Views;

public partial class BackupWindow : Window
{
    private readonly BackupViewModel _viewModel;

    public BackupWindow( BackupViewModel viewModel )
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        RestoreButton.Click += OnRestore;
        DeleteButton.Click += OnDelete;
        CloseButton.Click += ( _, _ ) => Close();
    }

    /// <summary>What happened, once the window closes.</summary>
    public BackupOutcome? Outcome { get; private set; }

    private void OnRestore( object sender, RoutedEventArgs e )
    {
        var chosen = _viewModel.Selected;
        // A click with no selection is ignored here rather than passed on to the view model.
        if ( chosen is null ) return;

        var answer = MessageBox.Show(
            this,
            Loc.Instance.Format( "Backup.ConfirmRestore", chosen.Taken ),
            Loc.Get( "Backup.Title" ),
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning );

        if ( answer != MessageBoxResult.OK ) return;

        Outcome = _viewModel.Restore();
        // DialogResult is set even when Restore fails, so a modal caller gets false and can read
        // the failure from Outcome.
        DialogResult = Outcome.Ok;
    }

    private void OnDelete( object sender, RoutedEventArgs e )
    {
        if ( _viewModel.Selected is null ) return;

        if ( MessageBox.Show( this, Loc.Get( "Backup.ConfirmDelete" ), Loc.Get( "Backup.Title" ), MessageBoxButton.OKCancel, MessageBoxImage.Question ) == MessageBoxResult.OK )
            _viewModel.Delete();
    }
}
