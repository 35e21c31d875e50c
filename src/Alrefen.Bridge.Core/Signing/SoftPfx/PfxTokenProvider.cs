using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alrefen.Bridge.Core.Signing.Tokens;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Signing.SoftPfx;

/// <summary>
/// <see cref="ITokenProvider"/> over a user-picked .pfx/.p12 file.
/// The PKCS#12 is loaded from its bytes, once, and the file is never written to.
/// </summary>
public sealed class PfxTokenProvider : ITokenProvider
{
    private readonly TokenInfo _token;
    private readonly List<TokenCertificate> _certificates;

    private PfxTokenProvider(TokenInfo token, List<TokenCertificate> certificates)
    {
        _token = token;
        _certificates = certificates;
    }

    public TokenProviderKind Kind => TokenProviderKind.SoftPfx;

    /// <summary>
    /// Load every RSA certificate-with-private-key pair from a PKCS#12 blob via
    /// <c>X509CertificateLoader</c>; the password is visible only inside the load call.
    /// </summary>
    public static PfxTokenProvider Load(byte[] pkcs12, SecureString password, string label)
    {
        // Ephemeral key set off macOS, where it is not supported.
        var flags = OperatingSystem.IsMacOS() ? X509KeyStorageFlags.DefaultKeySet : X509KeyStorageFlags.EphemeralKeySet;

        X509Certificate2Collection collection;
        try
        {
            // The password chars exist only inside this call.
            collection = SecurePin.UseChars(password, chars =>
                X509CertificateLoader.LoadPkcs12Collection(pkcs12, chars, flags));
        }
        catch (CryptographicException caught)
        {
            // Any load failure reports PinIncorrect, and the message also covers a corrupt file.
            throw new TokenException(
                TokenErrorKind.PinIncorrect,
                "cannot open the PKCS#12 (wrong password or corrupt file)", caught);
        }

        var token = new TokenInfo
        {
            Id = $"pfx|{label}",
            Kind = TokenProviderKind.SoftPfx,
            Label = label,
            RequiresPin = false,
            KeyProtection = KeyProtection.Software,
        };

        var certs = new List<TokenCertificate>();
        foreach (var x in collection)
        {
            // Keyless or non-RSA entries are disposed at once. The kept certificates belong to the
            // provider until Dispose.
            if (x.HasPrivateKey && CertificateRules.IsRsa(x))
                certs.Add(new TokenCertificate(
                    token,
                    x,
                    Array.Empty<byte>(),
                    KeyProtection.Software));
            else
                x.Dispose();
        }

        return new PfxTokenProvider(token, certs);
    }

    public IEnumerable<TokenInfo> List()
    {
        yield return _token;
    }

    public IReadOnlyList<TokenCertificate> ListCertificates(TokenInfo token)
    {
        if (token.Id != _token.Id)
            throw new TokenException(TokenErrorKind.TokenMissing, "not this PFX token");
        // Returns the provider's own list, so callers must not dispose its entries. After Dispose
        // it is empty.
        return _certificates;
    }

    public ITokenSession Login(TokenInfo token, SecureString pin)
    {
        if (token.Id != _token.Id)
            throw new TokenException(TokenErrorKind.TokenMissing, "not this PFX token");
        return new Session(token);
    }

    /// <summary>
    /// Disposes the certificates and empties the list, so a later ListCertificates returns nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var c in _certificates)
            c.Certificate.Dispose();
        _certificates.Clear();
    }

    private sealed class Session : ITokenSession
    {
        public Session(TokenInfo token)
        {
            Token = token;
        }

        public TokenInfo Token { get; }

        // The PFX flow unlocks the key once at import time.
        public bool RequiresPinPerSignature(TokenCertificate certificate) => false;

        /// <summary>
        /// contextSpecificPin is unused because the key is usable once loaded. A
        /// CryptographicException here propagates unmapped.
        /// </summary>
        public byte[] SignRs256(TokenCertificate certificate, byte[] data, SecureString contextSpecificPin)
        {
            // Only the RSA handle is disposed; the certificate stays usable for later signatures.
            using var rsa = certificate.Certificate.GetRSAPrivateKey()
                ?? throw new TokenException(TokenErrorKind.KeyNotFound, "certificate has no RSA private key");
            return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>The PKCS#12 import already loaded the key — nothing to close here.</summary>
        public void Dispose()
        {
            // Do not dispose provider-owned certificates from a session. The
            // provider owns certificate lifetime; Login may be called again.
        }
    }
}
