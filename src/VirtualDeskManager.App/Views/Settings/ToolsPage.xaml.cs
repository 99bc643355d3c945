/*
 * Keeps the diary list scrolled to its newest entry, following the diary view model found in the
 * data context while the page is loaded.
 */
using System.Windows.Controls;
using VirtualDeskManager.App.ViewModels;

namespace VirtualDeskManager.App.Views.Settings;

public partial class ToolsPage : UserControl
{
    public ToolsPage()
    {
        InitializeComponent();
        // El VM de diario vive con el hueco de la ventana: nos colgamos cuando lo tiene
        Loaded += (_, _) => Follow((DataContext as MainViewModel)?.Diary);
        Unloaded += (_, _) => Follow(null);
    }

    private DiaryViewModel? _diary;

    private void Follow(DiaryViewModel? diary)
    {
        // Unhooking the previous diary first keeps repeated loads from subscribing twice.
        if (_diary != null) _diary.Appended -= OnAppended;
        _diary = diary;
        if (_diary != null)
        {
            _diary.Appended += OnAppended;
            OnAppended(this, EventArgs.Empty);
        }
    }

    private void OnAppended(object? sender, EventArgs e)
    {
        // Skipped when the list is empty, since there is no last item to scroll to.
        if (DiaryList.Items.Count > 0)
            DiaryList.ScrollIntoView(DiaryList.Items[^1]!);
    }
}
