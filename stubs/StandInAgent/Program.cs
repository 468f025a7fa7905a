// STAND-IN, not a product part: replaces the agent command-line tools Belretor drives (codex, claude,
// cursor-agent/agent, grok), which can't be had here. It is a plain program, not an AI: it answers each tool's
// status probe, model list and login (signed in, unless STANDIN_AGENT_SIGNED_OUT=1: then signed out until its login
// command has run, which leaves a file in $CODEX_HOME, else ~/.codex, as codex keeps its sign-in); for a run it starts the MCP
// server it was given, calls the tools the request needs and answers in the JSON the prompt asks for, built from
// what it read and what it was asked (in prose instead when the author's request asks for plain text, as a model that
// disobeys the JSON rule would). install.sh makes the named commands (`StandInAgent --as NAME ...`).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

// Dispatches on the tool name given by --as and the first two arguments. Status, login and
// model-list commands are answered from an environment variable and a marker file in the codex
// home. A run (exec or -p) reads the prompt from standard input and connects to the MCP server
// named in its arguments or config file, if there is one. It then matches fixed markers and
// keywords in the prompt with regexes, calls the server's tools, and builds its answer from word,
// sentence and capitalised-name counts rather than from any model.
var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var name = args.Length > 1 && args[0] == "--as" ? args[1] : "codex";
args = args.Length > 1 && args[0] == "--as" ? args[2..] : args;
var home = Environment.GetEnvironmentVariable("CODEX_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
var login = Path.Combine(home, name + "-standin-login");
var signedIn = Environment.GetEnvironmentVariable("STANDIN_AGENT_SIGNED_OUT") != "1" || File.Exists(login);
string Arg(string flag) => Array.IndexOf(args, flag) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : "";

switch (name, string.Join(' ', args.Take(2)))
{
    case ("codex", "login status"):
        if (signedIn) CodexModels();
        Console.WriteLine(signedIn ? "Logged in using ChatGPT (stand-in)" : "Not logged in");
        return signedIn ? 0 : 1;
    case ("claude", "auth status"):
        Console.WriteLine(JsonSerializer.Serialize(new { loggedIn = signedIn, authMethod = "stand-in" }));
        return signedIn ? 0 : 1;
    case ("cursor-agent" or "agent", "status --format"):
        Console.WriteLine(JsonSerializer.Serialize(new { isAuthenticated = signedIn, email = "stand-in@localhost" }));
        return 0;
    case ("codex" or "cursor-agent" or "agent" or "grok", "login") or ("claude", "auth login"):
        if (name == "codex") CodexModels();
        Directory.CreateDirectory(home);
        File.WriteAllText(login, "");
        Console.WriteLine("Logged in (stand-in).");
        return 0;
    case ("cursor-agent" or "agent", "--list-models"):
        Console.WriteLine("Available models\n\nauto - Auto (stand-in)\nsonnet-standin - Sonnet (stand-in)");
        return 0;
    case ("grok", "models"):
        Console.WriteLine("* grok-standin (default)\n- grok-mini-standin");
        return 0;
}
if (!args.Contains("exec") && !args.Contains("-p"))
{
    Console.Error.WriteLine($"{name} (stand-in): unknown command {string.Join(' ', args)}");
    return 2;
}
if (!signedIn)
{
    Console.Error.WriteLine("Not logged in. Run login first.");
    return 1;
}

var prompt = await Console.In.ReadToEndAsync();
await using var client = await ConnectAsync();
HashSet<string> tools = [];
try
{
    if (client is not null) tools = (await client.ListToolsAsync()).Select(t => t.Name).ToHashSet();
}
catch (McpException error)
{
    Console.Error.WriteLine("Belretor tools unavailable: " + error.Message);
}
var prose = false;
var reply = await AnswerAsync();
Console.WriteLine(prose ? reply["reply"]?.GetValue<string>() : reply.ToJsonString(options));
return 0;

// The MCP server the run registered: codex's -c mcp_servers.*, a --mcp-config file, or cursor's .cursor/mcp.json.
async Task<McpClient?> ConnectAsync()
{
    JsonNode? server = null;
    var overrides = args.Where((_, i) => i > 0 && args[i - 1] == "-c").Select(c => Regex.Match(c, @"^mcp_servers\.\w+\.(\w+)=(.*)$"))
        .Where(m => m.Success).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
    if (overrides.Count > 0)
        server = new JsonObject
        {
            ["command"] = JsonNode.Parse(overrides["command"]),
            ["args"] = JsonNode.Parse(overrides.GetValueOrDefault("args", "[]")),
            ["env"] = new JsonObject(Regex.Matches(overrides.GetValueOrDefault("env", ""), @"(\w+)=(""(?:[^""\\]|\\.)*"")")
                .Select(m => KeyValuePair.Create(m.Groups[1].Value, JsonNode.Parse(m.Groups[2].Value)))),
        };
    var file = Arg("--mcp-config") is { Length: > 0 } given ? given : Path.Combine(".cursor", "mcp.json");
    if (server is null && File.Exists(file))
        server = JsonNode.Parse(File.ReadAllText(file))?["mcpServers"]?.AsObject().FirstOrDefault().Value;
    if (server is null) return null;
    return await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
    {
        Name = "belretor",
        Command = server["command"]!.GetValue<string>(),
        Arguments = server["args"]?.AsArray().Select(a => a!.GetValue<string>()).ToList() ?? [],
        EnvironmentVariables = server["env"]?.AsObject().ToDictionary(p => p.Key, p => (string?)p.Value!.GetValue<string>()),
    }));
}

async Task<JsonElement?> Call(string tool, object arguments)
{
    if (client is null || !tools.Contains(tool)) return null;
    var values = JsonSerializer.SerializeToElement(arguments, options).EnumerateObject()
        .ToDictionary(p => p.Name, p => (object?)p.Value);
    var result = await client.CallToolAsync(tool, values);
    var text = string.Concat(result.Content.OfType<TextContentBlock>().Select(b => b.Text));
    if (result.IsError == true)
    {
        Console.Error.WriteLine($"{tool}: {text}");
        return null;
    }
    return JsonDocument.Parse(text).RootElement.Clone();
}

async Task<JsonObject> AnswerAsync()
{
    if (prompt.StartsWith("Classify ONLY", StringComparison.Ordinal))
    {
        var asked = JsonNode.Parse(prompt[(prompt.LastIndexOf("\n{", StringComparison.Ordinal) + 1)..])!;
        await Call("list_books", new { });
        var request = asked["authorRequest"]!.GetValue<string>();
        return new JsonObject { ["kind"] = Kind(request, prompt.Contains("pulse, edit")), ["authorRequest"] = request, ["bookId"] = asked["bookId"]!.DeepClone() };
    }
    if (After("\nAPP REQUEST:\n") is { } analysis) return await AnalyseBookAsync(analysis);
    if (After("\nAPP PASSAGE:\n") is { } passage) return await AnalysePassageAsync(passage);
    if (After("\nAUTHOR REQUEST:\n") is { } series) return await SeriesAsync(series["question"]!.GetValue<string>());
    if (After("\nAUTHOR DATA:\n") is not { } data)
        return new JsonObject { ["reply"] = $"I read your request ({Words(prompt).Count} words), but it names no passage or scope.", ["replacement"] = null };
    if (data["Passage"] is null) return await ScopedAsync(data["Question"]!.GetValue<string>());
    string text = data["Passage"]!.GetValue<string>(), label = data["Label"]!.GetValue<string>();
    Guid? chapter = null; string hash = "";
    if (After("\nAPP-OWNED SOURCE:\n") is { } source)
    {
        chapter = source["chapterId"]!.GetValue<Guid>();
        var start = source["selectionStart"]!.GetValue<int>();
        var length = source["selectionLength"]!.GetValue<int>();
        var read = await Call("read_chapter_passage", new { chapterId = chapter, offset = length > 0 ? start : 0, limit = Math.Min(length > 0 ? length : 12000, 12000) });
        if (read is { } r) (text, hash) = (r.GetProperty("text").GetString()!, r.GetProperty("sourceHash").GetString()!);
    }
    return await WriteAsync(data["Request"]!.GetValue<string>(), text, label, chapter, hash);
}

JsonNode? After(string marker)
{
    var at = prompt.IndexOf(marker, StringComparison.Ordinal);
    if (at < 0) return null;
    var start = prompt.IndexOf('{', at);
    var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(prompt[start..]));
    return JsonNode.Parse(JsonDocument.ParseValue(ref reader).RootElement.GetRawText());
}

// An ordinary or continuity writing request about a passage: discussion, an edit, a continuation, proposals.
async Task<JsonObject> WriteAsync(string request, string text, string label, Guid? chapter, string hash)
{
    var lower = request.ToLowerInvariant();
    prose = lower.Contains("plain text");
    var sentences = Sentences(text);
    var person = Names(text).FirstOrDefault();
    // An Extract/Update action: references of the type the prompt names, in exactly the fields it lists.
    if (Regex.Match(prompt, @"The references are proposals of type (\w+)") is { Success: true } typed)
    {
        var entries = typed.Groups[1].Value == "character" ? Names(text) : Places(text);
        return new JsonObject
        {
            ["reply"] = $"I found {entries.Count} {typed.Groups[1].Value} reference(s) in the {label}.", ["replacement"] = null,
            ["references"] = new JsonArray(entries.Take(12).Select(e => sentences.First(s => s.Contains(e, StringComparison.Ordinal)))
                .Zip(entries).Select(p => (JsonNode)new JsonObject { ["title"] = p.Second, ["body"] = p.First, ["aliases"] = "", ["quote"] = p.First }).ToArray()),
        };
    }
    string? replacement = null, continuation = null;
    if (Regex.IsMatch(lower, @"\b(shorten|shorter|tighten|cut|trim)\b"))
        replacement = sentences.Count > 1 ? text[..text.LastIndexOf(sentences[^1], StringComparison.Ordinal)].TrimEnd() : string.Join(' ', Words(text).SkipLast(Math.Max(1, Words(text).Count / 4)));
    else if (Regex.IsMatch(lower, @"\b(proofread|fix|correct|typos?|spelling)\b"))
        replacement = Regex.Replace(Regex.Replace(Regex.Replace(text, " {2,}", " "), @" ([,.;:!?])", "$1"), @"\bi\b", "I");
    else if (Regex.IsMatch(lower, @"\b(rephrase|rewrite|reword|tone|edit|improve)\b") || prompt.Contains("This is an explicit editing request"))
        replacement = Synonyms.Aggregate(text, (t, s) => Regex.Replace(t, $@"\b{s.Key}\b", s.Value));
    if (prompt.Contains("draft a short continuation") && Regex.IsMatch(lower, @"\b(continue|extend|next|carry on)\b"))
        continuation = $"{person ?? "She"} stood still for a moment, turning over what had just happened: {Regex.Replace(Clip(sentences.LastOrDefault() ?? text, 160), @"[.!?…]+$", "").ToLowerInvariant()}. Then {(person is null ? "she" : person)} moved on.";
    var answer = $"You asked: “{Clip(request, 200)}”. I read the {label} ({Words(text).Count} words, {sentences.Count} sentences); it opens “{Clip(sentences.FirstOrDefault() ?? text, 160)}”."
        + (person is null ? "" : $" {person} is the name it uses most.")
        + (replacement is null ? "" : " My revised version is in the proposal below.")
        + (continuation is null ? "" : " A continuation is proposed below.");
    var result = new JsonObject { ["reply"] = answer, ["replacement"] = replacement, ["continuation"] = continuation };
    var kind = lower.Contains("character") ? "character" : Regex.IsMatch(lower, @"\b(lore|place|location)\b") ? "lore" : null;
    if (kind is null) return result;
    var entry = kind == "character" ? person : Places(text).FirstOrDefault() ?? person;
    if (entry is null) return result;
    var quote = sentences.First(s => s.Contains(entry, StringComparison.Ordinal));
    if (chapter is not null && await ProposeAsync(kind, entry, quote, chapter.Value, hash) is { } staged)
        result["reply"] = answer + $" I staged “{entry}” as a {kind} {staged}; it is pending your approval.";
    else if (prompt.Contains("also return references"))
        result["references"] = new JsonArray(new JsonObject { ["kind"] = kind == "lore" ? "place" : kind, ["title"] = entry, ["body"] = quote, ["aliases"] = "", ["quote"] = quote });
    return result;
}

// A propose_*_create, or _update when the accepted entry of that name exists. Returns "proposal"/"update" or null.
async Task<string?> ProposeAsync(string kind, string title, string quote, Guid chapter, string hash)
{
    var existing = (await Call(kind == "character" ? "list_characters" : "list_lore", new { }))?.GetProperty("entities").EnumerateArray()
        .FirstOrDefault(e => e.GetProperty("title").GetString() == title);
    var update = existing is { ValueKind: JsonValueKind.Object } found && found.GetProperty("hash").ValueKind == JsonValueKind.String;
    var arguments = new JsonObject
    {
        ["callKey"] = $"{kind}:{title}", ["title"] = title, ["body"] = quote, ["aliases"] = "",
        ["chapterId"] = chapter, ["quote"] = quote, ["sourceHash"] = hash,
    };
    if (kind == "lore") arguments["kind"] = update ? existing!.Value.GetProperty("entryType").GetString() : "lore";
    if (update) (arguments["targetId"], arguments["targetHash"]) = (existing!.Value.GetProperty("id").GetString(), existing.Value.GetProperty("hash").GetString());
    return await Call($"propose_{kind}_{(update ? "update" : "create")}", arguments) is null ? null : update ? "update" : "proposal";
}

// A book- or series-wide discussion: what the tools show of the books, and the opening of the first chapter.
async Task<JsonObject> ScopedAsync(string question)
{
    var (books, read, title) = await FirstChapterAsync(1500);
    var opening = read?.GetProperty("text").GetString();
    return new JsonObject
    {
        ["reply"] = $"You asked: “{Clip(question, 200)}”. This scope holds {books} book(s)." +
            (opening is null ? " I could not read any chapter." : $" “{title}” opens: “{Clip(Sentences(opening).FirstOrDefault() ?? opening, 200)}”."),
        ["replacement"] = null,
    };
}

async Task<(int Books, JsonElement? Read, string? Title)> FirstChapterAsync(int limit)
{
    var books = (await Call("list_books", new { }))?.GetProperty("entities").EnumerateArray().ToArray() ?? [];
    foreach (var book in books)
        foreach (var chapter in (await Call("list_chapters", new { bookId = book.GetProperty("id").GetString() }))?.GetProperty("entities").EnumerateArray().ToArray() ?? [])
            if (await Call("read_chapter_passage", new { chapterId = chapter.GetProperty("id").GetString(), limit }) is { } read
                && read.GetProperty("text").GetString() is { Length: > 0 })
                return (books.Length, read, chapter.GetProperty("title").GetString());
    return (books.Length, null, null);
}

// The series question: reads the first chapter and stages what the question asks to extract.
async Task<JsonObject> SeriesAsync(string question)
{
    var lower = question.ToLowerInvariant();
    var (books, read, title) = await FirstChapterAsync(12000);
    var notes = new List<string>();
    if (read is { } passage)
    {
        var text = passage.GetProperty("text").GetString()!;
        var (chapter, hash) = (passage.GetProperty("chapterId").GetGuid(), passage.GetProperty("sourceHash").GetString()!);
        if (lower.Contains("timeline") || lower.Contains("event"))
            foreach (var ((when, sentence), i) in Times(text).Take(5).Select((t, i) => (t, i)))
                if (await Call("propose_timeline_event_create", new { callKey = $"series:{i}", title = Clip(sentence, 80), chapterId = chapter, quote = sentence, sourceHash = hash,
                        timelineEvent = new { when, notes = sentence, characterIds = Array.Empty<Guid>(), loreIds = Array.Empty<Guid>() } }) is not null)
                    notes.Add($"event “{Clip(sentence, 60)}” ({when})");
        foreach (var kind in new[] { "character", "lore" }.Where(k => lower.Contains(k)))
            foreach (var entry in (kind == "character" ? Names(text) : Places(text)).Take(3))
                if (await ProposeAsync(kind, entry, Sentences(text).First(s => s.Contains(entry, StringComparison.Ordinal)), chapter, hash) is { } staged)
                    notes.Add($"{kind} “{entry}” ({staged})");
    }
    var characters = (await Call("list_characters", new { }))?.GetProperty("entities").GetArrayLength() ?? 0;
    return new JsonObject
    {
        ["reply"] = $"You asked: “{Clip(question, 200)}”. The series has {books} book(s) and {characters} accepted character(s)." +
            (title is null ? "" : $" I read “{title}”.") +
            (notes.Count == 0 ? "" : " Staged for your approval: " + string.Join(", ", notes) + "."),
    };
}

// One app-owned book-analysis checkpoint: a source passage read and interpreted, or the children's synthesis.
async Task<JsonObject> AnalyseBookAsync(JsonNode request)
{
    var kind = request["kind"]!.GetValue<string>();
    var chunk = request["chunk"]!;
    var output = new JsonObject { ["findings"] = new JsonArray(), ["extracted"] = new JsonArray() };
    if (chunk["phase"]!.GetValue<string>() == "source")
    {
        var chapter = chunk["chapterId"]!.GetValue<string>();
        var read = (await Call("read_chapter_passage", new { chapterId = chapter, offset = chunk["offset"]!.GetValue<int>(), limit = chunk["length"]!.GetValue<int>() }))!.Value;
        var text = read.GetProperty("text").GetString()!;
        var sentences = Sentences(text);
        JsonArray Evidence(string quote) => [new JsonObject { ["chunkId"] = chunk["id"]!.DeepClone(), ["chapterId"] = chapter,
            ["sourceHash"] = read.GetProperty("sourceHash").GetString(), ["offset"] = read.GetProperty("offset").GetInt32() + text.IndexOf(quote, StringComparison.Ordinal), ["quote"] = Clip(quote, 2000) }];
        output["summary"] = $"{Words(text).Count} words in {sentences.Count} sentences; average {(double)Words(text).Count / Math.Max(1, sentences.Count):0.#} words a sentence.";
        if (kind == "review" && sentences.MaxBy(s => Words(s).Count) is { } longest && quoteOk(longest))
            output["findings"]!.AsArray().Add(new JsonObject { ["category"] = "prose", ["title"] = "Longest sentence",
                ["explanation"] = $"This sentence runs {Words(longest).Count} words, against an average of {(double)Words(text).Count / sentences.Count:0.#}.",
                ["recommendation"] = "Consider splitting it where the thought turns.", ["entityIds"] = new JsonArray(), ["evidence"] = Evidence(longest) });
        if (kind != "review")
            foreach (var entry in (kind == "characters" ? Names(text) : Places(text)).Take(5))
                if (sentences.FirstOrDefault(s => s.Contains(entry, StringComparison.Ordinal)) is { } quote && quoteOk(quote))
                    output["extracted"]!.AsArray().Add(new JsonObject { ["kind"] = kind == "characters" ? "character" : "place", ["name"] = entry, ["aliases"] = "",
                        ["claim"] = $"{entry} is named {Regex.Matches(text, $@"\b{entry}\b").Count} time(s) in this passage.", ["epistemicStatus"] = "observation", ["evidence"] = Evidence(quote) });
    }
    else
        output["summary"] = Clip("Synthesis of " + string.Join(" ", request["childSummaries"]!.AsArray().Select(c => c!["summary"]!.GetValue<string>())), 2000);
    var terminal = kind == "review" ? "submit_review_chunk" : "submit_extraction_chunk";
    await Call(terminal, new { runId = request["runId"]!.GetValue<string>(), chunkId = chunk["id"]!.GetValue<string>(), output });
    return output;
    static bool quoteOk(string quote) => quote.Length is > 0 and <= 2000;
}

// Pulse points or timeline events for one app-owned passage, submitted or proposed through the tools.
async Task<JsonObject> AnalysePassageAsync(JsonNode passage)
{
    var chapter = passage["chapterId"]!.GetValue<string>();
    var (offset, length) = (passage["offset"]!.GetValue<int>(), passage["length"]!.GetValue<int>());
    if (await Call("read_chapter_passage", new { chapterId = chapter, offset, limit = length }) is not { } read)
        return new JsonObject { ["summary"] = "Belretor's tools refused to give me the passage, so I analysed nothing.", ["points"] = new JsonArray(), ["events"] = new JsonArray() };
    var text = read.GetProperty("text").GetString()!;
    var hash = passage["sourceHash"]!.GetValue<string>();
    var sentences = Sentences(text);
    var points = new JsonArray(); var events = new JsonArray();
    if (passage["kind"]!.GetValue<string>() == "pulse")
    {
        foreach (var sentence in sentences.Where((_, i) => i % Math.Max(1, sentences.Count / 4) == 0).Take(8))
        {
            var track = Regex.IsMatch(sentence, @"\b(dark|fear|blood|death|shadow|dread|cold)\b", RegexOptions.IgnoreCase) ? "dread"
                : sentence.Contains('!') ? "excitement" : sentence.Contains('"') || sentence.Contains('“') ? "momentum" : "tension";
            var value = Math.Clamp(3 + sentence.Count(c => c is '!' or '?') * 2 + (Words(sentence).Count < 8 ? 2 : 0) + (track == "dread" ? 2 : 0), 0, 10);
            points.Add(new JsonObject { ["track"] = track, ["value"] = value,
                ["offsetWords"] = passage["firstWord"]!.GetValue<int>() + Words(text[..text.IndexOf(sentence, StringComparison.Ordinal)]).Count,
                ["note"] = $"{Words(sentence).Count}-word sentence", ["quote"] = Clip(sentence, 4000) });
        }
        var summary = $"{points.Count} reading point(s) over {sentences.Count} sentences.";
        await Call("submit_pulse_analysis_chunk", new { chapterId = chapter, sourceHash = hash, chunkKey = passage["chunkKey"]!.GetValue<string>(),
            passageOffset = offset, passageLength = length, summary, points });
        return new JsonObject { ["summary"] = summary, ["points"] = points, ["events"] = events };
    }
    foreach (var ((when, sentence), i) in Times(text).Take(5).Select((t, i) => (t, i)))
    {
        var item = new JsonObject { ["title"] = Clip(sentence, 80), ["when"] = when, ["notes"] = sentence, ["quote"] = sentence,
            ["characterIds"] = new JsonArray(), ["loreIds"] = new JsonArray() };
        if (await Call("propose_timeline_event_create", new { callKey = $"{passage["chunkKey"]}:{i}", title = Clip(sentence, 80), chapterId = chapter,
                quote = sentence, sourceHash = hash, timelineEvent = new { when, notes = sentence, characterIds = Array.Empty<Guid>(), loreIds = Array.Empty<Guid>() } }) is not null)
            events.Add(item);
    }
    return new JsonObject { ["summary"] = $"{events.Count} dated event(s) in this passage.", ["points"] = points, ["events"] = events };
}

static string Kind(string request, bool pulseOrEdit)
{
    var lower = request.ToLowerInvariant();
    if (Regex.IsMatch(lower, @"^\W*(discuss|explain|why)\b")) return "discussion";
    if (Regex.IsMatch(lower, @"\b(review|analy[sz]e)\b")) return "review";
    if (lower.Contains("character") && Regex.IsMatch(lower, @"\b(extract|list|find|collect)\b")) return "characters";
    if (Regex.IsMatch(lower, @"\b(lore|places)\b") && Regex.IsMatch(lower, @"\b(extract|build|list|find|collect)\b")) return "lore";
    if (pulseOrEdit && Regex.IsMatch(lower, @"\b(pulse|pacing)\b")) return "pulse";
    if (pulseOrEdit && Regex.IsMatch(lower, @"\b(remove|fix|proofread|rewrite|replace)\b") && Regex.IsMatch(lower, @"(every|all) chapters?|whole book")) return "edit";
    return "discussion";
}

static List<string> Sentences(string text) => Regex.Split(text, @"(?<=[.!?…])\s+").Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
static List<string> Words(string text) => Regex.Matches(text, @"\S+").Select(m => m.Value).ToList();
static string Clip(string text, int length) => text.Length <= length ? text : text[..length];

// Capitalised words named more than once or inside a sentence (not only as its opener), most named first; places apart.
static List<string> Names(string text) => Regex.Matches(text, @"\b[A-Z][a-z]{2,}\b").GroupBy(m => m.Value)
    .Where(g => !Common.Contains(g.Key) && !Places(text).Contains(g.Key)
        && (g.Count() > 1 || g.Any(m => !Regex.IsMatch(text[..m.Index], @"(^|[.!?…])[\s""“”'‘’]*$"))))
    .OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
static List<string> Places(string text) => Regex.Matches(text, @"\b(?:in|at|to|from|near|of)\s+(?:the\s+)?([A-Z][a-z]{2,})\b").Select(m => m.Groups[1].Value)
    .Where(w => !Common.Contains(w)).Distinct().ToList();
static IEnumerable<(string When, string Sentence)> Times(string text) => Sentences(text)
    .Select(s => (Match: Regex.Match(s, @"\b(morning|noon|evening|night|midnight|dawn|dusk|yesterday|today|tomorrow|(?:Mon|Tues|Wednes|Thurs|Fri|Satur|Sun)day|spring|summer|autumn|winter|(?:\d+|a|one|two|three|four|five|six|seven|several|a few) (?:days?|weeks?|months?|years?) (?:later|ago)|next day)\b", RegexOptions.IgnoreCase), s))
    .Where(t => t.Match.Success).Select(t => (t.Match.Value, t.s));

void CodexModels()
{
    var file = Path.Combine(Directory.CreateDirectory(home).FullName, "models_cache.json");
    if (!File.Exists(file))
        File.WriteAllText(file, JsonSerializer.Serialize(new { models = new[] {
            new { slug = "gpt-standin", display_name = "GPT (stand-in)", visibility = "list" },
            new { slug = "gpt-mini-standin", display_name = "GPT mini (stand-in)", visibility = "list" } } }));
}

partial class Program
{
    static readonly HashSet<string> Common = ["The", "And", "But", "She", "Her", "His", "They", "Then", "When", "There", "This", "That", "What", "With", "For", "Not", "You", "Was", "Its", "Our", "Their", "Chapter"];
    static readonly Dictionary<string, string> Synonyms = new() { ["said"] = "remarked", ["walked"] = "strode", ["looked"] = "glanced", ["quickly"] = "swiftly", ["big"] = "large", ["very"] = "truly", ["began to"] = "started to" };
}
