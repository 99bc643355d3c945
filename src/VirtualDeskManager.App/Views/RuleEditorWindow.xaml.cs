using System.Windows;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Rules;

namespace VirtualDeskManager.App.Views;

/// <summary>The dialog over <see cref="RuleEditorViewModel"/>.</summary>
public partial class RuleEditorWindow : Window
{
    public RuleEditorWindow(RuleEditorViewModel editor)
    {
        InitializeComponent();
        // The settings editors follow the system's light or dark mode.
        Settings.FluentTheme.Apply(this);
        DataContext = editor;

        SaveButton.Click += (_, _) =>
        {
            Result = editor.TryBuild();
            if (Result is not null)
            {
                DialogResult = true;
            }
        };
    }

    /// <summary>The edited rule once saved.</summary>
    public WindowRule? Result { get; private set; }
}
