using System.Runtime.InteropServices;
using System.Security;

namespace Alrefen.Bridge.Core.Signing.Tokens;

/// <summary>Where signing certificates come from: a PKCS#11 module, a platform store, a PFX file.</summary>
public interface ITokenProvider
{
    TokenProviderKind Kind { get; }

    /// <summary>The tokens present now.</summary>
    IEnumerable<TokenInfo> List();

    IReadOnlyList<TokenCertificate> ListCertificates(TokenInfo token);

    /// <summary>Opens a session on the token; <paramref name="pin"/> is null where the token asks for none.</summary>
    ITokenSession Login(TokenInfo token, SecureString? pin);
}

/// <summary>An open, logged-in session on one token.</summary>
public interface ITokenSession : IDisposable
{
    TokenInfo Token { get; }

    /// <summary>Whether the key asks for the PIN again on every signature.</summary>
    bool RequiresPinPerSignature(TokenCertificate certificate);

    /// <summary>RSASSA-PKCS1-v1_5 over SHA-256 of <paramref name="data"/>.</summary>
    byte[] SignRs256(TokenCertificate certificate, byte[] data, SecureString? pin);
}

public enum TokenProviderKind { Pkcs11, WindowsCertificateStore, SoftPfx, MacKeychain }

public enum KeyProtection { Unknown, Software, HardwareToken, PlatformTpm }

public enum TokenErrorKind
{
    TokenMissing,
    PinIncorrect,
    PinLocked,
    PinUnusable,
    UserCancelled,
    KeyNotFound,
    MechanismUnsupported,
    DeviceError,
    SessionExpired,
    LoginRequired,
}

public sealed class TokenException(TokenErrorKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public TokenErrorKind Kind { get; } = kind;
}

public enum ExpiryWarningLevel { None, ExpiresSoon, Expired }

public static class CertificateUtil
{
    /// <summary>How many days before the end of validity a certificate counts as expiring soon.</summary>
    public static readonly TimeSpan ExpiresSoonWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// Now equal to notAfter already counts as Expired. Exactly 30 days left gives ExpiresSoon; 30
    /// days and one second left gives None.
    /// </summary>
    public static ExpiryWarningLevel ExpiryWarning(DateTimeOffset notAfter, DateTimeOffset now) =>
        now >= notAfter ? ExpiryWarningLevel.Expired
        : notAfter - now <= ExpiresSoonWindow ? ExpiryWarningLevel.ExpiresSoon
        : ExpiryWarningLevel.None;
}

public static class SecurePin
{
    /// <summary>Hands the secret's characters to <paramref name="use"/>, then wipes every copy.</summary>
    public static T UseChars<T>(SecureString secret, Func<char[], T> use)
    {
        // Sized from the SecureString's character count. The unmanaged copy also holds a
        // terminator, which is not copied here.
        var chars = new char[secret.Length];
        var unmanaged = Marshal.SecureStringToGlobalAllocUnicode(secret);
        try
        {
            Marshal.Copy(unmanaged, chars, 0, chars.Length);
            // The array is zeroed as soon as use returns. Use must not keep it or return it, or a
            // view of it.
            return use(chars);
        }
        finally
        {
            Array.Clear(chars);
            // Zeroes the unmanaged buffer before freeing it, so no copy of the PIN outlives this
            // call.
            Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
        }
    }
}
