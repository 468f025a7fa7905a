/*
 * Reads a series' AI guidance text and pairs it with the overall guidance in a snapshot. A library
 * without series-guidance support yields an empty string, and returned guidance must validate and
 * carry the requested series id.
 */
using Belretor.Core.Library;

namespace Belretor.Desktop.Agents;

public sealed record AgentGuidanceSnapshot(string Overall,string Series);

public static class SeriesGuidanceSnapshot
{
 public static async Task<string> ReadAsync(ILocalLibrary library,Guid seriesId,CancellationToken ct=default)
 {
  if(library is not ILocalSeriesGuidanceLibrary seriesLibrary)return"";var guidance=await seriesLibrary.GetSeriesGuidanceAsync(seriesId,ct);
  guidance.Validate();if(guidance.SeriesId!=seriesId)throw new InvalidDataException("The series AI guidance belongs to another series.");
  return guidance.Text;
 }
 public static async Task<AgentGuidanceSnapshot> CaptureAsync(
  ILocalLibrary library,Guid seriesId,string overall,CancellationToken ct=default)
  =>new(overall,await ReadAsync(library,seriesId,ct));
 /// <summary>
 /// Blank or whitespace-only text maps to null.
 /// </summary>
 public static string? Portable(string text)=>string.IsNullOrWhiteSpace(text)?null:text;
}
