/*
 * Hosts a settings screen as a list of sections, each one a page built up front that shares the
 * main view model, and the navigation list chooses which page fills the host. A search box walks
 * the logical tree of every listed page, including pages not on screen. It matches accent- and
 * case-insensitive tokens against each visible SettingItem's texts and group path, and shows a
 * result list in place of the page. Clicking a result navigates to the item, expands its groups,
 * scrolls to it and flashes it. F1 opens help for the item under the pointer or keyboard focus, or
 * else for the current section. The view model's dialog requests are served by owned modal windows
 * and file pickers, and a language change reapplies flow direction, refreshes texts and reruns the
 * search.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VirtualDeskManager.App.ViewModels;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.Views.Settings;

public partial class PanelAjustes : UserControl
{
    /// <summary>
    /// Shared view model: every page gets it as DataContext, and the constructor gives it the
    /// dialog callbacks.
    /// </summary>
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Sections offered in the navigation list, in display order. Search, GoTo and help only look
    /// at these, so pages removed in the constructor are never searched.
    /// </summary>
    private readonly List<SettingsSection> _sections;
    /// <summary>
    /// Section last shown by Show, or null before the first navigation. It restores the title and
    /// intro when the query is cleared and is the F1 fallback.
    /// </summary>
    private SettingsSection? _current;

    public PanelAjustes(MainViewModel viewModel)
    {
        // Must run first, because the named elements used below (Nav, SearchBox and others) are
        // created by it.
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        // Los cuadros que abren una ventana aparte (editor de atajo,
        // reglas, copias de seguridad) se conectan aquí.
        _viewModel.EditHotkeyRequested = ShowHotkeyEditor;
        _viewModel.EditRuleRequested = ShowRuleEditor;
        _viewModel.ConfirmRequested = Confirm;
        _viewModel.RestoreBackupRequested = ShowBackupWindow;
        // Both pickers return null when the user cancels, so the view model receives either a path
        // or nothing.
        _viewModel.ChooseExportFileRequested = ChooseExportFile;
        _viewModel.ChooseImportFileRequested = ChooseImportFile;

        // Every page is built now rather than on first visit, so the search can walk its logical
        // tree before it has ever been displayed.
        _sections =
        [
            new("home", "Home", "\uE80F", new HomePage { DataContext = viewModel }),
            new("desktops", "Desktops", "\uE7C4", new DesktopsPage { DataContext = viewModel }),
            new("windows", "Windows", "\uE771", new WindowsPage { DataContext = viewModel }),
            new("automations", "Automations", "\uE945", new AutomationsPage { DataContext = viewModel }),
            new("zones", "Zones", "\uE80A", new ZonesPage { DataContext = viewModel }),
            new("hotkeys", "Hotkeys", "\uE765", new HotkeysPage { DataContext = viewModel }),
            new("console", "Console", "\uE756", new ConsolePage { DataContext = viewModel }),
            new("backup", "Backup", "\uE81C", new BackupPage { DataContext = viewModel }),
            new("general", "General", "\uE713", new GeneralPage { DataContext = viewModel }),
            new("tools", "Tools", "\uE90F", new ToolsPage { DataContext = viewModel }),
            new("help", "Help", "\uE897", new HelpPage { DataContext = viewModel })
        ];

        // Estos paneles se crean, pero no se muestran en Ajustes.
        _sections.RemoveAll(s => s.Key is "desktops" or "automations" or "zones");

        // Selecting index 0 lets the selection handler show the first remaining section and set
        // _current.
        Nav.ItemsSource = _sections;
        Nav.SelectedIndex = 0;
        ApplyFlowDirection();

        // The subscription only lasts while the control is loaded, so the Loc singleton holds no
        // handler after unloading; loading again subscribes again.
        Loaded += (_, _) => Loc.Instance.LanguageChanged += OnLanguageChanged;
        Unloaded += (_, _) => Loc.Instance.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// Avisa de que el usuario quiere salir de los ajustes.
    /// </summary>
    public event EventHandler? Volver;

    private void OnVolver(object sender, RoutedEventArgs e)
    {
        // Hides any open help before raising Volver, so coming back later does not show stale
        // help.
        HelpPanel.Visibility = Visibility.Collapsed;
        Volver?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Vuelve a cargar los datos de todas las secciones, como al abrir la
    /// ventana.
    /// </summary>
    public void Refrescar()
    {
        // Delegates entirely to the view model; the pages follow through their shared DataContext.
        _viewModel.RefreshEverything();
    }

    /// <summary>
    /// Da el foco al cuadro de búsqueda y selecciona lo que hubiera escrito, para
    /// empezar a teclear sin borrar nada.
    /// </summary>
    public void Buscar()
    {
        // Same action as Ctrl+F in OnPreviewKeyDown.
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>
    /// La ventana que contiene los ajustes, para usarla como propietaria de
    /// los diálogos que se abren desde aquí.
    /// </summary>
    private Window? Dueno => Window.GetWindow(this);

    private void OnNavigate(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null when the selection is cleared, and then nothing changes.
        if (Nav.SelectedItem is SettingsSection section)
            Show(section);
    }

    private void Show(SettingsSection section)
    {
        // The same page instance is hosted on every visit, so its state, such as expanded groups,
        // carries over.
        _current = section;
        PageTitle.Text = section.Title;
        PageIntro.Text = section.Intro;
        PageHost.Content = section.Page;

        // Navigating discards the query. Setting Text raises TextChanged, so OnSearchChanged also
        // runs with an empty query.
        if (SearchBox.Text.Length > 0)
            SearchBox.Text = string.Empty;

        // Makes sure the page, not the result list, is visible even when no text change fires.
        ShowResults(false);

        // A newly shown section starts at the top instead of keeping the previous scroll offset.
        Scroller.ScrollToTop();
    }

    /// <summary>
    /// Abre una sección concreta por su clave (`hotkeys`, `backup`...).
    /// </summary>
    public void GoTo(string key)
    {
        // Unknown keys are ignored, including those of the removed sections.
        var section = _sections.FirstOrDefault(s => s.Key == key);
        if (section is null)
            return;

        // Reassigning the selected item raises no SelectionChanged, so Show is called directly; it
        // still clears the search and scrolls to the top, which Reveal relies on.
        if (Nav.SelectedItem == section)
            Show(section);
        else
            Nav.SelectedItem = section;
    }

    private void OnGoToSection(object sender, ExecutedRoutedEventArgs e)
    {
        // The command parameter must be a section key string; anything else is ignored.
        if (e.Parameter is not string key)
            return;

        GoTo(key);
    }

    // ------------------------------------------------------------------
    // Búsqueda
    // ------------------------------------------------------------------

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Trimmed, so a query made only of spaces counts as empty.
        var query = SearchBox.Text.Trim();
        if (query.Length == 0)
        {
            ShowResults(false);
            if (_current is not null)
            {
                PageTitle.Text = _current.Title;
                PageIntro.Text = _current.Intro;
            }

            return;
        }

        // Example: "Atajo  teclado" normalizes to "atajo  teclado" and splits into two tokens; the
        // double space yields no empty token.
        var tokens = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = new List<SearchHit>();

        foreach (var section in _sections)
        {
            // Walks the logical tree, so items inside collapsed expanders are found even though
            // they are not rendered.
            foreach (var item in Descendants<SettingItem>(section.Page))
            {
                // Items hidden by their own Visibility or an ancestor's are skipped; content of a
                // collapsed Expander keeps Visible and still counts.
                if (!IsShown(item, section.Page))
                    continue;

                var path = PathOf(item, section);
                // The path is part of the text, so a query can match a group or section title and
                // not only the item's own texts.
                var haystack = Normalize(item.SearchText + " " + path);
                // Every token must appear as a substring, in any order: tokens "cursor" and "foco"
                // both match "el foco le sigue al cursor".
                if (tokens.All(haystack.Contains))
                    hits.Add(new SearchHit(item, section, path));
            }
        }

        PageTitle.Text = Loc.Get("Search.Title");
        PageIntro.Text = Loc.Format("Search.Results", hits.Count, query);
        // Hits stay in section order, then in tree order within each page.
        ResultList.ItemsSource = hits;
        NoResults.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowResults(true);
    }

    private void ShowResults(bool searching)
    {
        // The result list and the page host are shown one at a time, never together.
        Results.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        PageHost.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnResultClick(object sender, RoutedEventArgs e)
    {
        // Each result row's DataContext is its SearchHit.
        if ((sender as FrameworkElement)?.DataContext is not SearchHit hit)
            return;

        Reveal(hit.Section, hit.Item);
    }

    /// <summary>
    /// Abre la sección del ajuste y se encarga de que se vea: despliega
    /// los grupos plegados que lo contengan y le da un breve parpadeo para
    /// que el ojo lo localice.
    /// </summary>
    private void Reveal(SettingsSection section, SettingItem item)
    {
        // Goes through GoTo even when the section is already current, so the query is cleared and
        // the page replaces the results.
        GoTo(section.Key);

        // Expands every Expander between the item and the root, so nested collapsed groups all
        // open.
        for (DependencyObject? node = LogicalTreeHelper.GetParent(item);
             node is not null;
             node = LogicalTreeHelper.GetParent(node))
        {
            if (node is Expander expander)
                expander.IsExpanded = true;
        }

        // Deferred to Loaded priority so the newly hosted page and the expanded groups are laid
        // out before BringIntoView works out the position.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
        {
            item.BringIntoView();
            item.Flash();
        }));
    }

    /// <summary>
    /// Quita los acentos y lleva a minúsculas, para que buscar "automatizacion"
    /// o "ordenes" encuentre igual lo que está escrito con tilde.
    /// </summary>
    private static string Normalize(string text)
    {
        var builder = new StringBuilder(text.Length);
        // FormD splits an accented letter into its base letter plus combining marks, e.g. "é" into
        // "e" and U+0301; dropping NonSpacingMark leaves "e".
        var decomposed = text.Normalize(NormalizationForm.FormD);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;

            // Invariant lowercasing keeps matching independent of the current culture.
            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }

    private static bool IsShown(DependencyObject item, DependencyObject page)
    {
        // Stops before the page, so only the content inside it decides; whether the page itself is
        // hosted or visible is ignored.
        for (DependencyObject? node = item; node is not null && node != page;
             node = LogicalTreeHelper.GetParent(node))
        {
            if (node is UIElement ui && ui.Visibility != Visibility.Visible)
                return false;
        }

        return true;
    }

    /// <summary>
    /// La ruta de grupos en la que vive un ajuste, tal como la ve el usuario:
    /// «Ventanas › El foco le sigue al cursor». Sirve para saber en qué grupo
    /// estaba aunque haya encontrado por otra cosa.
    /// </summary>
    private static string PathOf(DependencyObject item, SettingsSection section)
    {
        var groups = new List<string>();
        for (DependencyObject? node = LogicalTreeHelper.GetParent(item);
             node is not null && node != section.Page;
             node = LogicalTreeHelper.GetParent(node))
        {
            // Only non-empty string headers add a step; a header holding an element adds nothing.
            if (node is HeaderedContentControl { Header: string header } && header.Length > 0)
                groups.Insert(0, header);
        }

        // Example: an item in group "Focus" on a section titled "Windows" gives "Windows › Focus".
        groups.Insert(0, section.Title);
        return string.Join(" › ", groups);
    }

    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            // Logical children can be plain strings or other non-tree objects, which are skipped.
            if (child is not DependencyObject node)
                continue;

            if (node is T match)
                yield return match;

            // Depth-first and pre-order: a match is yielded before its own descendants, which are
            // searched as well.
            foreach (var nested in Descendants<T>(node))
                yield return nested;
        }
    }

    // ------------------------------------------------------------------
    // Ayuda de un ajuste y atajos
    // ------------------------------------------------------------------

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Preview handling runs before child controls see the key, so F1 and Ctrl+F work even
        // while a text box has focus.
        if (e.Key == Key.F1)
        {
            ShowHelp();
            e.Handled = true;
        }
        else if (e.Key == Key.F
                 && Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && HelpPanel.Visibility == Visibility.Visible)
        {
            HelpPanel.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SearchBox.Text.Length > 0)
        {
            SearchBox.Text = string.Empty;
            e.Handled = true;
        }

        // Always passed on to the base class; setting Handled is what stops further routing.
        base.OnPreviewKeyDown(e);
    }

    private void ShowHelp()
    {
        // Lo que tenga el puntero, para que F1 funcione también pasando el
        // ratón por encima; si no, lo que tenga el foco de teclado; y si
        // tampoco, la ayuda general de la sección.
        var item = Ancestor<SettingItem>(Mouse.DirectlyOver as DependencyObject)
                   ?? Ancestor<SettingItem>(Keyboard.FocusedElement as DependencyObject);

        // The item's section is found by tree containment; if no listed page contains it, no help
        // is shown.
        var section = item is null
            ? _current
            : _sections.FirstOrDefault(s => IsInside(item, s.Page));
        if (section is null)
            return;

        if (item is not null)
        {
            // An item with a blank header takes its path as the title.
            HelpTitle.Text = string.IsNullOrWhiteSpace(item.Header)
                ? PathOf(item, section)
                : item.Header;
            HelpWhere.Text = PathOf(item, section);

            // Blank texts are dropped and exact duplicates collapsed, so a Tip equal to the
            // Description shows once.
            var texts = new[] { item.Description, item.Tip, item.Help }
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct()
                .ToList();

            if (texts.Count == 0)
                texts.Add(Loc.Get("HelpPanel.NoMore"));

            HelpText.ItemsSource = texts;
        }
        else
        {
            HelpTitle.Text = section.Title;
            HelpWhere.Text = Loc.Get("HelpPanel.Section");
            HelpText.ItemsSource = new[] { section.Intro, section.Help, Loc.Get("HelpPanel.PointAt") }
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct()
                .ToList();
        }

        HelpPanel.Visibility = Visibility.Visible;
    }

    private void OnCloseHelp(object sender, RoutedEventArgs e)
    {
        HelpPanel.Visibility = Visibility.Collapsed;
    }

    private static bool IsInside(DependencyObject item, DependencyObject page)
    {
        for (DependencyObject? node = item; node is not null; node = LogicalTreeHelper.GetParent(node))
        {
            if (node == page)
                return true;
        }

        return false;
    }

    private static T? Ancestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node is not null)
        {
            if (node is T match)
                return match;

            // The visual parent is tried first because the pointer may be over an element inside a
            // template; non-visual nodes such as text elements only have a logical parent.
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Diálogos
    // ------------------------------------------------------------------

    private Core.Models.HotkeyDefinition? ShowHotkeyEditor(HotkeyEditorViewModel editor)
    {
        // Owner and FlowDirection are copied so the dialog stays above the settings window and
        // mirrors with it in right-to-left languages.
        var window = new HotkeyEditorWindow(editor, _viewModel.Logger)
        {
            Owner = Dueno,
            FlowDirection = FlowDirection
        };

        // Returns null when the dialog was cancelled or closed without confirming.
        return window.ShowDialog() == true ? window.Result : null;
    }

    private Core.Rules.WindowRule? ShowRuleEditor(RuleEditorViewModel editor)
    {
        var window = new RuleEditorWindow(editor)
        {
            Owner = Dueno,
            FlowDirection = FlowDirection
        };

        return window.ShowDialog() == true ? window.Result : null;
    }

    private Core.Backup.BackupOutcome ShowBackupWindow(BackupViewModel backups)
    {
        var window = new BackupWindow(backups)
        {
            Owner = Dueno,
            FlowDirection = FlowDirection
        };

        // The dialog's return value is ignored; the outcome is read from the window however it was
        // closed.
        window.ShowDialog();
        return window.Outcome;
    }

    private string? ChooseExportFile(string suggestedName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = suggestedName,
            DefaultExt = ".vdesk",
            Filter = Loc.Get("Backup.FileFilter"),
            AddExtension = true
        };

        return dialog.ShowDialog(Dueno) == true ? dialog.FileName : null;
    }

    private string? ChooseImportFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            DefaultExt = ".vdesk",
            Filter = Loc.Get("Backup.FileFilter"),
            CheckFileExists = true
        };

        // Cancelling the picker returns null without asking anything.
        if (dialog.ShowDialog(Dueno) != true)
            return null;

        // Antes de pisar lo que hay, se pregunta.
        var confirm = MessageBox.Show(
            Dueno,
            Loc.Instance.Format("Backup.ConfirmRestore", System.IO.Path.GetFileName(dialog.FileName)),
            Loc.Get("Backup.Title"),
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);

        return confirm == MessageBoxResult.OK ? dialog.FileName : null;
    }

    private bool Confirm(string question)
    {
        return MessageBox.Show(
            Dueno,
            question,
            "Virtual Desk Manager",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Posted to the dispatcher so the work runs on this control's thread after the raising
        // code has returned.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyFlowDirection();

            foreach (var section in _sections)
                section.RefreshTexts();

            HelpPanel.Visibility = Visibility.Collapsed;
            // Reruns the search with the new texts; with an empty query this restores the
            // translated title and intro. The handler never reads its event args.
            OnSearchChanged(SearchBox, null!);
        }));
    }

    /// <summary>
    /// La interfaz se refleja si el idioma es de derecha a izquierda.
    /// </summary>
    private void ApplyFlowDirection()
    {
        // Runs at construction and on every language change, so the whole subtree mirrors at once.
        FlowDirection = Loc.Instance.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }
}
