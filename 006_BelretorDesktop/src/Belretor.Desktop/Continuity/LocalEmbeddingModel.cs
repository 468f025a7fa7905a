using System.Security.Cryptography;
using System.Text.Json;
using Belretor.Core.Library;

namespace Belretor.Desktop.Continuity;

/// <summary>An exact, hash-pinned model payload fetched only after explicit user consent.</summary>
public sealed record LocalEmbeddingModelFile(string Name, Uri Url, long Bytes, string Sha256);

/// <summary>The model identity and every downloadable artifact exposed to the user.</summary>
public sealed record LocalEmbeddingModelManifest(
    string ModelId,
    string Revision,
    int Dimensions,
    string Licence,
    Uri ModelCard,
    string Attribution,
    IReadOnlyList<LocalEmbeddingModelFile> Files)
{
    /// <summary>The canonical upstream licence text for the exact pinned model.</summary>
    public string LicenceSource => "https://raw.githubusercontent.com/microsoft/unilm/master/LICENSE";

    /// <summary>Total manifest payload size.</summary>
    public long DownloadBytes => Files.Sum(f => f.Bytes);

    /// <summary>The model's only role: evidence retrieval with no ability to produce result text.</summary>
    public string Purpose => "Find relevant manuscript passages locally; never generate or change writing.";

    /// <summary>The exact inference adapter bound into every generated index identity.</summary>
    public string Adapter => "xlmr-slow-sp-4.57.6/ml-tokenizers-2.0.1/e5-prefixes/attention-mean/l2/v1";

    /// <summary>The expected identity before its local files are activated.</summary>
    public ContinuityEmbeddingIdentity Identity
        => new(LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(new { ModelId, Revision, Dimensions, Adapter, Files = Files.Select(f => new { f.Name, f.Sha256 }) })), Dimensions);

    /// <summary>MIT-licensed public Multilingual E5 small pinned at its verified immutable commit.</summary>
    public static LocalEmbeddingModelManifest E5Small { get; } = new(
        "intfloat/multilingual-e5-small",
        "614241f622f53c4eeff9890bdc4f31cfecc418b3",
        384,
        "MIT",
        new Uri("https://huggingface.co/intfloat/multilingual-e5-small/blob/614241f622f53c4eeff9890bdc4f31cfecc418b3/README.md"),
        "Multilingual E5 by Liang Wang et al.; Microsoft UniLM. Copyright (c) Microsoft Corporation. MIT licence retained in NOTICE.txt.",
        Array.AsReadOnly(new[] {
            new LocalEmbeddingModelFile("model.onnx", new Uri("https://huggingface.co/intfloat/multilingual-e5-small/resolve/614241f622f53c4eeff9890bdc4f31cfecc418b3/onnx/model_qint8_avx512_vnni.onnx"), 118346824, "dd476dd0c2514e9b9be83aeb3853fac0763e0bdf4a71645407587d77c48a2d88"),
            new LocalEmbeddingModelFile("sentencepiece.bpe.model", new Uri("https://huggingface.co/intfloat/multilingual-e5-small/resolve/614241f622f53c4eeff9890bdc4f31cfecc418b3/sentencepiece.bpe.model"), 5069051, "cfc8146abe2a0488e9e2a0c56de7952f7c11ab059eca145a0a727afce0db2865"),
        }));

    /// <summary>The larger 768-dimensional MIT E5 option.</summary>
    public static LocalEmbeddingModelManifest E5Base { get; } = new(
        "intfloat/multilingual-e5-base",
        "d128750597153bb5987e10b1c3493a34e5a4502a",
        768,
        "MIT",
        new Uri("https://huggingface.co/intfloat/multilingual-e5-base/blob/d128750597153bb5987e10b1c3493a34e5a4502a/README.md"),
        "Multilingual E5 by Liang Wang et al.; Microsoft UniLM. Copyright (c) Microsoft Corporation. MIT licence retained in NOTICE.txt.",
        Array.AsReadOnly(new[] {
            new LocalEmbeddingModelFile("model.onnx", new Uri("https://huggingface.co/intfloat/multilingual-e5-base/resolve/d128750597153bb5987e10b1c3493a34e5a4502a/onnx/model_qint8_avx512_vnni.onnx"), 278686411, "2523551878658b305550d8759443822dbfda9ed9c8012ef2c354ba2c5b9de503"),
            new LocalEmbeddingModelFile("sentencepiece.bpe.model", new Uri("https://huggingface.co/intfloat/multilingual-e5-base/resolve/d128750597153bb5987e10b1c3493a34e5a4502a/sentencepiece.bpe.model"), 5069051, "cfc8146abe2a0488e9e2a0c56de7952f7c11ab059eca145a0a727afce0db2865"),
        }));
}

/// <summary>Local durable (and test-injectable) search setting; it never stores manuscript data.</summary>
public sealed class LocalSemanticSearchPreferences
{
    private readonly string? file;

    /// <summary>
    /// A null path keeps the setting in memory only. It starts disabled and nothing is ever written
    /// to disk.
    /// </summary>
    public LocalSemanticSearchPreferences(string? path) { file = path; Enabled = Read(file); }
    /// <summary>Default per-user desktop setting location.</summary>
    public static string DefaultPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-semantic-search.json");
    /// <summary>
    /// Change this only through SetEnabled so the stored file and this value stay in step.
    /// </summary>
    public bool Enabled { get; private set; }

    private static bool Read(string? file)
    {
        // A null path, a missing file, unreadable content or malformed JSON all read as disabled.
        // Other exception types, such as access errors, are not caught and propagate to the
        // caller.
        try { return file is not null && File.Exists(file) && JsonSerializer.Deserialize<bool>(File.ReadAllText(file)); }
        catch (Exception e) when (e is IOException or JsonException) { return false; }
    }

    public void SetEnabled(bool enabled)
    {
        if (file is null) { Enabled = enabled; return; }
        // Resolving the full path first gives a bare file name a real parent directory.
        // GetDirectoryName of a relative name alone would return an empty string, which
        // CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // The temporary file sits beside the target so the move stays within one directory.
        var temporary = file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(enabled));
        // Writing to a side file and then moving it over the target with overwrite means a later
        // Read sees either the old value or the new one, never a half-written file.
        File.Move(temporary, file, true);
        // The in-memory value changes only after the file has been replaced. If any write step
        // throws, Enabled keeps its previous value.
        Enabled = enabled;
    }
}
