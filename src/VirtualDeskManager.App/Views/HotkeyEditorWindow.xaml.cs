using System.Windows;
using System.Windows.Controls;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Diagnostics;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Hotkeys;

namespace VirtualDeskManager.App.Views;

/// <summary>
/// The dialog over <see cref="HotkeyEditorViewModel"/>. The keys are recorded with a low-level
/// hook, so combinations that Windows or other programs own can be recorded too.
/// </summary>
public partial class HotkeyEditorWindow : Window
{
    private readonly HotkeyEditorViewModel _editor;
    private readonly KeyCaptureHook _capture;
    private CaptureSlot _slot;
    private Button? _recording;

    public HotkeyEditorWindow(HotkeyEditorViewModel editor, IAppLogger logger)
    {
        InitializeComponent();
        // The settings editors follow the system's light or dark mode.
        Settings.FluentTheme.Apply(this);
        _editor = editor;
        DataContext = editor;

        _capture = new KeyCaptureHook(logger);
        _capture.KeyCaptured += OnKeyCaptured;
        Closed += (_, _) => _capture.Dispose();

        CapturePrimary.Click += (_, _) => Record(CapturePrimary, CaptureSlot.Primary);
        CaptureAlternate.Click += (_, _) => Record(CaptureAlternate, CaptureSlot.Alternate);
        ClearAlternate.Click += (_, _) => _editor.ClearAlternate();
        Overwrite.Click += (_, _) => _editor.ConfirmOverwrite();
        SaveButton.Click += (_, _) =>
        {
            Result = _editor.TryBuild();
            if (Result is not null)
            {
                DialogResult = true;
            }
        };
    }

    /// <summary>The edited shortcut once saved.</summary>
    public HotkeyDefinition? Result { get; private set; }

    private void Record(Button button, CaptureSlot slot)
    {
        StopRecording();
        if (!_capture.Start())
        {
            return;
        }

        _slot = slot;
        _recording = button;
        button.Content = Loc.Get("HotkeyEditor.Press");
    }

    private void OnKeyCaptured(object? sender, KeyCapturedEventArgs e)
    {
        // The hook has to return at once, so the capture is handled after it.
        Dispatcher.BeginInvoke(() =>
        {
            if (_recording is null)
            {
                return;
            }

            _editor.Capture(e.Modifiers, e.Key, _slot);
            StopRecording();
        });
    }

    private void StopRecording()
    {
        _capture.Stop();
        if (_recording is not null)
        {
            _recording.Content = Loc.Get("HotkeyEditor.Record");
            _recording = null;
        }
    }
}
