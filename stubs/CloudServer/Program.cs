// Stand-in for Belretor Cloud, this product's own server, which can't be had here. A small in-memory server on
// loopback with only the routes the desktop's CloudApiClient calls, under /api/v1/cloud/: registration, the device
// sign-in (it approves the code it issued), account and storage, the library list, snapshots (delivered inline),
// read and push (per-record base hashes; a stale one is refused and reported as a conflict), revoke.
// Its account is not entitled: pushes are refused with 402 until a test, in process, sets Entitled.
// Run: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5187
using System.Security.Cryptography;
using Belretor.Stubs.CloudServer;

CloudStandIn.Build(args).Run();

namespace Belretor.Stubs.CloudServer
{
    public sealed record Rec(string Key, string Kind, string Payload, string Hash, bool Deleted = false);
    public sealed record Mutation(Rec Record, string BaseHash);
    public sealed record Push(Guid OperationId, string Title, List<Mutation> Mutations);
    public sealed record State(Guid LibraryId, string Title, long Cursor, IReadOnlyList<Rec> Records, DateTimeOffset? BackedUpAt)
    {
        public int ProtocolVersion => 1;
    }
    public sealed record Registration(string? DisplayName, string? Email, string? Password, bool AcceptedTerms);
    public sealed record DeviceStart(string DeviceName);
    public sealed record DevicePoll(string DeviceCode);

    /// <summary>The stand-in's one account and its libraries, held in memory.</summary>
    public sealed class CloudStandIn
    {
        /// <summary>The subscription check: false unless a test sets it in process.</summary>
        public bool Entitled { get; set; }

        readonly Guid author = Guid.NewGuid();
        readonly Dictionary<string, Guid> devices = new(), tokens = new();
        readonly Dictionary<Guid, Library> libraries = new();
        readonly HashSet<Guid> operations = new();

        sealed class Library(string title)
        {
            public string Title = title;
            public long Cursor;
            public Guid SnapshotId = Guid.NewGuid();
            public DateTimeOffset? BackedUpAt;
            public readonly SortedDictionary<string, Rec> Records = new(StringComparer.Ordinal);
            public readonly List<(Guid Id, DateTimeOffset CreatedAt, State State)> Snapshots = new();
        }

        public static WebApplication Build(string[] args, CloudStandIn? cloud = null)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5187";
            foreach (var url in urls.Split(';'))
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
                    throw new ArgumentException("The Cloud stand-in listens on loopback only: " + url);
            builder.WebHost.UseUrls(urls);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton(cloud ?? new CloudStandIn());
            var app = builder.Build();
            var api = app.MapGroup("/api/v1/cloud");
            api.MapPost("/register", (Registration r) => Results.Ok(new
            {
                Accepted = r.AcceptedTerms && r.Email?.Contains('@') == true && r.Password?.Length >= 8,
                Error = !r.AcceptedTerms ? "terms" : r.Email?.Contains('@') != true ? "details" : r.Password?.Length >= 8 ? null : "password"
            }));
            api.MapPost("/device/start", (DeviceStart _, CloudStandIn c) => c.Start());
            api.MapPost("/device/poll", (DevicePoll p, CloudStandIn c) => c.Poll(p.DeviceCode));
            api.MapGet("/account", (HttpRequest q, CloudStandIn c) => c.Authorised(q, () => Results.Ok(new
            {
                c.Entitled, Status = c.Entitled ? "active" : "", CancelAtPeriodEnd = false,
                PeriodEnd = c.Entitled ? DateTimeOffset.UtcNow.AddDays(30) : (DateTimeOffset?)null
            })));
            api.MapGet("/storage", (HttpRequest q, CloudStandIn c) => c.Authorised(q, () => Results.Ok(c.Storage())));
            api.MapDelete("/devices/{id:guid}", (Guid id, HttpRequest q, CloudStandIn c) => c.Authorised(q, () => c.Revoke(id)));
            api.MapGet("/libraries", (HttpRequest q, CloudStandIn c) => c.Authorised(q, () => Results.Ok(c.List())));
            api.MapGet("/libraries/{id:guid}/snapshots", (Guid id, HttpRequest q, CloudStandIn c) =>
                c.Authorised(q, () => c.Find(id, l => Results.Ok(l.Snapshots.Select(s => new { s.Id, s.State.Cursor, s.CreatedAt })))));
            api.MapGet("/libraries/{id:guid}/snapshots/{snapshot:guid}", (Guid id, Guid snapshot, HttpRequest q, CloudStandIn c) =>
                c.Authorised(q, () => c.Find(id, l => l.Snapshots.FirstOrDefault(s => s.Id == snapshot) is { State: { } state } ? Results.Ok(state) : Results.NotFound())));
            api.MapGet("/libraries/{id:guid}", (Guid id, HttpContext x, CloudStandIn c) => c.Authorised(x.Request, () => c.Read(id, x)));
            api.MapPost("/libraries/{id:guid}/push", (Guid id, Push push, HttpRequest q, CloudStandIn c) => c.Authorised(q, () => c.Apply(id, push)));
            return app;
        }

        IResult Authorised(HttpRequest request, Func<IResult> action)
        {
            lock (this)
                return request.Headers.Authorization.ToString() is ['B', 'e', 'a', 'r', 'e', 'r', ' ', .. var token] && tokens.ContainsKey(token)
                    ? action() : Results.Unauthorized();
        }

        IResult Start()
        {
            lock (this)
            {
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                devices[code] = Guid.NewGuid(); // approved as soon as issued: this stand-in is its own browser sign-in
                return Results.Ok(new { DeviceCode = code, UserCode = code[..4] + "-" + code[4..8], ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10), IntervalSeconds = 1 });
            }
        }

        IResult Poll(string code)
        {
            lock (this)
            {
                if (!devices.Remove(code, out var device)) return Results.Ok(new { Status = "expired" });
                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                tokens[token] = device;
                return Results.Ok(new { Status = "approved", AccessToken = token, AuthorId = author, DeviceId = device });
            }
        }

        IResult Revoke(Guid device)
        {
            foreach (var token in tokens.Where(t => t.Value == device).Select(t => t.Key).ToArray()) tokens.Remove(token);
            return Results.NoContent();
        }

        object Storage() => new
        {
            UsedBytes = libraries.Values.SelectMany(l => l.Records.Values).Sum(r => (long)r.Payload.Length),
            LimitBytes = 1L << 30, RetainedSnapshots = 10, SnapshotCount = libraries.Values.Sum(l => l.Snapshots.Count)
        };

        object List() => libraries.Select(l => new { Id = l.Key, l.Value.Title, l.Value.Cursor, l.Value.BackedUpAt }).ToArray();

        IResult Find(Guid id, Func<Library, IResult> action) => libraries.TryGetValue(id, out var library) ? action(library) : Results.NotFound();

        static State StateOf(Guid id, Library l) => new(id, l.Title, l.Cursor, l.Records.Values.ToArray(), l.BackedUpAt);

        IResult Read(Guid id, HttpContext context)
        {
            var library = libraries.GetValueOrDefault(id) ?? new Library("");
            var etag = $"\"{library.SnapshotId:N}.{library.Cursor}\"";
            context.Response.Headers.ETag = etag;
            return context.Request.Headers.IfNoneMatch == etag ? Results.StatusCode(304) : Results.Ok(StateOf(id, library));
        }

        IResult Apply(Guid id, Push push)
        {
            if (!Entitled) return Results.Problem("Cloud sync needs an active subscription.", statusCode: 402);
            var library = libraries.GetValueOrDefault(id) ?? new Library(push.Title);
            if (operations.Contains(push.OperationId)) return Results.Ok(new { Applied = true, State = StateOf(id, library), Conflicts = Array.Empty<string>() });
            var conflicts = push.Mutations.Where(m => (library.Records.GetValueOrDefault(m.Record.Key) is { Deleted: false } r ? r.Hash : "") != m.BaseHash)
                .Select(m => m.Record.Key).ToArray();
            if (conflicts.Length > 0) return Results.Ok(new { Applied = false, State = StateOf(id, library), Conflicts = conflicts });
            foreach (var m in push.Mutations) library.Records[m.Record.Key] = m.Record;
            library.Title = push.Title;
            library.Cursor++;
            library.SnapshotId = Guid.NewGuid();
            library.BackedUpAt = DateTimeOffset.UtcNow;
            library.Snapshots.Insert(0, (library.SnapshotId, library.BackedUpAt.Value, StateOf(id, library)));
            if (library.Snapshots.Count > 10) library.Snapshots.RemoveAt(10);
            libraries[id] = library;
            operations.Add(push.OperationId);
            return Results.Ok(new { Applied = true, State = StateOf(id, library), Conflicts = Array.Empty<string>() });
        }
    }
}
