using System;

namespace Belretor.Domain;

/// <summary>Everything the plot-talk flow needs to turn one interview card into a fitting question line.</summary>
public sealed record PlotTalkCardContext(Guid Id, string Title, string Body, string BookTitle, string ChapterTitle);
