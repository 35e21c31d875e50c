/*
 * Chooses where a pairing code goes: a six-digit code goes to the override or EfakturaBaseUrl, and
 * any other code goes to erpBaseUrl, only trimmed.
 */
using System.Text.RegularExpressions;

namespace Alrefen.Bridge.Core.Pairing;

public static partial class PairingServer
{
    /// <summary>The company cabinet, where a six-digit connection code belongs.</summary>
    public const string EfakturaBaseUrl = "https://efaktura.example";

    [GeneratedRegex(@"^\d{3}[\s-]?\d{3}$")]
    private static partial Regex SixDigits();

    public static (string ServerBaseUrl, string InviteCode) For(string code, string erpBaseUrl, string? efakturaBaseUrl = null)
    {
        var trimmed = code.Trim();
        // Example: " 123-456 " is trimmed, matches, and becomes invite code 123456. A blank
        // override falls back to the constant.
        return SixDigits().IsMatch(trimmed)
            ? (string.IsNullOrWhiteSpace(efakturaBaseUrl) ? EfakturaBaseUrl : efakturaBaseUrl, new string(trimmed.Where(char.IsAsciiDigit).ToArray()))
            : (erpBaseUrl, trimmed);
    }
}
