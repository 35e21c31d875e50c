using System.Security.Cryptography;
using Alrefen.Bridge.Core.Signing.Tokens;

namespace Alrefen.Bridge.Core.Signing.Keychain;

/// <summary>
/// Pure, cross-platform mapping from macOS <c>SecKeyCreateSignature</c> / Security-framework
/// <c>OSStatus</c> values to <see cref="TokenErrorKind"/>, kept free of platform calls so the
/// mapping logic is unit-testable on any OS.
/// </summary>
/// <remarks>
/// <c>OSStatus</c> refs: <c>errSecItemNotFound</c> = -25300, <c>errSecInteractionNotAllowed</c>
/// = -25308, <c>errSecAuthFailed</c> = -25293 (wrong keychain-item password);
/// <c>errSecUserCanceled</c> = -128 (canceled prompt).
/// </remarks>
public static class KeychainErrorMap
{
    /// <summary>
    /// These must equal the Security framework's OSStatus values exactly, because Map compares raw
    /// status codes against them.
    /// </summary>
    public const int ErrSecItemNotFound = -25300;
    public const int ErrSecInteractionNotAllowed = -25308;
    public const int ErrSecAuthFailed = -25293;
    public const int ErrSecUserCanceled = -128;

    /// <summary>
    /// Any status not listed, including zero or an unfamiliar code, falls through to DeviceError,
    /// so unknown failures never read as a wrong PIN or a cancel.
    /// </summary>
    public static TokenErrorKind Map(int status) => status switch
    {
        ErrSecItemNotFound => TokenErrorKind.KeyNotFound,
        ErrSecInteractionNotAllowed => TokenErrorKind.PinUnusable,
        ErrSecAuthFailed => TokenErrorKind.PinIncorrect,
        ErrSecUserCanceled => TokenErrorKind.UserCancelled,
        _ => TokenErrorKind.DeviceError,
    };

    /// <summary>
    /// Wraps a <see cref="CryptographicException"/> in a <see cref="TokenException"/> whose kind is
    /// mapped from the exception's <c>HResult</c>.
    /// </summary>
    public static TokenException ToTokenException(CryptographicException e)
        => new(Map(e.HResult), $"Keychain signing failed: {e.HResult} {e.Message}", e);
}
