/*
 * Turns text into a fixed 256-slot vector by hashing words, word prefixes, adjacent word pairs and
 * letter trigrams into signed, weighted slots, then scaling it to unit length. Cosine and
 * MaxCosine compare such vectors. Vectors can be stored as comma-separated invariant text or as
 * little-endian 4-byte floats, and Read prefers the byte form. StableId derives a repeatable Guid
 * from a kind and its identifiers.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Belretor.Domain;

// Offline semantic vector for retrieval and review grouping. There is no shipped
// model and no network call, so this is deliberately a self-describing fallback
// ("lex-3"): a character n-gram feature vector of fixed dimension. The version is
// stored beside every vector; a paraphrase model can replace this later by bumping
// the version, which makes stale rows recognisable rather than silently wrong.
public static class CanonEmbedding
{
    public const int FallbackDimensions = 256;
    public const string FallbackVersion = "lex-3";
    public static float[] Encode(string text) {
        var v = new float[FallbackDimensions]; var toks = CanonRetrieve.Tokens(text);
        // Null text counts as empty. With no tokens and no text, the all-zero vector is returned
        // as is.
        var t = (text ?? "").ToLowerInvariant(); if (toks.Count == 0 && t.Length == 0) return v;
        // Only tokens of four or more characters also add their three-character prefix.
        foreach (var tok in toks) { AddGram(v, tok, 1); if (tok.Length >= 4) AddGram(v, tok[..3], .45f); }
        if (toks.Count >= 2) for (int i = 0; i < toks.Count - 1; i++) AddGram(v, toks[i] + " " + toks[i + 1], .7f);
        // Trigrams come from the lowercased raw text and are kept only when all three characters
        // are letters. So "cat's" yields "cat" and nothing that spans the apostrophe.
        for (int i = 0; i + 2 < t.Length; i++) if (char.IsLetter(t[i]) && char.IsLetter(t[i + 1]) && char.IsLetter(t[i + 2])) AddGram(v, t.AsSpan(i, 3).ToString(), .2f);
        return Normalise(v);
    }
    public static float Cosine(float[] left, float[] right) {
        // Vectors of different lengths score 0 rather than failing, so vectors of another
        // dimension never match.
        if (left.Length == 0 || right.Length == 0 || left.Length != right.Length) return 0;
        var n = left.Length; double d = 0, l = 0, r = 0;
        for (int i = 0; i < n; i++) { d += left[i] * right[i]; l += left[i] * left[i]; r += right[i] * right[i]; }
        // A zero vector on either side gives 0 instead of NaN.
        return l <= 0 || r <= 0 ? 0 : (float)(d / (Math.Sqrt(l) * Math.Sqrt(r)));
    }
    public static float MaxCosine(float[] query, params float[][] candidates) {
        // The best score starts at 0, so negative similarities report 0, and empty candidates are
        // skipped.
        float best = 0; foreach (var c in candidates) if (c.Length > 0) { var s = Cosine(query, c); if (s > best) best = s; } return best;
    }
    public static string Serialize(float[] vector) {
        var sb = new StringBuilder(vector.Length * 8);
        for (int i = 0; i < vector.Length; i++) {
            if (i > 0) sb.Append(',');
            // The "R" format with invariant culture lets Deserialize parse back the same float in
            // any locale.
            sb.Append(vector[i].ToString("R", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
    public static float[] Deserialize(string stored) {
        if (string.IsNullOrWhiteSpace(stored)) return Array.Empty<float>();
        var parts = stored.Split(',', StringSplitOptions.None);
        var values = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) values[i] = f;
        return values;
    }
    public static byte[] ToBytes(float[] vector) {
        var bytes = new byte[vector.Length * 4];
        for (int i = 0; i < vector.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), vector[i]);
        return bytes;
    }
    public static float[] FromBytes(byte[]? stored) {
        // A null array, or a length that is not a positive multiple of 4, gives an empty vector,
        // which makes Read fall back to the text form.
        if (stored == null || stored.Length < 4 || stored.Length % 4 != 0) return Array.Empty<float>();
        var vector = new float[stored.Length / 4];
        for (int i = 0; i < vector.Length; i++) vector[i] = BinaryPrimitives.ReadSingleLittleEndian(stored.AsSpan(i * 4));
        return vector;
    }
    // The canonical BLOB columns win; the text snapshots exist so pre-existing
    // databases read through the same code path with no data copy.
    public static float[] Read(byte[]? bytes, string? text) {
        var fromBlob = FromBytes(bytes);
        return fromBlob.Length == 0 ? Deserialize(text) : fromBlob;
    }
    public static Guid StableId(string kind, Guid seriesId, Guid? assertionId, Guid? chapterId, int? sceneIndex) {
        // Null Guids format as empty and a missing scene index as -1, so each combination yields
        // its own key.
        var key = FormattableString.Invariant($"{kind}:{seriesId:N}:{assertionId:N}:{chapterId:N}:{sceneIndex ?? -1}");
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16));
    }
    static void AddGram(float[] vector, string gram, float weight) {
        // For example, a hash of 2661 lands in slot 2661 % 256 = 101 and subtracts the weight
        // because it is odd. Random signs let collisions partly cancel.
        var h = StableHash(gram); var i = (int)(h % (uint)vector.Length); vector[i] += ((h & 1) == 0 ? 1 : -1) * weight;
    }
    /// <summary>
    /// This is 32-bit FNV-1a over UTF-16 chars. Unlike string.GetHashCode, it is the same in every
    /// process.
    /// </summary>
    static uint StableHash(string value) { unchecked { uint h = 2166136261; foreach (var ch in value) { h ^= ch; h *= 16777619; } return h; } }
    static float[] Normalise(float[] v) {
        double n = 0; foreach (var x in v) n += x * x; if (n <= 0) return v;
        // Scales in place, so the caller's array is returned.
        var norm = (float)(1 / Math.Sqrt(n)); for (int i = 0; i < v.Length; i++) v[i] *= norm; return v;
    }
}
