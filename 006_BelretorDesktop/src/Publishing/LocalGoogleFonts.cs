/*
 * Downloads the static TrueType faces of one family from a curated Google Fonts catalogue,
 * together with the family's licence text. DownloadAsync builds a stylesheet request from the
 * catalogue entry's axis list and parses the returned @font-face blocks into candidate faces. It
 * fetches the licence through ReadOriginalNotice, then downloads each face and compares the font's
 * own metadata with the request. Every fetch goes through Download, which pins the URL to an
 * expected HTTPS host, rejects redirects and caps the size. Any mismatch throws before the list is
 * returned, so callers receive every face or none.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Belretor.Core.Library;
using Belretor.Domain;

namespace Belretor.Desktop.Publishing;

/// <summary>
/// Downloads selected Google Fonts only when the user explicitly requests them.
/// </summary>
public sealed class LocalGoogleFonts(HttpClient http)
{
	/// <summary>
	/// This is a strict decoder: invalid bytes raise DecoderFallbackException, which Decode turns
	/// into InvalidDataException.
	/// </summary>
	private static readonly UTF8Encoding Utf8 = new(false, true);
	/// <summary>
	/// The lazy match captures the text up to the first closing brace as the face body.
	/// </summary>
	private static readonly Regex FaceBlock = new(@"@font-face\s*\{(?<body>.*?)\}",
		RegexOptions.Singleline | RegexOptions.IgnoreCase);
	/// <summary>
	/// Captures a url(...) target with optional single or double quotes. The target itself may not
	/// contain a closing parenthesis, a quote or whitespace.
	/// </summary>
	private static readonly Regex FaceUrl = new(
		@"url\(\s*(?:'|""|)(?<url>[^)'""\s]+)(?:'|""|)\s*\)", RegexOptions.IgnoreCase);
	/// <summary>
	/// The size caps are 2 MiB per face, 128 KiB for the stylesheet and 1 MiB for the licence
	/// notice.
	/// </summary>
	private const int MaximumFaceBytes = 2 * 1024 * 1024;
	private const int MaximumCssBytes = 128 * 1024;
	private const int MaximumNoticeBytes = 1024 * 1024;
	private sealed record Face(Uri Uri, int Weight, bool Italic);

	/// <summary>
	/// Automatic redirects are off, so Download sees any 3xx status itself and can reject it. Each
	/// request times out after 60 seconds.
	/// </summary>
	public static HttpClient CreateHttpClient() => new(new HttpClientHandler
	{
		AllowAutoRedirect = false
	}) { Timeout = TimeSpan.FromSeconds(60) };

	public async Task<IReadOnlyList<LocalPublishingFont>> DownloadAsync(
		string family, CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();
		var entry = GoogleFontCatalog.Find(family)
			?? throw new ArgumentException("Choose a family from the curated Google Fonts catalogue.", nameof(family));
		// Example: an Axis value such as "ital,wght@0,400;1,700" splits after '@' into "0,400" and
		// "1,700". These give (400, upright) and (700, italic), so the axes become
		// "400,700italic".
		var axes = string.Join(
			",",
			entry.Axis.Split('@')[1].Split(';')
				.Select(value =>
				{
					var parts = value.Split(',');
					// The last part is always the weight. Italic is set only when there are
					// exactly two parts and the first is "1"; a lone "400" is upright.
					return (Weight: int.Parse(parts[^1], System.Globalization.CultureInfo.InvariantCulture),
						Italic: parts.Length == 2 && parts[0] == "1");
				})
				.Distinct()
				.OrderBy(face => face.Weight)
				.ThenBy(face => face.Italic)
				.Select(face => face.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture)
					+ (face.Italic ? "italic" : "")));
		// Example: "Open Sans" escapes to "Open%20Sans", then becomes "Open+Sans:400,700italic" in
		// the query.
		var cssUri = new Uri("https://fonts.googleapis.com/css?family="
			+ Uri.EscapeDataString(entry.Family).Replace("%20", "+", StringComparison.Ordinal)
			+ ":" + axes);
		var css = Decode(await Download(cssUri, MaximumCssBytes, token, css: true).ConfigureAwait(false), "Google Fonts stylesheet");
		var matches = FaceBlock.Matches(css);
		// Between one and eight face blocks are accepted; anything else stops the import before
		// any font is fetched.
		if (matches.Count is 0 or > 8)
			throw new InvalidDataException("Google Fonts did not return between one and eight complete static faces.");
		var candidates = new List<Face>();
		foreach (Match match in matches)
		{
			var body = match.Groups["body"].Value;
			var urls = FaceUrl.Matches(body);
			// Each face needs exactly one absolute url() on fonts.gstatic.com over HTTPS port 443.
			// Its path must end in .ttf and it must have no query string.
			if (urls.Count != 1 || !Uri.TryCreate(urls[0].Groups["url"].Value, UriKind.Absolute, out var uri)
				|| !Allowed(uri, "fonts.gstatic.com") || !uri.AbsolutePath.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
				|| uri.Query.Length != 0)
				throw new InvalidDataException("Google Fonts returned an unsupported font source. Only direct HTTPS static TrueType faces are accepted.");
			// Property returns an empty string when a declaration is absent, so a missing
			// font-weight fails TryParse. Accepted weights are 1 to 1000.
			if (!Property(body, "font-family").Trim('\'', '"')
					.Equals(entry.Family, StringComparison.OrdinalIgnoreCase)
				|| !int.TryParse(Property(body, "font-weight"), out var weight) || weight is < 1 or > 1000)
				throw new InvalidDataException("Google Fonts returned unsupported family or static weight metadata.");
			var style = Property(body, "font-style").ToLowerInvariant();
			if (style is not ("normal" or "italic" or "oblique"))
				throw new InvalidDataException("Google Fonts returned an unsupported face style.");
			// An oblique style is recorded as italic, the same as italic.
			candidates.Add(new Face(uri, weight, style != "normal"));
		}
		// The licence is fetched before any face, so a family without a recognised notice
		// downloads no font files.
		var (licence, licenceUri) = await ReadOriginalNotice(entry.Family, token).ConfigureAwait(false);
		var result = new List<LocalPublishingFont>();
		foreach (var face in candidates)
		{
			token.ThrowIfCancellationRequested();
			var bytes = await Download(face.Uri, MaximumFaceBytes, token).ConfigureAwait(false);
			var sourceLabel = face.Uri.AbsoluteUri;
			// Google's safe ASCII file name is preserved without storing a provider URL as a family name.
			var fileName = $"{Regex.Replace(entry.Family, @"[^A-Za-z0-9_-]", "")}-{face.Weight}"
				+ (face.Italic ? "-italic" : "") + ".ttf";
			var inspected = PublishingFontInspector.Read(
				bytes!, fileName, licence, sourceLabel + "\nLicence: " + licenceUri.AbsoluteUri);
			// Most static variants retain the requested family, but some official
			// catalogue families keep designer-specific variant names.
			var hasKnownGoogleVariantName = Regex.IsMatch(inspected.Family,
				@"\A" + Regex.Escape(entry.Family) + @" (?:Extra ?Light|Ultra ?Light|Semi ?Bold|Demi ?Bold|Extra ?Bold|Ultra ?Bold|Light|Thin|Medium|Bold|Black|Heavy|Regular)(?: Italic)?\z",
				RegexOptions.IgnoreCase);
			if ((!inspected.Family.Equals(entry.Family, StringComparison.OrdinalIgnoreCase)
					&& !hasKnownGoogleVariantName)
				|| inspected.Weight != face.Weight || inspected.Italic != face.Italic)
				throw new InvalidDataException("The downloaded font metadata does not match the requested family or face. No family has been imported.");
			// File names are compared ignoring case, so two faces that map to the same name are
			// rejected.
			if (result.Any(x => x.FileName.Equals(inspected.FileName, StringComparison.OrdinalIgnoreCase)))
				throw new InvalidDataException("Google Fonts returned duplicate static faces. No family has been imported.");
			// The stored family is replaced with the catalogue name, so variant names such as
			// "Roboto Light" are grouped under "Roboto".
			result.Add(inspected with { Family = entry.Family });
		}
		return Array.AsReadOnly(result.ToArray());
	}

	private async Task<(string Licence, Uri Uri)> ReadOriginalNotice(string family, CancellationToken token)
	{
		// Example: "Open Sans" becomes the slug "opensans".
		var slug = Regex.Replace(family.ToLowerInvariant(), "[^a-z0-9]", "");
		// The OFL path is tried first, then the Apache path. A 404 moves on to the next path, but
		// a notice that is found yet unrecognised throws without trying the other.
		foreach (var path in new[] { $"ofl/{slug}/OFL.txt", $"apache/{slug}/LICENSE.txt" })
		{
			var uri = new Uri("https://raw.githubusercontent.com/google/fonts/main/" + path);
			var bytes = await Download(uri, MaximumNoticeBytes, token, allowMissing: true).ConfigureAwait(false);
			if (bytes is null) continue;
			var text = Decode(bytes, "original font licence");
			if (!text.Contains("SIL OPEN FONT LICENSE", StringComparison.OrdinalIgnoreCase)
				&& (!text.Contains("Apache License", StringComparison.OrdinalIgnoreCase)
					|| !text.Contains("Version 2.0", StringComparison.OrdinalIgnoreCase)))
				throw new InvalidDataException("Google Fonts did not provide the original supported font licence. Supply the accompanying notice before importing this family.");
			return (text, uri);
		}
		throw new InvalidDataException("The original Google Fonts licence could not be found. No unlicensed faces have been imported.");
	}

	private async Task<byte[]?> Download(Uri uri, int maximumBytes, CancellationToken token, bool css = false, bool allowMissing = false)
	{
		// Stylesheet requests must target fonts.googleapis.com. Requests to
		// raw.githubusercontent.com are checked against that host, and every other request must
		// target fonts.gstatic.com.
		if (!Allowed(uri, css ? "fonts.googleapis.com"
			: uri.Host == "raw.githubusercontent.com" ? "raw.githubusercontent.com" : "fonts.gstatic.com"))
			throw new InvalidDataException("The font resource URL is not an allowed official HTTPS source.");
		using var request = new HttpRequestMessage(HttpMethod.Get, uri);
		if (css)
		{
			request.Headers.TryAddWithoutValidation("User-Agent",
				"Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.1.19) "
				+ "Gecko/20081201 Firefox/2.0.0.19");
			request.Headers.TryAddWithoutValidation("Accept", "text/css");
		}
		using var response = await http.SendAsync(
			request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
		// Redirects stay disabled in CreateHttpClient, so any 3xx status is treated as an error.
		if ((int)response.StatusCode is >= 300 and < 400)
			throw new InvalidDataException(
				"A font resource attempted to redirect. No redirected font or licence is accepted.");
		// This also catches clients that follow redirects: a final request URI that differs from
		// the one sent is rejected.
		if (response.RequestMessage?.RequestUri is { } finalUri && finalUri != uri)
			throw new InvalidDataException("A font resource was redirected. Use Belretor's redirect-disabled font client.");
		// A 404 becomes null only when allowMissing is set. Any other non-success status throws
		// from EnsureSuccessStatusCode.
		if (allowMissing && response.StatusCode == HttpStatusCode.NotFound) return null;
		response.EnsureSuccessStatusCode();
		// The declared length is only a first check. When it is absent the comparison is false,
		// and the streaming check below still enforces the cap.
		if (response.Content.Headers.ContentLength > maximumBytes)
			throw new InvalidDataException("A font resource exceeds its permitted size.");
		await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
		using var output = new MemoryStream();
		var buffer = new byte[16 * 1024];
		while (true)
		{
			var read = await input.ReadAsync(buffer, token).ConfigureAwait(false);
			if (read == 0) break;
			// The cap is checked before each write, so no more than maximumBytes are ever
			// buffered.
			if (output.Length + read > maximumBytes)
				throw new InvalidDataException("A font resource exceeds its permitted size.");
			output.Write(buffer, 0, read);
		}
		if (output.Length == 0) throw new InvalidDataException("An official font resource was empty.");
		return output.ToArray();
	}

	/// <summary>
	/// A URL passes only with the https scheme, the exact host (ignoring case), port 443, and no
	/// user info or fragment.
	/// </summary>
	private static bool Allowed(Uri uri, string host) =>
		uri.Scheme == Uri.UriSchemeHttps && uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
		&& uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;

	private static string Property(string css, string name)
	{
		// The declaration name must be at the start or follow a semicolon. Its value runs up to
		// the next semicolon and is trimmed.
		var match = Regex.Match(css,
			@"(?:^|;)\s*" + Regex.Escape(name) + @"\s*:\s*(?<value>[^;]+)",
			RegexOptions.IgnoreCase);
		return match.Success ? match.Groups["value"].Value.Trim() : "";
	}
	private static string Decode(byte[] bytes, string resource)
	{
		// Leading U+FEFF characters are removed so a byte-order mark does not prefix the decoded
		// text.
		try { return Utf8.GetString(bytes).TrimStart('\uFEFF'); }
		catch (DecoderFallbackException ex)
		{ throw new InvalidDataException("The " + resource + " is not valid UTF-8 text.", ex); }
	}
}
