using System.Security.Cryptography;
using Alrefen.Bridge.Core.Signing.Tokens;

namespace Alrefen.Bridge.Core.Signing.Cng;

/// <summary>
/// Mapping of Windows CNG / PC/SC errors onto <see cref="TokenErrorKind"/>.
/// Card-minidriver operations — certificate read and signing — surface PIN/card errors through the CNG
/// provider as PC/SC <c>SCARD_E_* / SCARD_W_*</c> HRESULTs; NTE codes cover generic CryptoAPI/CNG failures.
/// Anything unrecognized is a device-level error, never guessed onto an identical-looking kind.
/// </summary>
public static class CngErrorMap
{
    // --- PC/SC (card minidriver) HRESULTs ---
    public const int ScardWCancelledByUser = unchecked((int)0x8010006E); // PIN pad / minidriver cancel
    /// <summary>
    /// All three cancel codes map to UserCancelled; a declined prompt must not count as a wrong or
    /// locked PIN.
    /// </summary>
    public const int ScardECancelled = unchecked((int)0x80100002);
    public const int HresultErrorCancelled = unchecked((int)0x800704C7); // ERROR_CANCELLED

    public const int ScardWWrongChv = unchecked((int)0x8010006B);
    public const int ScardWChvBlocked = unchecked((int)0x8010006C);
    public const int ScardWCardNotAuthenticated = unchecked((int)0x8010006F);

    public const int ScardENoSmartcard = unchecked((int)0x8010000C);
    public const int ScardWRemovedCard = unchecked((int)0x80100069);
    public const int ScardENoReadersAvailable = unchecked((int)0x8010002E);
    public const int ScardEReaderUnavailable = unchecked((int)0x80100017);
    public const int ScardWResetCard = unchecked((int)0x80100068);

    // --- NTE (generic CryptoAPI/CNG) HRESULTs ---
    public const int NteBadKeyset = unchecked((int)0x80090016);
    public const int NteNoKey = unchecked((int)0x8009000D);
    public const int NteSilentContext = unchecked((int)0x80090022);

    /// <summary>Maps a CNG/PC-SC HRESULT to its normative token error kind.</summary>
    public static TokenErrorKind Map(int hresult)
    {
        // Case labels are distinct, so each HRESULT maps to exactly one kind and group order does
        // not matter.
        switch (hresult)
        {
            // The user declined a PIN/consent prompt — PIN entry is cancel-able, not locked.
            case ScardWCancelledByUser:
            case ScardECancelled:
            case HresultErrorCancelled:
                return TokenErrorKind.UserCancelled;

            case ScardWWrongChv:
                return TokenErrorKind.PinIncorrect;
            case ScardWChvBlocked:
                return TokenErrorKind.PinLocked;
            case ScardWCardNotAuthenticated:
            // A silent context means the provider needed to prompt but could not, so the PIN is
            // unusable here rather than wrong.
            case NteSilentContext:
                return TokenErrorKind.PinUnusable;

            case ScardENoSmartcard:
            case ScardWRemovedCard:
            // A reset or removed card is reported the same way as an absent one.
            case ScardWResetCard:
            case ScardENoReadersAvailable:
            case ScardEReaderUnavailable:
                return TokenErrorKind.TokenMissing;

            case NteNoKey:
            case NteBadKeyset:
                return TokenErrorKind.KeyNotFound;

            default:
                return TokenErrorKind.DeviceError;
        }
    }

    /// <summary>
    /// The message keeps the raw HRESULT as eight hex digits, such as 0x8010006B, so unmapped
    /// DeviceError cases stay distinguishable; the CryptographicException is kept as the inner
    /// exception.
    /// </summary>
    public static TokenException ToTokenException(CryptographicException e) =>
        new(Map(e.HResult), $"CNG signing failed: 0x{e.HResult:X8}", e);
}
