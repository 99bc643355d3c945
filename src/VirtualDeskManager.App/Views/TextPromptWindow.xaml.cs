using System.Windows;

namespace VirtualDeskManager.App.Views;

/// <summary>A small modal dialog that asks for one line of text.</summary>
public partial class TextPromptWindow : Window
{
    private TextPromptWindow()
    {
        InitializeComponent();
        OkButton.Click += (_, _) => DialogResult = true;
        Loaded += (_, _) =>
        {
            Answer.Focus();
            Answer.SelectAll();
        };
    }

    /// <summary>
    /// Asks <paramref name="prompt"/> over <paramref name="owner"/>, starting from
    /// <paramref name="initial"/>. Returns the text, or null when cancelled.
    /// </summary>
    public static string? Ask(Window owner, string title, string prompt, string? initial)
    {
        var window = new TextPromptWindow
        {
            Owner = owner,
            Title = title,
            FlowDirection = owner.FlowDirection,
        };
        window.Prompt.Text = prompt;
        window.Answer.Text = initial ?? "";

        return window.ShowDialog() == true ? window.Answer.Text : null;
    }
}
