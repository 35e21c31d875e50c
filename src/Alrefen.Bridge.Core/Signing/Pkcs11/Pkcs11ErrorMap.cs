/*
 * Turns PKCS#11 return codes into the signer's platform-neutral token error kinds and wraps
 * Pkcs11Interop exceptions as TokenException. ToTokenException relies on Map for the kind and
 * keeps the original exception as the inner cause.
 */
using Alrefen.Bridge.Core.Signing.Tokens;
using Net.Pkcs11Interop.Common;

namespace Alrefen.Bridge.Core.Signing.Pkcs11;

/// <summary>
/// PKCS#11 <see cref="CKR"/> values to the signer's platform-neutral token errors.
/// </summary>
public static class Pkcs11ErrorMap
{
    /// <summary>
    /// Any code not listed falls through to DeviceError. Closed sessions and a logged-out user
    /// count as TokenMissing, and an expired PIN is PinUnusable rather than PinIncorrect.
    /// </summary>
    public static TokenErrorKind Map(CKR rv) => rv switch
    {
        CKR.CKR_PIN_LOCKED => TokenErrorKind.PinLocked,
        CKR.CKR_PIN_INCORRECT => TokenErrorKind.PinIncorrect,
        CKR.CKR_PIN_INVALID or CKR.CKR_PIN_LEN_RANGE or CKR.CKR_PIN_EXPIRED
            => TokenErrorKind.PinUnusable,
        CKR.CKR_FUNCTION_CANCELED => TokenErrorKind.UserCancelled,
        CKR.CKR_TOKEN_NOT_PRESENT or CKR.CKR_DEVICE_REMOVED or CKR.CKR_TOKEN_NOT_RECOGNIZED
            or CKR.CKR_SLOT_ID_INVALID or CKR.CKR_SESSION_CLOSED or CKR.CKR_SESSION_HANDLE_INVALID
            or CKR.CKR_USER_NOT_LOGGED_IN => TokenErrorKind.TokenMissing,
        CKR.CKR_KEY_HANDLE_INVALID or CKR.CKR_KEY_TYPE_INCONSISTENT or CKR.CKR_KEY_FUNCTION_NOT_PERMITTED or CKR.CKR_OBJECT_HANDLE_INVALID
            => TokenErrorKind.KeyNotFound,
        CKR.CKR_MECHANISM_INVALID or CKR.CKR_MECHANISM_PARAM_INVALID
            => TokenErrorKind.MechanismUnsupported,
        _ => TokenErrorKind.DeviceError,
    };

    /// <summary>
    /// For example, operation "login" with CKR_PIN_LOCKED gives kind PinLocked and the message
    /// "PKCS#11 login failed: CKR_PIN_LOCKED".
    /// </summary>
    public static TokenException ToTokenException(Pkcs11Exception e, string operation)
        => new(Map(e.RV), $"PKCS#11 {operation} failed: {e.RV}", e);
}
