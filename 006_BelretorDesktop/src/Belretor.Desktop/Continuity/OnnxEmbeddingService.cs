/*
 * Loads a local ONNX embedding model and its SentencePiece tokenizer, turns prefixed text into
 * token ids, runs inference and mean-pools the output into a unit-length vector. A one-permit
 * semaphore makes loading, unloading and embedding run one at a time, so a session cannot be
 * replaced during a run. EmbedAsync works only after LoadAsync has returned true. Status records
 * the outcome, and StateChanged fires after each load or unload, whether it succeeds or fails.
 */
using System.IO;
using Belretor.Core.Library;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.Tokenizers;
namespace Belretor.Desktop.Continuity;

/// <summary>
/// The adapter is the sole owner of native ML.NET/ONNX/tokenizer types.
/// </summary>
public sealed class OnnxEmbeddingService : IContinuityEmbeddingService, IDisposable
{
    private LocalEmbeddingModelManager modelManager;
    /// <summary>
    /// Has one permit and guards session, tokenizer, Identity and Status across the async methods.
    /// </summary>
    private readonly SemaphoreSlim gate;
    private InferenceSession? session;
    private SentencePieceTokenizer? tokenizer;

    public OnnxEmbeddingService(LocalEmbeddingModelManager models)
    {
        modelManager = models;
        gate = new(1);
        Status = "missing";
    }

    public string Status { get; private set; }
    public ContinuityEmbeddingIdentity? Identity { get; private set; }
    public LocalEmbeddingModelManager Models => modelManager;
    public event Action? StateChanged;

    public async Task<bool> LoadAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Drops the previous model first, so a failed or cancelled reload never leaves an old
            // session beside a new status.
            session?.Dispose(); session = null; tokenizer = null; Identity = null;
            // Only the "ready" result from verification goes on to open files; any other status
            // returns false unchanged.
            Status = await modelManager.VerifyAsync(ct).ConfigureAwait(false);
            if (Status != "ready") return false;
            await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                using var fs = File.OpenRead(Path.Combine(modelManager.ModelDirectory, "sentencepiece.bpe.model"));
                // Special tokens get ids from 500000 up, so Tokenize can tell them from ordinary
                // pieces and remap them.
                tokenizer = SentencePieceTokenizer.Create(fs, addBeginningOfSentence: false, addEndOfSentence: false,
                    specialTokens: new Dictionary<string,int>{["<s>"]=500000,["<pad>"]=500001,["</s>"]=500002,["<unk>"]=500003,["<mask>"]=500004});
                using var options = new SessionOptions { IntraOpNumThreads = 2, InterOpNumThreads = 1 };
                session = new InferenceSession(Path.Combine(modelManager.ModelDirectory, "model.onnx"), options);
                // The model must take input_ids and attention_mask and may take token_type_ids;
                // any other input name counts as a corrupt model through the catch below.
                if (!session.InputNames.Contains("input_ids") || !session.InputNames.Contains("attention_mask") || session.InputNames.Any(n => n is not "input_ids" and not "attention_mask" and not "token_type_ids")) throw new InvalidDataException("Unexpected ONNX inputs.");
                ct.ThrowIfCancellationRequested();
                // Set last, so Identity is non-null only when both tokenizer and session were
                // built.
                Identity = modelManager.Manifest.Identity;
            }, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is OnnxRuntimeException or IOException or InvalidDataException)
        {
            // Runtime, IO and shape errors mark the model "corrupt" and return false instead of
            // throwing.
            session?.Dispose(); session = null; tokenizer = null; Identity = null; Status = "corrupt"; return false;
        }
        catch (OperationCanceledException) { session?.Dispose(); session = null; tokenizer = null; Identity = null; Status = "missing"; throw; }
        finally { gate.Release(); StateChanged?.Invoke(); }
    }

    public async Task UnloadAsync(CancellationToken ct = default)
    { await gate.WaitAsync(ct).ConfigureAwait(false); try { session?.Dispose(); session = null; tokenizer = null; Identity = null; Status = "disabled"; } finally { gate.Release(); StateChanged?.Invoke(); } }

    public int[] Tokenize(string prefixedText)
    {
        var current = tokenizer ?? throw new InvalidOperationException("Semantic search unavailable. Download and load the local model explicitly.");
        // The leading 0 and the trailing 2 wrap every sequence as <s> … </s> in the remapped
        // numbering.
        var raw = new List<int> { 0 };
        raw.AddRange(((Tokenizer)current).EncodeToIds(prefixedText,true,true).Select(id => id < 500000 ? (id == current.UnknownId ? 3 : id + 1) : id == 500004 ? 250001 : id - 500000));
        raw.Add(2);
        return raw.ToArray();
    }
    /// <summary>
    /// Uses the same prefix and boundary ids as EmbedAsync, so callers can check the 512-token
    /// limit beforehand.
    /// </summary>
    public int CountTokens(string text, bool query) => Tokenize((query ? "query: " : "passage: ") + text).Length;
    public async Task<ContinuityEmbedding> EmbedAsync(string text, bool query, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (session is null || Identity is null) throw new InvalidOperationException("Semantic search unavailable.");
            // The closure captures this copy of Identity, and this is the identity stamped on the
            // result.
            var identity = Identity;
            var ids = Tokenize((query ? "query: " : "passage: ") + text);
            // Never truncate or segment here.
            if (ids.Length > 512) throw new InvalidDataException("Embedding input exceeds 512 tokens; segment it without truncation.");
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                // Every position is attended, so pooling averages all tokens, boundaries included.
                var shape = new long[]{1,ids.Length}; var mask=Enumerable.Repeat(1L,ids.Length).ToArray();
                using var input = OrtValue.CreateTensorValueFromMemory(ids.Select(i=>(long)i).ToArray(),shape);
                using var attention = OrtValue.CreateTensorValueFromMemory(mask,shape);
                using var options = new RunOptions();
                // Cancellation sets Terminate so the run stops. The OnnxRuntimeException this
                // raises is turned into OperationCanceledException below.
                using var cancellation = ct.Register(() => options.Terminate = true);
                using var zeroType = OrtValue.CreateTensorValueFromMemory(new long[ids.Length], shape);
                var inputs=new Dictionary<string,OrtValue>{["input_ids"]=input,["attention_mask"]=attention};
                // Zero segment ids are passed only when the model declares that input.
                if (session.InputNames.Contains("token_type_ids")) inputs["token_type_ids"] = zeroType;
                using var outputs = session.Run(options, inputs, session.OutputNames);
                ct.ThrowIfCancellationRequested();
                return new ContinuityEmbedding(identity,MeanPool(outputs[0].GetTensorDataAsSpan<float>(),mask,identity.Dimensions));
            }, ct).ConfigureAwait(false);
        }
        catch (OnnxRuntimeException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        finally { gate.Release(); }
    }

    public static float[] MeanPool(ReadOnlySpan<float> tensor, ReadOnlySpan<long> mask, int dimensions)
    {
        // The flattened output must hold one row per token; for example, 5 tokens with 384
        // dimensions need exactly 1920 floats.
        if (dimensions <= 0 || tensor.Length != mask.Length * dimensions) throw new InvalidDataException("Invalid ONNX shape.");
        var result = new float[dimensions]; long count=0;
        // Sums only the rows whose mask value is nonzero.
        for (int row=0; row<mask.Length; row++) if (mask[row] != 0) { count++; for (int i=0;i<dimensions;i++) result[i]+=tensor[row*dimensions+i]; }
        if (count==0) throw new InvalidDataException("Empty attention mask.");
        // Averages, then L2-normalizes; for example, an average of [3,4] has norm 5 and becomes
        // [0.6,0.8].
        double norm=0; for(int i=0;i<dimensions;i++){result[i]/=count; norm+=(double)result[i]*result[i];}
        norm=Math.Sqrt(norm); if(!double.IsFinite(norm)||norm==0) throw new InvalidDataException("Invalid ONNX vector.");
        for(int i=0;i<dimensions;i++) result[i]/=(float)norm;
        return result;
    }
    public void Dispose() { session?.Dispose(); gate.Dispose(); }
}
