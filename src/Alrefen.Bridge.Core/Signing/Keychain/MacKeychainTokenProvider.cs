using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Alrefen.Bridge.Core.Signing.Tokens;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Signing.Keychain;

/// <summary>
/// The user's keychain certificates with private keys, through .NET's <see cref="X509Store"/>
/// (which reads the keychain on macOS). The keychain asks for its own consent, so no PIN here.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacKeychainTokenProvider : ITokenProvider
{
    /// <summary>
    /// The keychain is exposed as one fixed token. Every method rejects any other id with
    /// TokenMissing.
    /// </summary>
    public const string TokenId = "keychain|CurrentUser\\My";

    /// <summary>
    /// RequiresPin is false because the keychain shows its own consent prompt.
    /// </summary>
    private static readonly TokenInfo KeychainToken = new()
    {
        Id = TokenId,
        Kind = TokenProviderKind.MacKeychain,
        Label = "macOS keychain",
        RequiresPin = false,
        KeyProtection = KeyProtection.Unknown,
    };

    public TokenProviderKind Kind => TokenProviderKind.MacKeychain;

    public IEnumerable<TokenInfo> List()
    {
        yield return KeychainToken;
    }

    public IReadOnlyList<TokenCertificate> ListCertificates(TokenInfo token)
    {
        if (token.Id != TokenId)
        {
            throw new TokenException(TokenErrorKind.TokenMissing, "not the keychain token");
        }

        // The store is disposed when the method ends. Certificates placed in the result outlive it
        // and pass to the caller.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        try
        {
            store.Open(OpenFlags.ReadOnly);
        }
        catch (CryptographicException exception)
        {
            throw KeychainErrorMap.ToTokenException(exception);
        }

        var result = new List<TokenCertificate>();
        foreach (var certificate in store.Certificates)
        {
            if (certificate.HasPrivateKey && CertificateRules.IsRsa(certificate))
            {
                // The key id is empty because the key is reached through the certificate itself,
                // not by id.
                result.Add(new TokenCertificate(KeychainToken, certificate, [], KeyProtection.Unknown));
            }
            else
            {
                // Certificates that are not returned are disposed here, since nothing else holds
                // them.
                certificate.Dispose();
            }
        }

        return result;
    }

    /// <summary>
    /// The pin is ignored; any token id other than the keychain's is refused.
    /// </summary>
    public ITokenSession Login(TokenInfo token, SecureString? pin) =>
        token.Id == TokenId ? new Session(token) : throw new TokenException(TokenErrorKind.TokenMissing, "not the keychain token");

    private sealed class Session(TokenInfo token) : ITokenSession
    {
        public TokenInfo Token { get; } = token;

        public bool RequiresPinPerSignature(TokenCertificate certificate) => false;

        public byte[] SignRs256(TokenCertificate certificate, byte[] data, SecureString? pin)
        {
            try
            {
                // The RSA key is disposed after the one signature. A KeyNotFound TokenException
                // passes through, because only CryptographicException is mapped.
                using var rsa = certificate.Certificate.GetRSAPrivateKey()
                    ?? throw new TokenException(TokenErrorKind.KeyNotFound, "certificate has no RSA private key");
                return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException exception)
            {
                throw KeychainErrorMap.ToTokenException(exception);
            }
        }

        public void Dispose()
        {
        }
    }
}
