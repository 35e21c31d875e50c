using System.Text.RegularExpressions;

namespace Alrefen.Bridge.Core.Logging;

/// <summary>
/// Central secret/signature redaction for every rendered log line (CONTRACTS.md §2.7, §6.7): strips a JWS
/// compact-serialization triple (the request signature), a <c>Bearer</c> token, a challenge code, or a
/// human-readable secret/pin field — none of those ever leave the machine in plain text.
///
/// Also covers the bridge's own shapes: the signed request header value this tool renders as
/// <c>Authorization: Agent &lt;id&gt;.&lt;t=…,sig=…&gt;</c>, and the raw <c>sig=…</c> field.
/// </summary>
public static class LogRedactor
{
    private const string Mask = "[REDACTED]";

    /// <summary>A compact JWS serialization (<c>header.payload.signature</c>, three base64url runs) — also the
    /// device-JWS challenge-code shape app-feature-events.md §2 envisions for this tool.</summary>
    private static readonly Regex Jws = new(@"[A-Za-z0-9_-]{16,}\.[A-Za-z0-9_-]{16,}\.[A-Za-z0-9_-]{16,}", RegexOptions.Compiled);

    /// <summary><c>Authorization: Agent &lt;agentId&gt;.&lt;disposition&gt;</c> (§4.7) — masked in full, not
    /// just the disposition, because the disposition embeds <see cref="AgentSignatureHeaderValue"/>'s shape.</summary>
    private static readonly Regex AuthorizationAgent = new(@"Agent [0-9a-fA-F-]{8}(?:-[0-9a-fA-F-]{4}){3}-[0-9a-fA-F-]{12}\.\S+", RegexOptions.Compiled);

    /// <summary><c>t=&lt;unix&gt;,sig=&lt;base64url&gt;</c> (§4.1–4.2) — the HTTP message signature itself.</summary>
    private static readonly Regex AgentSignatureHeaderValue = new(@"t=\d+,sig=[A-Za-z0-9_-]+", RegexOptions.Compiled);

    /// <summary>
    /// Matching is case-sensitive; the word Bearer is masked together with the token.
    /// </summary>
    private static readonly Regex BearerToken = new(@"Bearer\s+\S+", RegexOptions.Compiled);

    /// <summary>
    /// A quoted value may contain escaped quotes. An unquoted one ends at a quote, comma,
    /// whitespace or brace. For example, "agentSecret":"abc" becomes "agentSecret":[REDACTED].
    /// </summary>
    private static readonly Regex SecretField = new(
        @"(?<key>""?(?:pin|password|secret|agentSecret|privateKey|private_key|deviceKeySeed)""?\s*[:=]\s*)(?:""(?<value>(?:[^""\\]|\\.)+)""|(?<value>[^"",\s}]+))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a run of 4 to 8 digits within three non-digit characters after the word pin.
    /// </summary>
    private static readonly Regex PinNearby = new(@"\bpin\b\D{0,3}\d{4,8}\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Returns <paramref name="text"/> with any JWS compact triple, Bearer token, known-secret
    /// field, or stray pin/code replaced by <c>[REDACTED]</c>.</summary>
    public static string Redact(string text)
    {
        var redacted = text;
        // Order matters. SecretField runs first so the key stays and only its value is masked.
        // AuthorizationAgent runs before AgentSignatureHeaderValue so the whole header becomes one
        // mask. A mask already written cannot match Jws, because brackets break the base64url
        // runs.
        redacted = SecretField.Replace(redacted, m => $"{m.Groups["key"].Value}{Mask}");
        redacted = AuthorizationAgent.Replace(redacted, Mask);
        redacted = AgentSignatureHeaderValue.Replace(redacted, Mask);
        redacted = BearerToken.Replace(redacted, Mask);
        redacted = Jws.Replace(redacted, Mask);
        // Only the digits are replaced: "pin: 1234" becomes "pin: [REDACTED]".
        redacted = PinNearby.Replace(redacted, m => Regex.Replace(m.Value, @"\d{4,8}", Mask));
        return redacted;
    }
}

/// <summary>
/// A Serilog text formatter that decorates another formatter and redacts every rendered log line — every sink
/// (file and console) shares one choke point, so no individual screen or log call has to remember to redact.
/// </summary>
public sealed class RedactingTextFormatter : Serilog.Formatting.ITextFormatter
{
    private readonly Serilog.Formatting.ITextFormatter _inner;

    public RedactingTextFormatter(Serilog.Formatting.ITextFormatter inner) => _inner = inner;

    public void Format(Serilog.Events.LogEvent logEvent, TextWriter output)
    {
        // The inner output is buffered whole, so a pattern split across the inner formatter's
        // separate writes is still matched.
        using var buffer = new StringWriter();
        _inner.Format(logEvent, buffer);
        output.Write(LogRedactor.Redact(buffer.ToString()));
    }
}
