/*
 * Private records wrap a pulse run, a chapter summary and a track id with label, each overriding
 * ToString to give its display text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using Belretor.Domain;

namespace Belretor.Desktop.Views;

public partial class PulseView
{
private sealed record RunChoice(LocalPulseRun Run)
{
    /// <summary>
    /// Shows the creation time in local time using the short "g" date and time pattern, then the
    /// run state passed through L10n.T.
    /// </summary>
    public override string ToString() => L10n.F("{0:g} · {1}", Run.CreatedAt.LocalDateTime, L10n.T(Run.State));
}
private sealed record ChapterChoice(LocalChapterSummary Chapter)
{
    public override string ToString() => Chapter.Title;
}
private sealed record TrackChoice(string Id, string Label)
{
    /// <summary>
    /// Only the label is shown, passed through L10n.T, while the Id is carried without being
    /// displayed.
    /// </summary>
    public override string ToString() => L10n.T(Label);
}
}
