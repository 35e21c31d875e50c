using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Signing.Tokens;

/// <summary>
/// A certificate found on a token, usable for signing. <see cref="KeyId"/> is the
/// PKCS#11 CKA_ID binding the public half to its private half.
/// </summary>
public sealed class TokenCertificate(
    TokenInfo token,
    X509Certificate2 certificate,
    byte[] ckaId,
    KeyProtection keyProtection)
{
    public TokenInfo Token { get; } = token;
    public X509Certificate2 Certificate { get; } = certificate;
    /// <summary>
    /// The array passed in is kept as is, not copied.
    /// </summary>
    public byte[] KeyId { get; } = ckaId;
    public KeyProtection KeyProtection { get; } = keyProtection;

    /// <summary>
    /// X509Certificate2.SerialNumber is uppercase hex, while Sha256Thumbprint below is lowercase,
    /// so compare the two forms with care.
    /// </summary>
    public string SerialHex => Certificate.SerialNumber;

    /// <summary>
    /// Hashes the whole DER encoding. This gives 64 lowercase hex characters, not the SHA-1
    /// Thumbprint that .NET exposes.
    /// </summary>
    public string Sha256Thumbprint =>
        Convert.ToHexStringLower(SHA256.HashData(Certificate.RawData));

    /// <summary>
    /// X509Certificate2 reports validity in local time. Converting to UTC gives zero-offset values,
    /// so comparisons do not depend on the machine's time zone.
    /// </summary>
    public DateTimeOffset NotBefore => new(Certificate.NotBefore.ToUniversalTime());
    public DateTimeOffset NotAfter => new(Certificate.NotAfter.ToUniversalTime());

    public bool IsSigningCapable => CertificateRules.IsSigningCapable(Certificate);
    public bool IsQualifiedSscd => CertificateRules.IsQualifiedSscd(Certificate);

    public bool IsQualified => CertificateRules.IsQualified(Certificate);

    /// <summary>
    /// True when the private key lives on a hardware token that is trusted:
    /// <list type="bullet">
    ///   <item><b>PKCS#11</b> — only when the loaded module is verified
    ///     (<see cref="TokenInfo.ModuleVerified"/> = true);</item>
    ///   <item><b>Windows Certificate Store</b> — always;</item>
    ///   <item>any other provider — never.</item>
    /// </list>
    /// </summary>
    public bool IsOnVerifiedHardware =>
        KeyProtection == KeyProtection.HardwareToken
        && Token.Kind switch
        {
            TokenProviderKind.Pkcs11 => Token.ModuleVerified,
            TokenProviderKind.WindowsCertificateStore => true,
            _ => false,
        };

    public ExpiryWarningLevel ExpiryWarning(DateTimeOffset now) => CertificateUtil.ExpiryWarning(NotAfter, now);
}
