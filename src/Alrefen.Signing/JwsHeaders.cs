/*
 * Builds a compact JWS of the form header.payload.signature, with an RS256 header carrying the
 * certificate in x5c; the RSA signature itself comes from the caller's signRs256 callback.
 */
using System.Text;

namespace Alrefen.Signing;

public static class JwsHeaders
{
    public static byte[] ComposeHeader(byte[] certificateDer)
    {
        // x5c takes standard padded base64, unlike the base64url segments of the token.
        return Encoding.ASCII.GetBytes(
            "{\"alg\":\"RS256\",\"x5c\":[\"" + Convert.ToBase64String(certificateDer) + "\"]}");
    }

    public static string Compact(string signingInput, byte[] signature)
    {
        return signingInput + "." + Base64UrlCodec.Encode(signature);
    }

    public static string SignPayload(byte[] certificateDer, string payload, Func<byte[], byte[]> signRs256)
    {
        string header = Base64UrlCodec.Encode(ComposeHeader(certificateDer));
        string signingInput = header + "." + Base64UrlCodec.EncodeUtf8(payload);
        return Compact(signingInput, signRs256(Encoding.ASCII.GetBytes(signingInput)));
    }
}
