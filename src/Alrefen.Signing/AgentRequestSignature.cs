/*
 * Signs and checks the header an agent sends with a request, in the form t=<unix
 * seconds>,sig=<base64url Ed25519 signature>. Build and Verify both sign the string from
 * SigningString, so a change to its layout applies to both sides at once. Verify accepts a
 * timestamp only within MaxClockSkew of its own clock.
 */
using System.Text;

namespace Alrefen.Signing;

public static class AgentRequestSignature
{
    public const string HeaderName = "Alrefen-Agent-Signature";

    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromSeconds(60);

    public static string Build(Ed25519Key key, string method, string path, byte[] body, DateTimeOffset? now = null)
    {
        long t = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        byte[] data = Encoding.UTF8.GetBytes(SigningString(t, method, path, body));
        return "t=" + t + ",sig=" + Base64UrlCodec.Encode(key.Sign(data));
    }

    public static bool Verify(
        string headerValue,
        byte[] publicKey,
        string method,
        string path,
        byte[] body,
        DateTimeOffset? now = null)
    {
        string[] parts = headerValue.Split(',');
        if (parts.Length != 2
            || !parts[0].StartsWith("t=", StringComparison.Ordinal)
            || !parts[1].StartsWith("sig=", StringComparison.Ordinal))
        {
            return false;
        }

        // NumberStyles.None refuses signs, spaces and separators, so only plain digits parse.
        if (!long.TryParse(
            parts[0].Substring(2),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out long t))
        {
            return false;
        }

        // The skew bound is inclusive and applies both ways: with now at 1060, t=1000 passes
        // (difference 60) and t=999 fails, as would a timestamp 61 seconds ahead.
        long nowSeconds = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        if (Math.Abs(nowSeconds - t) > MaxClockSkew.TotalSeconds)
        {
            return false;
        }

        if (!Base64UrlCodec.TryDecodeCanonical(parts[1].Substring("sig=".Length), out byte[] signature))
        {
            return false;
        }

        byte[] data = Encoding.UTF8.GetBytes(SigningString(t, method, path, body));
        return Ed25519Key.Verify(publicKey, data, signature);
    }

    /// <summary>
    /// Gives for example 1000.POST./x.&lt;64 lowercase hex chars of SHA-256(body)&gt;; the method
    /// is uppercased so post and POST sign alike, while the path is used exactly as given.
    /// </summary>
    private static string SigningString(long unixSeconds, string method, string path, byte[] body)
    {
        byte[] hash;
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            hash = sha.ComputeHash(body);
        }

        return unixSeconds + "." + method.ToUpperInvariant() + "." + path + "." + Hex.Lower(hash);
    }
}
