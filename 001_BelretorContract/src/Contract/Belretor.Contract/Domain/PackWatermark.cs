/*
 * Immutable record that holds one watermark line; as a record, it is equal to another when the
 * strings match.
 */
namespace Belretor.Domain;
public sealed record PackWatermark(string Line);
