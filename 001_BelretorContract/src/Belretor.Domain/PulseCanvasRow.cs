using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>
/// One track's horizontal band across the whole canvas —
/// its line and filled-area path.
/// </summary>
/// <param name="Track">The track's key.</param>
/// <param name="Accent">The track's accent colour.</param>
/// <param name="Top">The band's top edge, in canvas pixels.</param>
/// <param name="Height">The band's height, in canvas pixels.</param>
/// <param name="Baseline">The y-coordinate of the band's zero line.</param>
/// <param name="LinePath">The path for the track's line.</param>
/// <param name="FillPath">The path for the filled area under the line.</param>
/// <param name="Vertices">The plotted vertices.</param>
public sealed record PulseCanvasRow(
    string Track,
    string Accent,
    int Top,
    int Height,
    int Baseline,
    string LinePath,
    string FillPath,
    IReadOnlyList<PulseCanvasVertex> Vertices);
