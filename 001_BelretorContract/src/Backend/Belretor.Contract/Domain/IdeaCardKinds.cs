using System;
using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>The five idea-card kinds, for sorting and filtering the board.</summary>
public static class IdeaCardKinds
{
    public const string Premise = "premise";
    public const string Spark = "spark";
    public const string Beat = "beat";
    public const string Question = "question";
    public const string Cast = "cast";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Premise, Spark, Beat, Question, Cast,
    };

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>Falls back to <see cref="Spark"/> for blank or unknown input.</summary>
    public static string Normalise(string? value) => IsValid(value) ? value! : Spark;

    public static string Label(string? kind) => kind switch
    {
        Premise => "Premise",
        Spark => "Spark",
        Beat => "Beat",
        Question => "Question",
        Cast => "Cast",
        var _ => kind ?? Spark,
    };
}
