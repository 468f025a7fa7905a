/*
 * Exercises spell checking through the headless main window and directly through the spelling
 * session. The window test opens a chapter, inserts a misspelling, starts a check with
 * Ctrl+Shift+semicolon, waits for suggestions and then replaces the selected word. The session
 * tests cover issue offsets, how an edit moves an issue, and how ignore-all and ignore-once behave
 * across rechecks. The "MainWindow" collection keeps xUnit from running this class in parallel
 * with other classes in that collection.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Belretor.Desktop.Spelling;
using Belretor.Desktop.Views;
using Belretor.Tests.Persistence;
using Xunit;

namespace Belretor.Tests.Desktop;

[Collection("MainWindow")]
public class SpellingTests
{
	[AvaloniaFact]
	public async Task Check_spelling_selects_the_misspelt_word_and_a_suggestion_replaces_it()
	{
		await using var temp = await TempLibrary.CreateAsync();
		var (window, _, editor) = await ShellTests.OpenChapterAsync(temp);
		// Inserting at offset 0 of the new chapter gives a known layout: "A " is two characters,
		// so "speling" starts at index 2.
		editor.Document.Insert(0, "A speling test.");
		window.KeyPressQwerty(PhysicalKey.Semicolon, RawInputModifiers.Control | RawInputModifiers.Shift);
		var panel = window.FindControl<SpellingView>("SpellingPanel")!;
		var suggestions = panel.FindControl<ListBox>("SuggestionList")!;
		// The check runs asynchronously, so a filled suggestion list is the signal that it has
		// finished and the editor selection has been set.
		await ShellTests.Until(() => suggestions.ItemCount > 0);

		Assert.Equal((2, "speling"), (editor.SelectionStart, editor.SelectedText));
		suggestions.SelectedItem = "spelling";
		panel.FindControl<Button>("ReplaceWordButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		Assert.Equal("A spelling test.", editor.Text);
		window.Close();
	}

	[Fact]
	public async Task Finds_a_misspelt_word_at_its_offset_and_suggests_the_spelling()
	{
		using var session = new SpellingSession(null);
		// Only "speling" is reported, so neither "Aria" (passed in the extra word list) nor the
		// possessive "Aria’s" is flagged. The curly apostrophe is one UTF-16 character, so "Aria’s
		// " spans 7 characters and puts the issue at 7.
		await session.CheckAsync("Aria’s speling was fine.", "en-GB", ["Aria"], manual: true);

		var issue = Assert.Single(session.Issues);
		Assert.Equal((7, "speling"), (issue.Start, issue.Word));
		Assert.Contains("spelling", new SpellingEngine().Suggest("en-GB", issue.Word));
	}

	[Fact]
	public async Task An_edit_before_an_issue_moves_it_and_asks_for_a_rerun()
	{
		using var session = new SpellingSession(null);
		await session.CheckAsync("A speling test.", "en-GB", [], manual: true);

		// Replacing 1 character at offset 0 with 3 characters shifts later text by +2, so the
		// issue at 2 moves to 4 without a new check.
		session.Edit(0, 1, "The");

		var issue = Assert.Single(session.Issues);
		Assert.True(session.IsCurrent(issue, "The speling test."));
		Assert.Equal(4, issue.Start);
		Assert.True(session.NeedsRerun);
	}

	[Fact]
	public async Task Ignore_all_survives_a_recheck_and_ignore_once_keeps_other_places()
	{
		using var session = new SpellingSession(null);
		const string text = "Teh cat and teh dog. Recieve it.";
		await session.CheckAsync(text, "en-US", [], manual: true);
		// Issues[0] is "Teh" at 0; after ignore-all, Issues[0] is read again, and the later Empty
		// assertion needs it to be "Recieve" at 21 by then, which means lowercase "teh" was
		// dropped too.
		session.Ignore(session.Issues[0], all: true);
		session.Ignore(session.Issues[0]);

		// Rechecking identical text must keep both ignores in effect.
		await session.CheckAsync(text, "en-US", [], manual: true);

		Assert.Empty(session.Issues);
		// Inserting 12 characters moves the once-ignored "Recieve" from 21 to 33, so the recheck
		// reports only the new copy at 0.
		session.Edit(0, 0, "Recieve it. ");
		await session.CheckAsync("Recieve it. " + text, "en-US", [], manual: true);
		Assert.Equal([0], session.Issues.Select(i => i.Start));
	}
}
