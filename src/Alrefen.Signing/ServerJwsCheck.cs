using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Alrefen.Signing;

/// <summary>
/// Checks a JWS the server returned, against the request the portal issued and the certificate this
/// agent used.
///
/// <para>A true <c>validSignature</c> says the portal verified the JWS it received. It does not
/// say that JWS is the one this agent produced, over the payload this agent protected, with this
/// certificate. So the agent verifies the returned <c>jws</c> itself, before attaching it to anything.</para>
///
/// <para>Returns the wire outcome rather than a boolean because the three failures are not the
/// same: a JWS whose signature does not verify, one rendered over a different payload, and one
/// carrying a different certificate are three distinct reasons.</para>
/// </summary>
public static class ServerJwsCheck
{
	/// <summary><c>signature_invalid</c>, <c>payload_mismatch</c>, <c>certificate_mismatch</c>, or <c>ok</c>.</summary>
	public static string Verify(string jws, string expectedPayload, string certificateSha256Thumbprint)
	{
		string[] parts = jws.Split('.');
		// A compact JWS has exactly three segments. An empty one, such as a detached payload or a
		// missing signature, is refused before decoding.
		if (parts.Length != 3 || parts.Any(p => p.Length == 0))
			return "signature_invalid";

		try
		{
			using JsonDocument header = JsonDocument.Parse(Base64UrlCodec.Decode(parts[0]));
			if (!header.RootElement.TryGetProperty("alg", out JsonElement alg) || alg.ValueKind != JsonValueKind.String
				|| alg.GetString() != RequestVerifier.Rs256)
				return "signature_invalid";

			if (!header.RootElement.TryGetProperty("x5c", out JsonElement x5c)
				|| x5c.ValueKind != JsonValueKind.Array || x5c.GetArrayLength() == 0
				|| x5c[0].ValueKind != JsonValueKind.String)
				return "signature_invalid";

			// x5c uses standard base64, so Convert is used here; malformed text raises
			// FormatException, caught below.
			byte[] der = Convert.FromBase64String(x5c[0].GetString()!);
			// Ordinal comparison: the caller's thumbprint must use the same hex casing that
			// Sha256ThumbprintHex produces.
			if (CertificateRules.Sha256ThumbprintHex(der) != certificateSha256Thumbprint)
				return "certificate_mismatch";

			// The checks run in order: certificate, then payload, then signature. A JWS failing
			// several of them reports the first.
			if (Encoding.UTF8.GetString(Base64UrlCodec.Decode(parts[1])) != expectedPayload)
				return "payload_mismatch";

			using X509Certificate2 certificate = new(der);
			// The signature covers the segments exactly as transmitted; they are base64url, so
			// ASCII encodes them one byte per character.
			byte[] signingInput = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
			return CertificateRules.VerifyRs256(certificate, signingInput, Base64UrlCodec.Decode(parts[2]))
				? "ok" : "signature_invalid";
		}
		catch (Exception e) when (e is JsonException or FormatException or CryptographicException)
		{
			// Any header, base64 or key that cannot be processed is reported as signature_invalid.
			return "signature_invalid";
		}
	}
}
