/*
 * Exposes the current user's personal certificate store as one fixed token and signs with RS256,
 * which is SHA-256 with PKCS#1 v1.5 padding. The token lists only RSA certificates that have a
 * private key. List always yields that one token, and ListCertificates and Login both reject any
 * other token id. Login needs no PIN and returns a session that opens each certificate's RSA key
 * on first use, caches it by SHA-256 thumbprint, and disposes the cache when the session is
 * disposed. Classify and CngProviderNames turn the key's provider into a hardware, TPM or software
 * hint.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alrefen.Bridge.Core.Signing.Tokens;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Signing.Cng;

[SupportedOSPlatform("windows")]
public sealed class WindowsCertStoreTokenProvider : ITokenProvider
{
    /// <summary>
    /// This is the token identity that ListCertificates and Login check; a TokenInfo with any other
    /// Id is refused there.
    /// </summary>
    public const string TokenId = "cng|CurrentUser\\My";

    private static readonly TokenInfo StoreToken = new()
    {
        Id = TokenId,
        Kind = TokenProviderKind.WindowsCertificateStore,
        Label = "Windows certificate store (CurrentUser\\My)",
        RequiresPin = false,
        KeyProtection = KeyProtection.Unknown,
    };

    public TokenProviderKind Kind => TokenProviderKind.WindowsCertificateStore;

    public IEnumerable<TokenInfo> List()
    {
        yield return StoreToken;
    }

    public IReadOnlyList<TokenCertificate> ListCertificates(TokenInfo token)
    {
        if (token.Id != TokenId)
        {
            throw new TokenException(TokenErrorKind.TokenMissing, "not a Windows certificate-store token");
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        try
        {
            // OpenExistingOnly keeps a missing store from being created, and the resulting
            // CryptographicException is reported as a device error.
            store.Open(OpenFlags.OpenExistingOnly);
        }
        catch (CryptographicException exception)
        {
            throw new TokenException(TokenErrorKind.DeviceError, "cannot open the CurrentUser\\My certificate store", exception);
        }

        var result = new List<TokenCertificate>();
        // Certificates skipped here are disposed at once. The ones kept are handed to
        // TokenCertificate, and this method does not dispose them.
        foreach (var certificate in store.Certificates)
        {
            if (!certificate.HasPrivateKey || !CertificateRules.IsRsa(certificate))
            {
                certificate.Dispose();
                continue;
            }

            // Key protection is worked out per certificate during listing, by opening its private
            // key through Classify.
            result.Add(new TokenCertificate(StoreToken, certificate, Array.Empty<byte>(), Classify(certificate)));
        }

        return result;
    }

    public ITokenSession Login(TokenInfo token, SecureString pin)
    {
        if (token.Id != TokenId)
        {
            throw new TokenException(TokenErrorKind.TokenMissing, "not a Windows certificate-store token");
        }

        // The pin argument is ignored, since the session opens keys without it.
        return new Session(token);
    }

    /// <summary>
    /// Hardware vs software hint from the certificate's key CSP/KSP. Best effort only.
    /// </summary>
    public static KeyProtection Classify(X509Certificate2 certificate)
    {
        try
        {
            // Disposing the key after reading its provider keeps Classify from holding a key
            // handle; signing opens its own key inside Session.
            using var rsa = certificate.GetRSAPrivateKey();
            if (rsa is RSACng cng)
            {
                return CngProviderNames.Classify(cng.Key.Provider?.Provider);
            }

            if (rsa is RSACryptoServiceProvider csp)
            {
                // For legacy CSP keys the hardware flag takes precedence over the provider name. A
                // hardware CSP missing from CngProviderNames is therefore still reported as a
                // hardware token.
                if (csp.CspKeyContainerInfo.HardwareDevice)
                {
                    return KeyProtection.HardwareToken;
                }

                return CngProviderNames.Classify(csp.CspKeyContainerInfo.ProviderName);
            }
        }
        catch (CryptographicException)
        {
            return KeyProtection.Unknown;
        }

        // This return is also reached when GetRSAPrivateKey returns null or an RSA type other than
        // the two checked above.
        return KeyProtection.Unknown;
    }

    private sealed class Session : ITokenSession
    {
        /// <summary>
        /// Caches opened private keys by the certificate's SHA-256 thumbprint, so repeated
        /// signatures with one certificate reuse one key handle until the session is disposed.
        /// </summary>
        private readonly Dictionary<string, RSA> _keys = new(StringComparer.Ordinal);
        private bool _disposed;

        public Session(TokenInfo token)
        {
            Token = token;
        }

        public TokenInfo Token { get; }

        public bool RequiresPinPerSignature(TokenCertificate certificate) => false;

        public byte[] SignRs256(TokenCertificate certificate, byte[] data, SecureString? contextSpecificPin)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                if (!_keys.TryGetValue(certificate.Sha256Thumbprint, out var rsa))
                {
                    rsa = certificate.Certificate.GetRSAPrivateKey()
                          ?? throw new TokenException(TokenErrorKind.KeyNotFound, "certificate has no RSA private key");
                    _keys[certificate.Sha256Thumbprint] = rsa;
                }

                // SignData hashes the data with SHA-256 itself, so callers pass the raw bytes. The
                // contextSpecificPin argument plays no part in signing.
                return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException exception)
            {
                // Only a CryptographicException is mapped here; the TokenException for a missing
                // key passes through unchanged.
                throw CngErrorMap.ToTokenException(exception);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before the keys are disposed, so a repeat Dispose returns early and
            // any later SignRs256 call throws ObjectDisposedException.
            _disposed = true;
            foreach (var key in _keys.Values)
            {
                key.Dispose();
            }

            _keys.Clear();
        }
    }
}

public static class CngProviderNames
{
    /// <summary>
    /// Provider names are matched exactly and case-sensitively; a null or unlisted name gives
    /// Unknown.
    /// </summary>
    public static KeyProtection Classify(string? providerName) => providerName switch
    {
        "Microsoft Smart Card Key Storage Provider" => KeyProtection.HardwareToken,
        "Microsoft Base Smart Card Crypto Provider" => KeyProtection.HardwareToken,
        "Microsoft Platform Crypto Provider" => KeyProtection.PlatformTpm,
        "Microsoft Software Key Storage Provider" => KeyProtection.Software,
        "Microsoft Strong Cryptographic Provider" => KeyProtection.Software,
        "Microsoft Enhanced RSA and AES Cryptographic Provider" => KeyProtection.Software,
        "Microsoft Enhanced Cryptographic Provider v1.0" => KeyProtection.Software,
        "Microsoft Base Cryptographic Provider v1.0" => KeyProtection.Software,
        "Microsoft RSA SChannel Cryptographic Provider" => KeyProtection.Software,
        _ => KeyProtection.Unknown,
    };
}
