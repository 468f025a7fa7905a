/*
 * A popup card that shows one entry picked from a list of candidates. Render rebuilds the card's
 * whole content each time it runs. With an entry selected, the card shows its title, type label
 * and notes, plus buttons that raise the open, edit and discuss events. With no selection, it
 * lists one button per candidate; clicking one sets the selection and renders again.
 * LiveTranslation calls Render again when the language changes, so all labels are rebuilt in the
 * new language.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Belretor.Core.Library;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public sealed class ReferenceCard : Border
{
	private readonly IReadOnlyList<LocalBibleEntry> entries;
	private LocalBibleEntry? selected;

	public event Action<LocalBibleEntry, bool>? OpenRequested;
	public event Action<LocalBibleEntry>? DiscussRequested;
	public event Action? CloseRequested;

	public ReferenceCard(IReadOnlyList<LocalBibleEntry> candidates)
	{
		// A single candidate is selected at once, so no pick list is shown. With several
		// candidates the card starts on the list. With none, only the header and close button
		// appear.
		entries = candidates; selected = entries.Count == 1 ? entries[0] : null; Name = "ReferenceCard";
		Width = 320; MaxHeight = 420; Padding = new Thickness(18); CornerRadius = new CornerRadius(8);
		BorderThickness = new Thickness(1);
		// Dynamic resource bindings, so the brushes update if the "Paper" or "Rule" resources
		// change.
		Bind(BackgroundProperty, new DynamicResourceExtension("Paper"));
		Bind(BorderBrushProperty, new DynamicResourceExtension("Rule"));
		LiveTranslation.Observe(this, Render);
		Render();
	}

	private void Render()
	{
		var body = new StackPanel { Spacing = 12 };
		var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		header.Children.Add(new TextBlock { Text = selected?.Title ?? L10n.T("Choose a reference"), FontFamily = new FontFamily("Georgia"), FontSize = 22, TextWrapping = TextWrapping.Wrap });
		var close = Action("Close", () => CloseRequested?.Invoke()); Grid.SetColumn(close, 1); header.Children.Add(close);
		body.Children.Add(header);
		if (selected is { } entry)
		{
			// Any type other than "character" or "place" is labelled as Lore.
			body.Children.Add(new TextBlock { Text = L10n.T(entry.EntryType switch { "character" => "Character", "place" => "Place", _ => "Lore" }), 
				Classes = { "muted" }, FontSize = 11 });
			body.Children.Add(new SelectableTextBlock { Text = string.IsNullOrWhiteSpace(entry.BodyMarkdown) ? L10n.T("No notes yet.") : entry.BodyMarkdown, TextWrapping = TextWrapping.Wrap, MaxHeight = 180 });
			var commands = new WrapPanel { Orientation = Orientation.Horizontal };
			// The bool tells listeners the mode: false for opening in the index, true for editing
			// notes.
			commands.Children.Add(Action("Open in index", () => OpenRequested?.Invoke(entry, false)));
			commands.Children.Add(Action("Edit notes", () => OpenRequested?.Invoke(entry, true)));
			commands.Children.Add(Action("Discuss", () => DiscussRequested?.Invoke(entry)));
			body.Children.Add(commands);
		}
		else foreach (var choice in entries)
		{
			Button pick = new () { Content = choice.Title, Classes = { "quiet" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
			// The handler captures this candidate, sets it as the selection and rebuilds the card
			// into the detail layout.
			pick.Click += (_, _) => { selected = choice; Render(); }; body.Children.Add(pick);
		}
		// Horizontal scrolling is turned off so text wraps within the fixed 320 width, while
		// MaxHeight 420 makes long content scroll vertically.
		Child = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
	}

	private static Button Action(string title, Action action)
	{
		// The title passes through L10n.T each time a button is built, so labels follow language
		// changes when Render rebuilds them.
		var button = new Button { Content = L10n.T(title), Classes = { "quiet" }, FontSize = 12, Padding = new Thickness(7) };
		button.Click += (_, _) => action(); return button;
	}
}
