using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VirtualDeskManager.Core.Localization;

namespace VirtualDeskManager.App.Views.Settings;

/// <summary>
/// The settings window's loading overlay, shown over whichever surface is busy.
/// </summary>
public sealed class Loading : Border
{
	public static readonly DependencyProperty IsActiveProperty =
		DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(Loading),
			new PropertyMetadata(false, (d, _) => ((Loading)d).Refresh()));

	public static readonly DependencyProperty TextProperty =
		DependencyProperty.Register(nameof(Text), typeof(string), typeof(Loading),
			new PropertyMetadata("", (d, _) => ((Loading)d).Refresh()));

	public static readonly DependencyProperty CompactProperty =
		DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(Loading),
			new PropertyMetadata(false, (d, _) => ((Loading)d).Build()));

	// Brief operations finish quickly, so the elapsed counter stays hidden for the first
	// few seconds and only appears once the wait is long enough to be worth reporting.
	private static readonly TimeSpan ShowElapsedAfter = TimeSpan.FromSeconds(3);

	/// <summary>
	/// Start of the current busy period; set only when the overlay goes from hidden to visible.
	/// </summary>
	private DateTime _since;
	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
	private readonly TextBlock _title = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
	private readonly TextBlock _hint = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
	private readonly TextBlock _elapsed = new() { TextAlignment = TextAlignment.Center };

	public Loading()
	{
		// Hidden until IsActive becomes true.
		Visibility = Visibility.Collapsed;
		_timer.Tick += (_, _) => ShowElapsed();
		// The counter stops when the overlay leaves the visual tree and resumes through
		// Refresh() when it is loaded again.
		Unloaded += (_, _) => _timer.Stop();
		// Resumes the counter after re-entering the visual tree if the overlay is still active.
		Loaded += (_, _) => Refresh();
		Build();
	}

	public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
	public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

	/// <summary>
	/// Inline variant: a thin indeterminate bar with the hint and counter beside it,
	/// without the card background or padding.
	/// </summary>
	public bool Compact { get => (bool)GetValue(CompactProperty); set => SetValue(CompactProperty, value); }

	/// <summary>Convenience for call sites: set the message, then reveal or hide.</summary>
	public void Show(bool active, string text = "")
	{
		// Text is set before IsActive so the first Refresh on activation already shows the new
		// message.
		Text = text;
		IsActive = active;
	}

	private void Build()
	{
		// Rebuilding starts from a clean tree so switching Compact never leaves a text block
		// still parented under its previous container.
		foreach (var tb in new[] { _title, _hint, _elapsed })
			(tb.Parent as Panel)?.Children.Remove(tb);

		var bar = new ProgressBar { IsIndeterminate = true, Height = 4 };
		if (Compact)
		{
			// Compact drops the card background and padding; _title and _hint are not placed, and
			// the hint is folded into _elapsed by ShowElapsed.
			Background = null;
			Padding = new Thickness(0);
			bar.Width = 120;
			bar.VerticalAlignment = VerticalAlignment.Center;
			_elapsed.Margin = new Thickness(8, 0, 0, 0);
			_elapsed.VerticalAlignment = VerticalAlignment.Center;
			_elapsed.TextWrapping = TextWrapping.Wrap;
			_elapsed.MaxWidth = 340;
			_elapsed.SetResourceReference(StyleProperty, "Secondary");
			var inline = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
			inline.Children.Add(bar);
			inline.Children.Add(_elapsed);
			Child = inline;
			// Returns early so the full card layout below is not applied on top.
			return;
		}

		SetResourceReference(BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
		Padding = new Thickness(24);
		bar.Width = 220;
		bar.Margin = new Thickness(0, 0, 0, 14);
		_title.SetResourceReference(StyleProperty, "Body");
		_title.FontWeight = FontWeights.SemiBold;
		_hint.SetResourceReference(StyleProperty, "Secondary");
		_hint.Margin = new Thickness(0, 4, 0, 0);
		_elapsed.SetResourceReference(StyleProperty, "Secondary");
		_elapsed.Margin = new Thickness(0, 8, 0, 0);
		var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420 };
		panel.Children.Add(bar);
		panel.Children.Add(_title);
		panel.Children.Add(_hint);
		panel.Children.Add(_elapsed);
		Child = panel;
	}

	private void Refresh()
	{
		// An empty Text falls back to the localized default title.
		_title.Text = string.IsNullOrEmpty(Text) ? Loc.Get("Loading.Title") : Text;
		_hint.Text = Loc.Get("Loading.Hint");
		if (IsActive)
		{
			// Only a hidden-to-visible change resets _since, so a repeated activation or a text
			// change keeps the running count.
			if (Visibility != Visibility.Visible)
			{
				_since = DateTime.UtcNow;
				Visibility = Visibility.Visible;
			}
			// Updates immediately rather than waiting for the first one-second tick.
			ShowElapsed();
			_timer.Start();
		}
		else
		{
			Visibility = Visibility.Collapsed;
			_timer.Stop();
		}
	}

	private void ShowElapsed()
	{
		TimeSpan elapsed = DateTime.UtcNow - _since;
		// Whole seconds, shown from 3 s on: at 3.7 s this formats 3; before 3 s the text stays
		// empty.
		string text = elapsed < ShowElapsedAfter ? "" : Loc.Format("Loading.Elapsed", (int)elapsed.TotalSeconds);
		// In the compact variant the hint and the counter share one text block beside the bar.
		_elapsed.Text = Compact ? (text.Length > 0 ? Loc.Get("Loading.Hint") + " " + text : Loc.Get("Loading.Hint")) : text;
	}
}
