/*
 * Converts between bytes and unpadded base64url text, and decodes only canonical text: input is
 * accepted only if re-encoding the decoded bytes gives exactly the same string, so each byte
 * sequence has one accepted spelling. TryDecodeCanonicalBase64 applies the same rule to padded
 * standard base64.
 */
namespace Alrefen.Signing;

public static class Base64UrlCodec
{
    public static string Encode(byte[] data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static string EncodeUtf8(string text)
    {
        return Encode(new System.Text.UTF8Encoding(false).GetBytes(text));
    }

    public static byte[] Decode(string segment)
    {
        if (!TryDecodeCanonical(segment, out byte[] bytes))
        {
            throw new FormatException("not canonical base64url");
        }

        return bytes;
    }

    public static bool TryDecodeCanonical(string segment, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // A length of 1 mod 4 cannot come from any byte count, and empty input is refused as well.
        if (string.IsNullOrEmpty(segment) || segment.Length % 4 == 1)
        {
            return false;
        }

        foreach (char c in segment)
        {
            if (!((c >= 'A' && c <= 'Z')
                || (c >= 'a' && c <= 'z')
                || (c >= '0' && c <= '9')
                || c == '-' || c == '_'))
            {
                return false;
            }
        }

        string standard = segment.Replace('-', '+').Replace('_', '/');
        // Pads back to a multiple of 4 for Convert: length 6 gets (4 - 2) % 4 = 2 pad signs,
        // length 8 gets none.
        standard = standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '=');

        try
        {
            bytes = Convert.FromBase64String(standard);
        }
        catch (FormatException)
        {
            return false;
        }

        // The round trip refuses nonzero spare bits: "AB" decodes to one zero byte, which encodes
        // as "AA", so it fails.
        return string.Equals(Encode(bytes), segment, StringComparison.Ordinal);
    }

    // Strict standard-alphabet decoding: only the canonical padded form of a
    // nonempty byte sequence is accepted.
    public static bool TryDecodeCanonicalBase64(string text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrEmpty(text) || text.Length % 4 != 0)
        {
            return false;
        }

        foreach (char c in text)
        {
            if (!((c >= 'A' && c <= 'Z')
                || (c >= 'a' && c <= 'z')
                || (c >= '0' && c <= '9')
                || c == '+' || c == '/' || c == '='))
            {
                return false;
            }
        }

        try
        {
            bytes = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return false;
        }

        // The re-encode comparison refuses any spelling other than the one Convert itself
        // produces.
        return bytes.Length > 0 && string.Equals(Convert.ToBase64String(bytes), text, StringComparison.Ordinal);
    }
}
