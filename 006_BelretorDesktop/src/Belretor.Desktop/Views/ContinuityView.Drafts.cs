/*
 * Builds the editable form for one knowledge assertion inside the continuity view. The form has
 * text boxes, pickers for truth, believer, related identity and supersession, and one checkbox per
 * character who knows the fact. The constructor fills these controls from a
 * LocalKnowledgeAssertion and then saves a JSON snapshot of Assertion(). Dirty compares later
 * edits against that snapshot. Choosing a truth kind enables Believer only for "belief" and
 * Supersedes only for "reveal". The choice records keep stable ids while their displayed text is
 * translated.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.Core.Library;

namespace Belretor.Desktop.Views;

public partial class ContinuityView : UserControl
{
    /// <summary>
    /// Holds a mounted proposal card with the revision it was built from, a callback that reports
    /// unsaved edits, and one that refreshes its context.
    /// </summary>
    sealed record ProposalCardDraft(
        long BaseRevision,
        Border Card,
        Func<bool> IsDirty,
        Action RefreshContext);
    // A model suggestion is a draft, not a fact; saving a correction is the commit.
    // Multiple Known must survive beside correction and supersession fields.
    sealed class KnowledgeDraft
    {
        /// <summary>
        /// The snapshot is taken after EnableRelatedFields runs. That step resets disabled pickers
        /// to index 0, and because this happens before the snapshot, the reset does not count as an
        /// edit.
        /// </summary>
        readonly string original;
        public TextBox Text { get; }
        public ComboBox Truth { get; } public ComboBox Believer { get; } public ComboBox Object { get; }
        public StackPanel Knowers { get; } = new() { Spacing = 3 };
        public ComboBox Supersedes { get; }
        public TextBox Relation { get; } public TextBox StoryWhen { get; } public TextBox Note { get; }
        public Border? Card { get; set; }
        /// <summary>
        /// Retranslating rebuilds the choices and can raise SelectionChanged. This flag makes
        /// EnableRelatedFields return early during that rebuild, so the rebuild does not reset
        /// Believer or Supersedes.
        /// </summary>
        bool translating;

        // DynamicResource does not update C# ComboBox items or placeholders.
        // Keep durable claim keys/values unchanged while the mounted choices
        // retranslate in place.
        public void RefreshPresentation()
        {
            translating = true;
            try
            {
                foreach (var combo in new[] { Truth, Believer, Object, Supersedes })
                    Localization.LiveTranslation.Choices(combo);
            }
            finally { translating = false; }
        }

        public KnowledgeDraft(
            LocalKnowledgeAssertion value,
            IReadOnlyList<LocalKnowledgeEntity> entities,
            IReadOnlyList<LocalKnowledgeClaim> claims,
            Guid current)
        {
            Text = Input("Corrected fact", value.Text, 2000, true);
            Note = Input("Decision note", string.Empty, 4000, true);
            Truth = new ComboBox { Name = "KnowledgeTruth",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemsSource = new[] { "unknown", "world", "belief", "inference", "reveal" }
                    .Select(t => new KnowledgeChoice(t, TruthLabel(t))).ToArray() };
            // value.Truth must be exactly one of the five ids above, because Single throws when
            // nothing matches.
            Truth.SelectedItem = Truth.Items.OfType<KnowledgeChoice>().Single(x => x.Id == value.Truth);
            Believer = Identity("Believed by", value.BelieverId, true, entities, claims);
            Object = Identity("Related identity", value.ObjectId, false, entities, claims);
            // Adds one checkbox per character entity, with the entity id in Tag. If the entity's
            // first claim has a non-empty first evidence quote, the label includes that quote. A
            // 100-character quote shows its first 80 characters followed by "…".
            foreach (var character in entities.Where(e => e.Kind == "character"))
                Knowers.Children.Add(new CheckBox
                {
                    Content = ((Func<string>)(() =>
                    {
                        var claim = claims.FirstOrDefault(c => c.EntityId == character.Id);
                        var quote = claim?.Evidence.FirstOrDefault()?.Quote;
                        return quote is { Length: > 0 }
                            ? $"{character.Name} · “{(quote.Length > 80 ? quote[..80] + "…" : quote)}”"
                            : character.Name;
                    }))(),
                    Tag = character.Id,
                    IsChecked = value.KnowerIds.Contains(character.Id)
                });
            Relation = Input("Relationship · optional", value.Relation, 240);
            StoryWhen = Input("Story time · optional", value.StoryWhen ?? "", 1000);
            // Lists "None" first, then every claim except the current one, so a claim cannot pick
            // itself as the one it supersedes.
            Supersedes = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemsSource = new[] { new IdentityChoice(null, "None") }
                    .Concat(claims.Where(c => c.Id != current)
                        .Select(c => new IdentityChoice(c.Id, c.Assertion.Text))).ToArray() };
            // When SupersedesClaimId is null, this matches the "None" entry. When the id is not
            // among the listed claims, nothing is selected.
            Supersedes.SelectedItem = Supersedes.Items.OfType<IdentityChoice>()
                .FirstOrDefault(x => x.Id == value.SupersedesClaimId);
            Truth.SelectionChanged += (_, _) => EnableRelatedFields();
            EnableRelatedFields();
            original = JsonSerializer.Serialize(Assertion());
        }

        /// <summary>
        /// A non-empty decision note makes the draft dirty even when the assertion itself is
        /// unchanged.
        /// </summary>
        public bool Dirty => original != JsonSerializer.Serialize(Assertion()) || !string.IsNullOrEmpty(Note.Text);
        void EnableRelatedFields()
        {
            if (translating) return;
            // Index 0 is the null-id "Unknown" entry, so a disabled believer reads back as null in
            // Assertion().
            Believer.IsEnabled = (Truth.SelectedItem as KnowledgeChoice)?.Id == "belief";
            if (!Believer.IsEnabled) Believer.SelectedIndex = 0;
            Supersedes.IsEnabled = (Truth.SelectedItem as KnowledgeChoice)?.Id == "reveal";
            if (!Supersedes.IsEnabled) Supersedes.SelectedIndex = 0;
        }
        static string EntityLabel(LocalKnowledgeEntity entity, IReadOnlyList<LocalKnowledgeClaim> claims)
        { var quote = claims.FirstOrDefault(x => x.EntityId == entity.Id)?.Evidence.FirstOrDefault()?.Quote;
            return quote is { Length: > 0 } ? $"{entity.Name} · “{(quote.Length > 80 ? quote[..80] + "…" : quote)}”" : entity.Name; }
        /// <summary>
        /// Reads the assertion back from the controls. An unselected truth falls back to "unknown",
        /// an empty story time becomes null, and the knowers are the Guid tags of the checked
        /// boxes.
        /// </summary>
        public LocalKnowledgeAssertion Assertion() => new(
            (Truth.SelectedItem as KnowledgeChoice)?.Id ?? "unknown",
            Text.Text ?? "",
            (Believer.SelectedItem as IdentityChoice)?.Id,
            Knowers.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (Guid)c.Tag!).ToArray(),
            (Object.SelectedItem as IdentityChoice)?.Id,
            Relation.Text ?? "",
            string.IsNullOrEmpty(StoryWhen.Text) ? null : StoryWhen.Text)
        { SupersedesClaimId = (Supersedes.SelectedItem as IdentityChoice)?.Id };

        /// <summary>
        /// Only the "Corrected fact" box gets a Name. This test compares the untranslated label, so
        /// it still works after the language changes. The placeholder and name are given as
        /// functions so they are computed again on retranslation.
        /// </summary>
        static TextBox Input(string label, string text, int maximum, bool multiline = false)
        {
            var box = new TextBox
            {
                Name = label == "Corrected fact" ? "KnowledgeCorrection" : null,
                PlaceholderText = Localization.L10n.T(label),
                Text = text, MaxLength = maximum, AcceptsReturn = multiline,
                TextWrapping = TextWrapping.Wrap, MaxHeight = 140
            };
            var translated = Localization.LiveTranslation.Placeholder(box, () => Localization.L10n.T(label));
            Localization.LiveTranslation.Name(translated, () => Localization.L10n.T(label));
            return translated;
        }

        /// <summary>
        /// When characters is true, the list holds only character entities, as for Believer.
        /// Otherwise it holds every entity, as for Object. A leading "Unknown" entry with a null id
        /// stands for no selection.
        /// </summary>
        static ComboBox Identity(string label, Guid? selected, bool characters,
            IReadOnlyList<LocalKnowledgeEntity> entities, IReadOnlyList<LocalKnowledgeClaim> claims)
        {
            var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemsSource = new[] { new IdentityChoice(null, "Unknown") }
                .Concat(entities.Where(e => !characters || e.Kind == "character")
                    .Select(e => new IdentityChoice(e.Id, EntityLabel(e, claims)))).ToArray() };
            Localization.LiveTranslation.Name(combo, () => Localization.L10n.T(label));
            combo.SelectedItem = combo.Items.OfType<IdentityChoice>().FirstOrDefault(x => x.Id == selected);
            return combo;
        }
    }

    /// <summary>
    /// Only the null-id entries are treated as localization keys, so "Unknown" and "None" are
    /// translated. Entity labels, which come from names and quotes, are shown as they are.
    /// </summary>
    sealed record IdentityChoice(Guid? Id, string Label)
    {
        public override string ToString() =>
            Id is null ? Localization.L10n.T(Label) : Label;
    }
    // Title is the stable key for built-in sentinels; custom
    // ScriptBlock titles stay literal and are never consulted as localization keys.
    sealed record SourceChoice(Guid? Id, string Title)
    {
        public override string ToString() =>
            Id is null ? Localization.L10n.T(Title) : Title;
    }

    /// <summary>
    /// Id is the value that Assertion() stores. The label is always translated, so only what is
    /// shown changes with the language.
    /// </summary>
    sealed record KnowledgeChoice(string Id, string Label)
    {
        public override string ToString() => Localization.L10n.T(Label);
    }
}
