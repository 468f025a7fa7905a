/*
 * Pairs one CSS selector with its declarations, as a map from name to value.
 */
using System.Collections.Generic;

namespace Belretor.Domain;

internal sealed record CssRule(string Selector, IReadOnlyDictionary<string, string> Declarations);
