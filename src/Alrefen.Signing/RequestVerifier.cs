using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Alrefen.Signing;

/// <summary>The shape of an accepted <c>JWSRequest</c> once its <c>signingInput</c> is verified.</summary>
public sealed class VerifiedRequest
{
	public VerifiedRequest(SigningRequestData request, string headerSegment, string payloadSegment,
		IReadOnlyList<byte[]> headerX5c, JsonElement payloadRoot)
	{
		Request = request;
		HeaderSegment = headerSegment;
		PayloadSegment = payloadSegment;
		HeaderX5c = headerX5c;
		PayloadRoot = payloadRoot;
	}

	public SigningRequestData Request { get; }

	/// <summary>The protected header EXACTLY as it travelled — never a decode-and-re-serialize.</summary>
	public string HeaderSegment { get; }

	/// <summary>The payload EXACTLY as it travelled.</summary>
	public string PayloadSegment { get; }

	/// <summary>The header's <c>x5c</c>, canonical base64 decoded — empty when the server omitted it.</summary>
	public IReadOnlyList<byte[]> HeaderX5c { get; }

	/// <summary>The payload's root object.</summary>
	public JsonElement PayloadRoot { get; }

	/// <summary>The payload's member names.</summary>
	public IEnumerable<string> TopLevelKeys =>
		PayloadRoot.EnumerateObject().Select(p => p.Name);
}

/// <summary>
/// Checks a <c>JWSRequest</c> before anything is signed with it.
///
/// <para>Proves the <c>signingInput</c> decodes to the delivered header and payload, that the header
/// is RS256, and that the payload names the same purpose and timestamp the request does — so a
/// request can be refused locally instead of after a round trip.</para>
/// </summary>
public static class RequestVerifier
{
	/// <summary>
	/// Throws on invalid input rather than substituting. A lone surrogate in the payload raises
	/// EncoderFallbackException. Invalid header bytes raise DecoderFallbackException, which the
	/// header catch turns into a refusal.
	/// </summary>
	private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

	/// <summary>
	/// Comments and trailing commas are refused. The depth cap also bounds the recursion of
	/// HasDuplicateMembers, which walks the same parsed tree.
	/// </summary>
	private static readonly JsonDocumentOptions StrictJson = new()
	{
		AllowTrailingCommas = false,
		CommentHandling = JsonCommentHandling.Disallow,
		MaxDepth = 64,
	};

	public const string Rs256 = "RS256";

	/// <summary>Verify the request without touching the token. <c>null</c> means acceptable.</summary>
	/// <param name="serverDrift">
	/// How far the local clock sits from the server's, or <c>null</c> when the server clock has
	/// not been observed.
	/// </param>
	/// <param name="parsed">The verified request, for the caller to compose the final <c>signingInput</c> from.</param>
	public static VerificationRefusal? Parse(SigningRequestData request, DateTimeOffset nowUtc,
		TimeSpan? serverDrift, RequestVerificationOptions options, out VerifiedRequest? parsed)
	{
		// Every refusal leaves parsed null; it is set only on the final accept.
		parsed = null;

		// --- signingInput holds exactly one '.' between two segments
		string[] segments = request.SigningInput.Split('.');
		// "a.b.c" yields three pieces and "ab" one; both are refused here, before any decoding.
		if (segments.Length != 2)
			return Refuse(SignFailureKind.MalformedSigningInput, "signingInput must be exactly header.payload");
		string headerSegment = segments[0];
		string payloadSegment = segments[1];
		if (!Base64UrlCodec.TryDecodeCanonical(headerSegment, out byte[] headerBytes)
			|| !Base64UrlCodec.TryDecodeCanonical(payloadSegment, out byte[] payloadBytes))
			return Refuse(SignFailureKind.MalformedSigningInput, "signingInput segments must be canonical base64url");

		// --- the payload the signature will cover is, byte for byte, the one that was delivered
		byte[] declaredPayload;
		// Re-encoding the delivered payload and comparing it with the segment ties the signature
		// to these exact bytes. Because both sides are canonical, equal strings mean equal bytes.
		try { declaredPayload = StrictUtf8.GetBytes(request.Payload); }
		catch (EncoderFallbackException) { return Refuse(SignFailureKind.PayloadInvalid, "payload is not valid Unicode"); }
		if (!string.Equals(Base64UrlCodec.Encode(declaredPayload), payloadSegment, StringComparison.Ordinal))
			return Refuse(SignFailureKind.PayloadMismatch, "signingInput does not encode the delivered payload");

		// --- the header must be RS256 and carry at most one certificate, the one being signed with
		List<byte[]> headerX5c = [];
		try
		{
			using JsonDocument document = JsonDocument.Parse(StrictUtf8.GetString(headerBytes), StrictJson);
			if (document.RootElement.ValueKind != JsonValueKind.Object)
				return Refuse(SignFailureKind.HeaderInvalid, "header is not a JSON object");
			// Parsing alone does not reject a repeated key. Without this check, two x5c members
			// would each add a certificate and pass the single-entry rule.
			if (HasDuplicateMembers(document.RootElement))
				return Refuse(SignFailureKind.HeaderInvalid, "header has duplicate members");

			// The loop can finish without seeing alg, so its presence is checked again after the
			// loop.
			bool algDeclared = false;
			foreach (JsonProperty member in document.RootElement.EnumerateObject())
			{
				switch (member.Name)
				{
					case "alg":
						if (member.Value.ValueKind != JsonValueKind.String || member.Value.GetString() != Rs256)
							return Refuse(SignFailureKind.AlgorithmNotAllowed, "header alg must be RS256");
						algDeclared = true;
						break;
					case "x5c":
						// A chain longer than one certificate is refused, so HeaderX5c always
						// holds zero or one entry. BuildSigningInput relies on that.
						if (member.Value.ValueKind != JsonValueKind.Array || member.Value.GetArrayLength() != 1)
							return Refuse(SignFailureKind.HeaderInvalid, "header x5c must hold exactly the signing certificate");
						foreach (JsonElement entry in member.Value.EnumerateArray())
						{
							if (entry.ValueKind != JsonValueKind.String)
								return Refuse(SignFailureKind.HeaderInvalid, "header x5c entries must be strings");
							// x5c entries use standard base64, not base64url, hence the separate
							// decoder.
							if (!Base64UrlCodec.TryDecodeCanonicalBase64(entry.GetString()!, out byte[] der))
								return Refuse(SignFailureKind.HeaderInvalid, "header x5c entry is not canonical base64");
							headerX5c.Add(der);
						}
						break;
					default:
						// kid/typ/x5t would be signed as-is; nothing in the accept path signs a parameter it did not place there
						return Refuse(SignFailureKind.HeaderInvalid, "header carries a parameter the signer does not sign");
				}
			}

			if (!algDeclared)
				return Refuse(SignFailureKind.AlgorithmNotAllowed, "header alg must be RS256");
		}
		catch (Exception e) when (e is JsonException or DecoderFallbackException)
		{
			return Refuse(SignFailureKind.HeaderInvalid, "header is not valid JSON");
		}

		// In AgentComposedX5c mode an empty x5c is allowed here; BuildSigningInput then composes
		// the header once the certificate is known.
		if (options.HeaderSource == JwsHeaderSource.ServerProtectedHeader && headerX5c.Count == 0)
			return Refuse(SignFailureKind.HeaderInvalid, "header has no x5c naming the signing certificate");

		// --- the signed payload names the same purpose and timestamp the request does
		JsonElement payloadRoot;
		string signedTimestamp;
		try
		{
			using JsonDocument document = JsonDocument.Parse(request.Payload, StrictJson);
			if (document.RootElement.ValueKind != JsonValueKind.Object)
				return Refuse(SignFailureKind.PayloadInvalid, "payload is not a JSON object");
			if (HasDuplicateMembers(document.RootElement))
				return Refuse(SignFailureKind.PayloadInvalid, "payload has duplicate members");
			if (!document.RootElement.TryGetProperty("requestTimestamp", out JsonElement ts) || ts.ValueKind != JsonValueKind.String)
				return Refuse(SignFailureKind.PayloadInvalid, "payload has no requestTimestamp");
			signedTimestamp = ts.GetString()!;
			// Clone so the element survives disposal of the document at the end of the using
			// block.
			payloadRoot = document.RootElement.Clone();
		}
		catch (JsonException) { return Refuse(SignFailureKind.PayloadInvalid, "payload is not valid JSON"); }

		// Compared as strings, not as instants. Any difference in spelling is a mismatch even if
		// both name the same moment.
		if (!string.Equals(signedTimestamp, request.RequestTimestamp, StringComparison.Ordinal))
			return Refuse(SignFailureKind.RequestTimestampMismatch, "payload requestTimestamp differs from the request's");

		if (!string.Equals(request.Class, SigningPurposes.ClassOf(request.Purpose), StringComparison.Ordinal))
			return Refuse(SignFailureKind.PurposeClassMismatch, "request class does not match its purpose");

		if (PayloadShape.Validate(request.Purpose, payloadRoot) is { } shapeProblem)
			return Refuse(SignFailureKind.PayloadInvalid, shapeProblem);

		// --- freshness: any interpretation of the timestamp inside the allowed window will do
		if (!SkopjeTime.TryParse(signedTimestamp, out IReadOnlyList<DateTimeOffset> instants) || instants.Count == 0)
			return Refuse(SignFailureKind.PayloadInvalid, "requestTimestamp is not a Skopje local timestamp");
		// Duration makes the window two-sided, so a timestamp ahead of the local clock by up to
		// MaxRequestAge also passes. On the autumn fold either instant may qualify.
		if (!instants.Any(i => (nowUtc - i).Duration() <= options.MaxRequestAge))
			return Refuse(SignFailureKind.ClockSkew, "requestTimestamp is outside the allowed window of the local clock");

		// A drift exactly equal to MaxServerDrift is refused, while an age exactly equal to
		// MaxRequestAge is accepted.
		if (serverDrift is { } drift && drift.Duration() >= options.MaxServerDrift)
			return Refuse(SignFailureKind.ClockSkew, "local clock drifts from the server clock");
		if (serverDrift is null && options.RequireKnownServerDrift)
			return Refuse(SignFailureKind.ClockSkew, "server clock drift is unknown");

		// --- a request can finish expiring while its PIN dialog is open
		if (nowUtc >= request.ExpiresAt)
			return Refuse(SignFailureKind.Expired, "signing request has expired");

		parsed = new VerifiedRequest(request, headerSegment, payloadSegment, headerX5c, payloadRoot);
		return null;
	}

	/// <summary>
	/// The <c>signingInput</c> to sign — and proof it matches what the server issued.
	///
	/// <para>When the server's header carries no <c>x5c</c> and the agent composes its own header,
	/// that header is built over the exact payload segment with the certificate about to be used.</para>
	/// </summary>
	/// <remarks>
	/// A server header that names a different certificate is refused rather than signed over.
	/// </remarks>
	/// <param name="certificateDer">The DER of the certificate the operation will sign with.</param>
	public static VerificationRefusal? BuildSigningInput(VerifiedRequest parsed, byte[] certificateDer,
		RequestVerificationOptions options, out string signingInput)
	{
		// The out value must be assigned on refusal paths too; callers act on it only when the
		// result is null.
		signingInput = "";
		if (parsed.HeaderX5c.Count > 0)
		{
			// the portal would have to have registered a header naming this exact certificate;
			// re-deriving the signingInput here would invent bytes it never authorised
			if (!parsed.HeaderX5c[0].AsSpan().SequenceEqual(certificateDer))
				return Refuse(SignFailureKind.HeaderCertificateMismatch,
					"header x5c[0] is not the selected certificate");

			// The server's bytes are returned unchanged, so the signature covers exactly what the
			// server issued.
			signingInput = parsed.Request.SigningInput;
			return null;
		}

		if (options.HeaderSource != JwsHeaderSource.AgentComposedX5c)
			return Refuse(SignFailureKind.HeaderInvalid, "header has no x5c naming the signing certificate");

		// The header segment is new, but the payload segment is reused verbatim from the request.
		// The payload bytes therefore stay the ones Parse checked.
		signingInput = Base64UrlCodec.Encode(JwsHeaders.ComposeHeader(certificateDer)) + "."
			+ parsed.PayloadSegment;
		return null;
	}

	/// <summary>Whether any object in the tree repeats a key.</summary>
	public static bool HasDuplicateMembers(JsonElement element) => element.ValueKind switch
	{
		JsonValueKind.Object => element.EnumerateObject()
			.GroupBy(p => p.Name, StringComparer.Ordinal).Any(g => g.Count() > 1 || HasDuplicateMembers(g.First().Value)),
		JsonValueKind.Array => element.EnumerateArray().Any(HasDuplicateMembers),
		_ => false,
	};

	private static VerificationRefusal Refuse(SignFailureKind kind, string message) => new(kind, message);
}
