using System;

namespace Belretor.Domain;

/// <summary>
/// One plotted sample on a canvas track.
/// </summary>
/// <param name="PointId">The point this vertex samples.</param>
/// <param name="ChapterId">The chapter the sample lands under.</param>
/// <param name="Track">The track the sample belongs to.</param>
/// <param name="Value">The measured value.</param>
/// <param name="Source">Where the sample comes from.</param>
/// <param name="X">Horizontal pixel position on the canvas.</param>
/// <param name="Y">Vertical pixel position on the canvas.</param>
public sealed record PulseCanvasVertex(
    Guid PointId,
    Guid ChapterId,
    string Track,
    int Value,
    string Source,
    int X,
    int Y);
