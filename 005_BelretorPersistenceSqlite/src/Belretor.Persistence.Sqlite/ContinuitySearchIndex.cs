/*
 * Keeps a per-library SQLite store of search documents, their full-text rows and cached embedding
 * vectors, grouped by series id. ReplaceAsync swaps a series' documents and records its generation
 * in one transaction. ReadAsync returns them, VectorAsync looks up one cached vector, and
 * LexicalAsync ranks a caller-supplied document set against a query. Each of these four methods
 * waits on the same one-slot semaphore, so the single connection serves one call at a time.
 */
using Dapper;
using Belretor.Core.Library;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace Belretor.Persistence.Sqlite;

public sealed record ContinuityIndexSnapshot(string Generation, string? Space, IReadOnlyList<ContinuitySearchDocument> Documents);

public sealed class ContinuitySearchIndex:IDisposable
{
    readonly SqliteConnection db;
    readonly SemaphoreSlim gate=new(1);

    public ContinuitySearchIndex(string libraryDirectory)
    {
        var directory=Path.Combine(libraryDirectory,".belretor");
        Directory.CreateDirectory(directory);
        var path=Path.Combine(directory,"search.db");
        // Pooling is off so that disposing the connection closes the file, which the recovery path
        // needs before deleting it.
        db=new(new SqliteConnectionStringBuilder { DataSource=path,Pooling=false }.ToString());
        try { db.Open();Initialise(); }
        catch(SqliteException)
        {
            // If opening or creating the schema throws a SqliteException, the database and its WAL
            // and shared-memory files are deleted and an empty store is created. A second failure
            // propagates out of the constructor.
            db.Dispose();File.Delete(path);File.Delete(path+"-wal");File.Delete(path+"-shm");
            db=new(new SqliteConnectionStringBuilder { DataSource=path,Pooling=false }.ToString());
            db.Open();Initialise();
        }
    }
    /// <summary>
    /// Vectors are keyed by space and input fingerprint, not by series, so every series shares
    /// them. passages_fts stores series and id without indexing them.
    /// </summary>
    void Initialise()=>db.Execute("""
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS generations(series TEXT PRIMARY KEY,generation TEXT NOT NULL,space TEXT);
CREATE TABLE IF NOT EXISTS documents(series TEXT NOT NULL,id TEXT NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(series,id));
CREATE TABLE IF NOT EXISTS vectors(space TEXT NOT NULL,input TEXT NOT NULL,dimensions INTEGER NOT NULL,data BLOB NOT NULL,PRIMARY KEY(space,input));
CREATE VIRTUAL TABLE IF NOT EXISTS passages_fts USING fts5(series UNINDEXED,id UNINDEXED,text,aliases,tokenize='unicode61');
""");
    public async Task<ContinuityIndexSnapshot> ReadAsync(Guid series,CancellationToken ct=default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A series with no generations row still returns its documents, with an empty
            // generation and a null space.
            var generation=db.QuerySingleOrDefault<GenerationRow>("SELECT generation Generation,space Space FROM generations WHERE series=@series",new { series=series.ToString() });
            try
            {
                var documents=db.Query<string>("SELECT payload FROM documents WHERE series=@series ORDER BY id",new { series=series.ToString() })
                    .Select(s=>JsonSerializer.Deserialize<ContinuitySearchDocument>(s)!).ToArray();
                // One malformed document, such as a claim with no ClaimId or an unknown Kind,
                // empties the whole snapshot. Corrupt JSON does the same through the catch below.
                if(documents.Any(d=>d is null||d.Projection is null||d.Projection.Evidence is null||d.Text is null||d.Aliases is null||d.InputFingerprint is null||
                   string.IsNullOrWhiteSpace(d.Id)||
                   d.Kind is not ("passage"or"claim"or"reference"or"event")||
                   (d.Kind=="claim"&&!d.ClaimId.HasValue)||
                   ((d.Kind is"reference"or"event")&&!d.ReferenceId.HasValue)))
                    return new("",null,[]);
                return new(generation?.Generation??"",generation?.Space,documents);
            }
            catch(JsonException){return new("",null,[]);}
        }
        finally{gate.Release();}
    }
    public async Task<ContinuityEmbedding?> VectorAsync(ContinuityEmbeddingIdentity identity,string fingerprint,CancellationToken ct=default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var row=db.QuerySingleOrDefault<VectorRow>("SELECT dimensions Dimensions,data Data FROM vectors WHERE space=@Space AND input=@fingerprint",new { identity.Space,fingerprint });
            // The blob holds raw 32-bit floats, so it must be four bytes per dimension. For
            // example, 384 dimensions need exactly 1536 bytes.
            if(row is null||row.Dimensions!=identity.Dimensions||row.Data.Length!=identity.Dimensions*4)return null;
            var values=new float[identity.Dimensions];Buffer.BlockCopy(row.Data,0,values,0,row.Data.Length);
            // Non-finite or all-zero vectors are returned as null, just like a missing row.
            if(values.Any(v=>!float.IsFinite(v))||values.All(v=>v==0f))return null;
            return new(identity,values);
        }
        finally{gate.Release();}
    }
    public async Task ReplaceAsync(Guid series,string generation,ContinuityEmbeddingIdentity? identity,IReadOnlyList<ContinuitySearchDocument> documents,IReadOnlyDictionary<string,ContinuityEmbedding> vectors,CancellationToken ct=default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            // Any exception before Commit, including cancellation, disposes the transaction
            // uncommitted, so the series keeps its previous contents.
            using var tx=db.BeginTransaction();var seriesKey=series.ToString();
            db.Execute("DELETE FROM documents WHERE series=@seriesKey; DELETE FROM passages_fts WHERE series=@seriesKey",new { seriesKey },tx);
            foreach(var d in documents)
            {
                ct.ThrowIfCancellationRequested();
                db.Execute("INSERT INTO documents VALUES(@seriesKey,@Id,@payload)",new { seriesKey,d.Id,payload=JsonSerializer.Serialize(d) },tx);
                db.Execute("INSERT INTO passages_fts VALUES(@seriesKey,@Id,@Text,@Aliases)",new { seriesKey,d.Id,d.Text,d.Aliases },tx);
            }
            foreach(var (input,value)in vectors)
            {
                // Each supplied vector must carry exactly the identity passed in and have that
                // many finite values. Otherwise the whole replace is abandoned.
                if(identity!=value.Identity||value.Values.Length!=identity!.Dimensions||value.Values.Any(v=>!float.IsFinite(v)))throw new InvalidDataException("Mismatched vector generation.");
                var bytes=new byte[value.Values.Length*4];Buffer.BlockCopy(value.Values,0,bytes,0,bytes.Length);
                db.Execute("INSERT OR REPLACE INTO vectors VALUES(@Space,@input,@Dimensions,@data)",new { identity.Space,input,identity.Dimensions,data=bytes },tx);
            }
            // With an identity, each document's InputFingerprint needs a vector, either in this
            // call or already stored with the same space and dimensions. With a null identity, no
            // vectors are required.
            if(identity is not null&&documents.Any(d=>!vectors.ContainsKey(d.InputFingerprint)&&!db.ExecuteScalar<bool>("SELECT EXISTS(SELECT 1 FROM vectors WHERE space=@Space AND input=@InputFingerprint AND dimensions=@Dimensions)",new { identity.Space,d.InputFingerprint,identity.Dimensions },tx)))
                throw new InvalidDataException("Incomplete vector generation.");
            db.Execute("INSERT OR REPLACE INTO generations VALUES(@seriesKey,@generation,@space)",new { seriesKey,generation,space=identity?.Space },tx);
            ct.ThrowIfCancellationRequested();tx.Commit();
        }
        finally{gate.Release();}
    }
    public async Task<IReadOnlyDictionary<string,double>> LexicalAsync(IReadOnlyList<ContinuitySearchDocument> eligible,string query,CancellationToken ct=default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This temporary table belongs to the connection and is emptied on each call, so only
            // the documents passed now are scored.
            db.Execute("CREATE VIRTUAL TABLE IF NOT EXISTS temp.eligible_fts USING fts5(id UNINDEXED,text,aliases,tokenize='unicode61'); DELETE FROM temp.eligible_fts;");
            using(var tx=db.BeginTransaction()){
                foreach(var d in eligible)
                {
                    ct.ThrowIfCancellationRequested();
                    db.Execute("INSERT INTO temp.eligible_fts VALUES(@Id,@Text,@Aliases)",d,tx);
                }
                tx.Commit();
            }
            // The query is split into runs of letters and digits, and each run is quoted so FTS5
            // reads it as a plain term. For example, "Mira's ship" gives "Mira", "s" and "ship".
            // At most 64 distinct terms are kept.
            var terms=System.Text.RegularExpressions.Regex.Matches(query,@"[\p{L}\p{N}]+",System.Text.RegularExpressions.RegexOptions.CultureInvariant).Select(m=>"\""+m.Value+"\"").Distinct().Take(64).ToArray();
            if(terms.Length==0)return new Dictionary<string,double>();
            // The terms are joined with OR, so a document needs only one of them. The bm25 weights
            // are 0 for id, 1 for text and 2 for aliases, so alias hits count double. The score is
            // negated because lower bm25 means a better match, which makes higher values rank
            // first here.
            return db.Query<LexicalRow>("SELECT id Id,-bm25(eligible_fts,0,1,2) Score FROM temp.eligible_fts WHERE eligible_fts MATCH @q",new { q=string.Join(" OR ",terms) })
                .ToDictionary(r=>r.Id,r=>r.Score);
        }
        finally{gate.Release();}
    }
    public void Dispose(){db.Dispose();gate.Dispose();}
    sealed class GenerationRow
    {
        public string Generation{get;set;}="";
        public string? Space{get;set;}
    }
    sealed class VectorRow
    {
        public int Dimensions{get;set;}
        public byte[] Data{get;set;}=[];
    }
    sealed class LexicalRow
    {
        public double Score{get;set;}
        public string Id{get;set;}="";
    }
}
