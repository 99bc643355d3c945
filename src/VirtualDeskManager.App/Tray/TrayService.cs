using VirtualDeskManager.App.Localization;
using VirtualDeskManager.Core.Localization;
using VirtualDeskManager.Core.Models;
using VirtualDeskManager.Windows.Native;

using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace VirtualDeskManager.App.Tray;

/// <summary>
/// The notification-area icon and its menu. Every menu item only raises an event; the App decides
/// what it does. No icon file ships with the app, so the icons are drawn here.
/// </summary>
public sealed class TrayService : IDisposable
{
    private const string AppName = "Virtual Desk Manager";

    // The commands the menu offers; they go to the last tracked or the foreground window.
    private static readonly CommandType[] Commands =
    [
        CommandType.ToggleAlwaysOnTop,
        CommandType.TogglePinWindow,
        CommandType.MoveWindowLeft,
        CommandType.MoveWindowRight,
        CommandType.RestoreWindowLayout,
        CommandType.ShowDesktopGrid,
        CommandType.ToggleDropDownConsole,
    ];

    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ContextMenuStrip _menu;
    private readonly WinForms.ToolStripMenuItem _open;
    private readonly WinForms.ToolStripMenuItem _settings;
    private readonly WinForms.ToolStripMenuItem _pauseRules;
    private readonly WinForms.ToolStripMenuItem _alwaysOpenHere;
    private readonly WinForms.ToolStripMenuItem _update;
    private readonly WinForms.ToolStripMenuItem _reload;
    private readonly WinForms.ToolStripMenuItem _exit;
    private readonly List<(WinForms.ToolStripMenuItem Item, CommandType Type)> _commandItems = [];

    private Drawing.Icon? _drawn;
    private nint _drawnHandle;
    private bool _paused;
    private int _number;
    private string _name = "";
    private string? _updateVersion;
    private bool _disposed;

    public TrayService()
    {
        _menu = new WinForms.ContextMenuStrip();
        _open = Item((_, _) => VdeskRequested?.Invoke(this, EventArgs.Empty));
        _settings = Item((_, _) => OpenSettingsRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(new WinForms.ToolStripSeparator());

        foreach (var type in Commands)
        {
            var command = type;
            _commandItems.Add((Item((_, _) => CommandRequested?.Invoke(this, command)), command));
        }

        _alwaysOpenHere = Item((_, _) => AlwaysOpenHereRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(new WinForms.ToolStripSeparator());
        // Toggled by hand, not CheckOnClick, so setting RulesPaused from code raises nothing.
        _pauseRules = Item((_, _) =>
        {
            _pauseRules!.Checked = !_pauseRules.Checked;
            PauseRulesChanged?.Invoke(this, _pauseRules.Checked);
        });
        _reload = Item((_, _) => ReloadRequested?.Invoke(this, EventArgs.Empty));
        _update = Item((_, _) => UpdateRequested?.Invoke(this, EventArgs.Empty));
        _update.Visible = false;
        _menu.Items.Add(new WinForms.ToolStripSeparator());
        _exit = Item((_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        // The texts are set each time the menu opens, so a language change shows without a restart.
        _menu.Opening += (_, _) => ApplyTexts();
        ApplyTexts();

        _icon = new WinForms.NotifyIcon { ContextMenuStrip = _menu };
        _icon.DoubleClick += (_, _) => VdeskRequested?.Invoke(this, EventArgs.Empty);
        Redraw();
        _icon.Visible = true;
    }

    public event EventHandler? VdeskRequested;
    public event EventHandler? OpenSettingsRequested;
    public event EventHandler? ReloadRequested;
    public event EventHandler? ExitRequested;
    public event EventHandler<bool>? PauseRulesChanged;
    public event EventHandler<CommandType>? CommandRequested;
    public event EventHandler? AlwaysOpenHereRequested;
    public event EventHandler? UpdateRequested;

    /// <summary>The check mark of the pause item. Setting it raises no event.</summary>
    public bool RulesPaused
    {
        get => _pauseRules.Checked;
        set => _pauseRules.Checked = value;
    }

    /// <summary>Switches between the normal and the paused icon.</summary>
    public void UpdateIcon(bool paused)
    {
        if (_paused == paused)
        {
            return;
        }

        _paused = paused;
        Redraw();
    }

    /// <summary>Shows a balloon notification.</summary>
    public void Notify(string title, string text)
    {
        _icon.ShowBalloonTip(5000, title, text, WinForms.ToolTipIcon.None);
    }

    /// <summary>Shows the install item for <paramref name="version"/>; null hides it.</summary>
    public void ShowUpdate(string? version)
    {
        _updateVersion = version;
        _update.Visible = version is not null;
        ApplyTexts();
    }

    /// <summary>
    /// Draws the desktop number on the icon and puts the name in the tooltip. Called every second,
    /// so nothing is redrawn while the number and name stay the same.
    /// </summary>
    public void UpdateDesktop(int number, string name)
    {
        if (_number == number && _name == name)
        {
            return;
        }

        _number = number;
        _name = name;
        Redraw();
    }

    /// <summary>Back to the plain icon.</summary>
    public void ClearDesktop() => UpdateDesktop(0, "");

    private WinForms.ToolStripMenuItem Item(EventHandler click)
    {
        var item = new WinForms.ToolStripMenuItem();
        item.Click += click;
        _menu.Items.Add(item);
        return item;
    }

    private void ApplyTexts()
    {
        _open.Text = Loc.Get("Tray.Open");
        _settings.Text = Loc.Get("Tray.Settings");
        foreach (var (item, type) in _commandItems)
        {
            item.Text = UiText.Command(type);
        }

        _alwaysOpenHere.Text = Loc.Get("Tray.AlwaysOpenHere");
        _pauseRules.Text = Loc.Get("Tray.PauseRules");
        _reload.Text = Loc.Get("Tray.Reload");
        _update.Text = Loc.Format("Tray.InstallUpdate", _updateVersion);
        _exit.Text = Loc.Get("Tray.Exit");
    }

    private void Redraw()
    {
        var text = AppName;
        if (_number > 0)
        {
            text += " · " + (_name.Length > 0 ? _name : Loc.Format("Vdesk.DesktopN", _number));
        }

        if (_paused)
        {
            text += " · " + Loc.Get("Tray.Paused");
        }

        // The tooltip takes at most 127 characters.
        _icon.Text = text.Length > 127 ? text[..127] : text;

        var previous = _drawn;
        var previousHandle = _drawnHandle;
        _drawn = Draw(_number, _paused, out _drawnHandle);
        _icon.Icon = _drawn;
        Release(previous, previousHandle);
    }

    /// <summary>
    /// A rounded square, blue or grey when paused, with the desktop number in it (none when 0).
    /// </summary>
    private static Drawing.Icon Draw(int number, bool paused, out nint handle)
    {
        var size = WinForms.SystemInformation.SmallIconSize.Width;
        using var bitmap = new Drawing.Bitmap(size, size);
        using (var graphics = Drawing.Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            graphics.Clear(Drawing.Color.Transparent);

            var fill = paused ? Drawing.Color.FromArgb(0x80, 0x80, 0x80) : Drawing.Color.FromArgb(0x00, 0x67, 0xC0);
            var box = new Drawing.RectangleF(0.5f, 0.5f, size - 1.5f, size - 1.5f);
            var radius = size / 4f;
            using (var path = new Drawing.Drawing2D.GraphicsPath())
            {
                path.AddArc(box.Left, box.Top, radius * 2, radius * 2, 180, 90);
                path.AddArc(box.Right - radius * 2, box.Top, radius * 2, radius * 2, 270, 90);
                path.AddArc(box.Right - radius * 2, box.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                path.AddArc(box.Left, box.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                path.CloseFigure();
                using var brush = new Drawing.SolidBrush(fill);
                graphics.FillPath(brush, path);
            }

            if (number > 0)
            {
                var digits = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Two digits need a smaller font to fit the square.
                var fontSize = size * (digits.Length > 1 ? 0.5f : 0.68f);
                using var font = new Drawing.Font("Segoe UI", fontSize, Drawing.FontStyle.Bold, Drawing.GraphicsUnit.Pixel);
                using var format = new Drawing.StringFormat
                {
                    Alignment = Drawing.StringAlignment.Center,
                    LineAlignment = Drawing.StringAlignment.Center,
                };
                graphics.DrawString(digits, font, Drawing.Brushes.White, new Drawing.RectangleF(0, 0, size, size), format);
            }
            else
            {
                // The plain icon: a small screen outline.
                using var pen = new Drawing.Pen(Drawing.Color.White, Math.Max(1f, size / 12f));
                var inset = size / 4f;
                graphics.DrawRectangle(pen, inset, inset, size - inset * 2, size - inset * 2 - size / 8f);
            }
        }

        // GetHicon makes a handle the icon does not own: it is destroyed in Release.
        handle = bitmap.GetHicon();
        return Drawing.Icon.FromHandle(handle);
    }

    private static void Release(Drawing.Icon? icon, nint handle)
    {
        icon?.Dispose();
        if (handle != 0)
        {
            User32.DestroyIcon(handle);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        Release(_drawn, _drawnHandle);
        _drawn = null;
        _drawnHandle = 0;
    }
}
