/*
 * Builds the extracted-evidence cards for the continuity view's knowledge area. It first imports
 * existing analysis for the current series into the local knowledge store, then loads that series'
 * entities, claims and decisions and renders one card per claim. Each card holds identity linking,
 * evidence rows, a correction form and decision buttons. A render version counter, together with
 * the captured area, is checked after awaits and in click handlers, so a superseded render stops
 * adding cards and its buttons do nothing. A saved decision discards that claim's draft and
 * re-renders, while drafts with unsaved edits keep their earlier card.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class ContinuityView : UserControl
{
    async Task RenderKnowledgeAsync()
    {
        // Incrementing before any await marks this call as the newest render, so any earlier call
        // still awaiting now fails its Active check.
        var renderVersion = ++knowledgeRenderVersion;
        var data = library as ILocalKnowledgeLibrary;
        ExtractedEvidencePanel.IsVisible = area != "timeline";
        // Cards need both the knowledge and the book-analysis capabilities of the library, and the
        // timeline area renders none of them.
        if (area == "timeline" || data is null || library is not ILocalBookAnalysisLibrary analysis) return;
        // Library, area and series are captured so that later awaits and handlers work on what
        // this render started with.
        var owner = library;
        var ownerArea = area;
        var ownerSeries = seriesId;
        // For example, if render 3 is still awaiting when render 4 raises the counter to 4, render
        // 3's Active returns false from then on.
        bool Active() => renderVersion == knowledgeRenderVersion && area == ownerArea;
        var service = new ContinuityKnowledgeService(owner, data, analysis);
        // Import runs before listing, so the lists already include claims derived from existing
        // analysis.
        await service.ImportAsync(ownerSeries);
        var entities = await data.ListKnowledgeEntitiesAsync(ownerSeries);
        var claims = await data.ListKnowledgeClaimsAsync(ownerSeries);
        var decisions = await data.ListKnowledgeDecisionsAsync(ownerSeries);
        // The grant is captured once and reused for every evidence eligibility check in this
        // render.
        var grant = await service.CaptureAsync(ownerSeries);
        if (!Active()) return;
        // Saves an author decision, then re-renders (KnowledgeDecisionSave in ContinuityView.3.cs).
        Task Decide(Guid claimId, Func<Task> save) => GuardAsync(async () =>
        {
            await save();
            if (!Active()) return;
            // Dropping the draft makes the re-render rebuild this card from the saved state
            // instead of reusing the old edited card.
            knowledgeDrafts.Remove(claimId);
            await RenderKnowledgeAsync();
            LiveTranslation.SetText(Status, () => L10n.T("Author knowledge decision saved."));
            Saved?.Invoke();
        });
        // Clearing only after the awaits and the Active check above keeps a stale render from
        // wiping a newer one's cards.
        ExtractedEvidenceCards.Children.Clear();
        foreach (var claim in claims)
        {
            // Single throws if no entity, or more than one, matches the claim's EntityId.
            var entity = entities.Single(e => e.Id == claim.EntityId);
            var decision = decisions.FirstOrDefault(d => d.ClaimId == claim.Id);
            // An author correction replaces the extracted assertion as the draft's starting value
            // and as the truth shown in the state line.
            var value = decision?.Current.Correction ?? claim.Assertion;
            // A missing or unedited draft is rebuilt from the current value, while an edited one
            // is kept so unsaved input survives re-renders.
            if (!knowledgeDrafts.TryGetValue(claim.Id, out var facts) || !facts.Dirty) knowledgeDrafts[claim.Id] = facts = new(value, entities, claims, claim.Id);
            // An edited draft that already has a card reuses that card as is, keeping its controls
            // and their state.
            if (facts.Dirty && facts.Card is not null) { ExtractedEvidenceCards.Children.Add(facts.Card); continue; }
            var stack = new StackPanel { Spacing = 9 };
            stack.Children.Add(Label(entity.Name, heading: true));
            stack.Children.Add(LiveTranslation.Text(Label(L10n.T("Provisional identity · matching names may refer to different people.")), () => L10n.T("Provisional identity · matching names may refer to different people.")));
            if (entity.Kind == "character")
            {
                // Character bible entries are fetched again for each character claim.
                var chars = (await owner.ListBibleEntriesAsync(ownerSeries)).Where(e => e.EntryType == "character").ToArray();
                // The first choice has a null Id, so saving it clears the entity's reference.
                var choices = new[] { new IdentityChoice(null, "Unlinked identity") }.Concat(chars.Select(e => new IdentityChoice(e.Id, e.Title))).ToArray();
                var links = new ComboBox { Name = "KnowledgeCharacterLink", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = choices };
                LiveTranslation.Name(links, () => L10n.T("Link to saved character"));
                // This falls back to the unlinked choice when ReferenceId matches no current
                // character entry.
                links.SelectedItem = links.Items.OfType<IdentityChoice>().FirstOrDefault(c => c.Id == entity.ReferenceId) ?? links.Items[0];
                var saveLink = LiveTranslation.Content(new Button { Name = "KnowledgeSaveCharacterLink", Tag = entity.Id, Content = L10n.T("Save identity link") }, () => L10n.T("Save identity link"));
                saveLink.Click += async (_, _) =>
                {
                    if (!Active()) return;
                    var character = (links.SelectedItem as IdentityChoice)?.Id;
                    // The link saves the entity rather than a claim decision, but goes through
                    // Decide so this claim's draft is cleared and the list re-renders.
                    await Decide(claim.Id, () => data.SaveKnowledgeEntityAsync(entity with { ReferenceId = character }));
                };
                stack.Children.Add(LiveTranslation.Text(Label(L10n.T("Link to saved character")), () => L10n.T("Link to saved character")));
                stack.Children.Add(links);
                stack.Children.Add(saveLink);
            }
            // A claim without a decision is shown as unconfirmed.
            var state = decision?.Current.Decision ?? "unconfirmed";
            stack.Children.Add(LiveTranslation.Text(Label($"{L10n.T(StateLabel(state))} · {L10n.T(TruthLabel(value.Truth))}"), () => $"{L10n.T(StateLabel(state))} · {L10n.T(TruthLabel(value.Truth))}"));
            stack.Children.Add(Label(claim.Assertion.Text));
            var corrected = decision?.Current.Correction;
            if (corrected is not null)
                stack.Children.Add(LiveTranslation.Text(Label($"{L10n.T("Author correction")}: {corrected.Text}"), () => $"{L10n.T("Author correction")}: {corrected.Text}"));
            var note = decision?.Current.Note;
            if (!string.IsNullOrEmpty(note)) stack.Children.Add(Label(note));
            foreach (var evidence in claim.Evidence)
            {
                var row = new StackPanel { Spacing = 5 };
                row.Children.Add(Label($"“{evidence.Quote}”"));
                // Chapters of the claim's book are loaded for each evidence item.
                var chapters = await owner.ListChaptersAsync(claim.BookId);
                var chapterTitle = chapters.FirstOrDefault(c => c.Id == evidence.ChapterId)?.Title ?? "";
                row.Children.Add(Label(chapterTitle));
                // Offset is shown as a UTF-16 position, alongside the hash of the source text the
                // quote came from.
                row.Children.Add(LiveTranslation.Header(new Expander { Header = L10n.T("Source details"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = LiveTranslation.Text(Label(""), () => L10n.F("Original source: {0} · UTF16 {1} · {2}", chapterTitle, evidence.Offset, evidence.SourceHash)) }, () => L10n.T("Source details")));
                // Evidence judged ineligible under the captured grant leaves the exact-source
                // button disabled.
                var eligible = await service.EvidenceEligibleAsync(grant, [evidence]);
                var open = LiveTranslation.Content(new Button { Name = "KnowledgeOpenSource", Tag = claim.Id, Content = L10n.T("Open exact source"), IsEnabled = eligible }, () => L10n.T("Open exact source"));
                open.Click += async (_, _) =>
                {
                    // Navigation waits for CanLeaveAsync, and an unset OpenKnowledgeSource counts
                    // the same as a failed open.
                    if (!Active() || !await CanLeaveAsync()) return;
                    if (OpenKnowledgeSource is null || !await OpenKnowledgeSource(claim.BookId, evidence))
                        LiveTranslation.SetText(Status, () => L10n.T("This source changed or was removed. The original quotation is retained."));
                };
                row.Children.Add(open);
                if (!eligible)
                {
                    row.Children.Add(LiveTranslation.Text(Label(L10n.T("Historical evidence · unavailable to current context")), () => L10n.T("Historical evidence · unavailable to current context")));
                    // The chapter still being present in the book's chapter list allows opening
                    // that chapter even though the exact source is unavailable.
                    bool currentBookActive = chapters.Any(c => c.Id == evidence.ChapterId);
                    if (currentBookActive)
                    {
                        var openChapter = LiveTranslation.Content(new Button { Name = "KnowledgeOpenCurrentChapter", Content = L10n.T("Open current chapter") }, () => L10n.T("Open current chapter"));
                        openChapter.Click += async (_, _) =>
                        {
                            if (Active() && await CanLeaveAsync()) SourceRequested?.Invoke(claim.BookId, evidence.ChapterId);
                        };
                        row.Children.Add(openChapter);
                    }
                }
                stack.Children.Add(row);
            }
            var correction = new StackPanel { Spacing = 8 };
            correction.Children.Add(LiveTranslation.Text(Label(L10n.T("Correct the fact without changing the manuscript or saved references.")), () => L10n.T("Correct the fact without changing the manuscript or saved references.")));
            correction.Children.Add(facts.Text);
            correction.Children.Add(LiveTranslation.Text(Label(L10n.T("Knowledge type")), () => L10n.T("Knowledge type")));
            correction.Children.Add(facts.Truth);
            correction.Children.Add(LiveTranslation.Text(Label(L10n.T("Believed by")), () => L10n.T("Believed by")));
            correction.Children.Add(facts.Believer);
            correction.Children.Add(LiveTranslation.Text(Label(L10n.T("Known by · leave unknown identities unselected")), () => L10n.T("Known by · leave unknown identities unselected")));
            correction.Children.Add(facts.Knowers);
            correction.Children.Add(LiveTranslation.Text(Label(L10n.T("Related identity")), () => L10n.T("Related identity")));
            correction.Children.Add(facts.Object);
            correction.Children.Add(facts.Relation);
            correction.Children.Add(facts.StoryWhen);
            correction.Children.Add(LiveTranslation.Text(Label(L10n.T("Reveal replaces an earlier belief")), () => L10n.T("Reveal replaces an earlier belief")));
            correction.Children.Add(facts.Supersedes);
            correction.Children.Add(facts.Note);
            var save = LiveTranslation.Content(new Button { Name = "KnowledgeCorrectFact", Tag = claim.Id, Content = L10n.T("Correct fact") }, () => L10n.T("Correct fact"));
            correction.Children.Add(save);
            stack.Children.Add(LiveTranslation.Header(new Expander { Name = "KnowledgeCorrectionPanel", Header = L10n.T("Correct fact"), Content = correction, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch }, () => L10n.T("Correct fact")));
            var actions = new WrapPanel { Orientation = Orientation.Horizontal };
            var reject = LiveTranslation.Content(new Button { Name = "KnowledgeRejectFact", Tag = claim.Id, Content = L10n.T("Reject fact"), Margin = new Thickness(0, 0, 8, 0) }, () => L10n.T("Reject fact"));
            var confirm = LiveTranslation.Content(new Button { Name = "KnowledgeConfirmFact", Tag = claim.Id, Content = L10n.T("Confirm original fact"), Margin = new Thickness(0, 0, 8, 0) }, () => L10n.T("Confirm original fact"));
            var reopen = LiveTranslation.Content(new Button { Name = "KnowledgeReopenFact", Tag = claim.Id, Content = L10n.T("Mark original unconfirmed") }, () => L10n.T("Mark original unconfirmed"));
            actions.Children.Add(reject);
            actions.Children.Add(confirm);
            actions.Children.Add(reopen);
            stack.Children.Add(actions);
            save.Click += async (_, _) =>
            {
                if (!Active()) return;
                // facts.Assertion builds the corrected assertion from the form. The existing
                // decision's Revision is passed, or 0 when there is none, and a null note becomes
                // an empty string.
                await Decide(claim.Id, () => data.DecideKnowledgeAsync(claim.Id, "corrected", facts.Assertion(), facts.Note.Text ?? "", decision?.Revision ?? 0));
            };
            // Reject, confirm and reopen share this helper and pass a null correction, so only the
            // decision state and note change.
            Task change(string choice) => Decide(claim.Id, () => data.DecideKnowledgeAsync(claim.Id, choice, null, facts.Note.Text ?? "", decision?.Revision ?? 0));
            reject.Click += async (_, _) => { if (Active()) await change("rejected"); };
            confirm.Click += async (_, _) => { if (Active()) await change("confirmed"); };
            reopen.Click += async (_, _) => { if (Active()) await change("unconfirmed"); };
            // A newer render may have started during this iteration's awaits, so the card is not
            // added to the shared panel.
            if (!Active()) return;
            // The card is stored on the draft so a later render can reuse it while the draft stays
            // edited.
            facts.Card = new Border { Classes = { "settingsCard" }, Padding = new Thickness(16), Child = stack };
            ExtractedEvidenceCards.Children.Add(facts.Card);
        }
        // The panel is empty here only when the series has no claims.
        if (ExtractedEvidenceCards.Children.Count == 0)
            ExtractedEvidenceCards.Children.Add(LiveTranslation.Text(Label(L10n.T("No extracted evidence yet. Existing analysis is reused here without an agent request.")), () => L10n.T("No extracted evidence yet. Existing analysis is reused here without an agent request.")));
    }
}
