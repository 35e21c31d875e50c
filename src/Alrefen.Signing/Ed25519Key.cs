/*
 * Wraps an Ed25519 key pair held as a 32-byte seed plus its encoded public key, using BouncyCastle
 * for key derivation, signing and verification. The seed stays private and PrivateKeySeed hands
 * out a copy.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Alrefen.Signing;

public sealed class Ed25519Key
{
    public const int SeedLength = 32;

    private readonly byte[] _seed;

    private Ed25519Key(byte[] seed, byte[] publicKey)
    {
        _seed = seed;
        PublicKey = publicKey;
    }

    public byte[] PublicKey { get; }

    public byte[] PrivateKeySeed => (byte[])_seed.Clone();

    public static Ed25519Key Generate()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        return new Ed25519Key(key.GetEncoded(), key.GeneratePublicKey().GetEncoded());
    }

    public static Ed25519Key FromSeed(byte[] seed)
    {
        if (seed == null || seed.Length != SeedLength)
        {
            throw new ArgumentException("Ed25519 seed must be " + SeedLength + " bytes", nameof(seed));
        }

        var key = new Ed25519PrivateKeyParameters(seed, 0);
        // The seed is copied, so later changes to the caller's array do not alter this key.
        return new Ed25519Key((byte[])seed.Clone(), key.GeneratePublicKey().GetEncoded());
    }

    public byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        // A new signer is built per call, so no signer state is shared between calls.
        signer.Init(true, new Ed25519PrivateKeyParameters(_seed, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Length checks come first; a wrong-sized key or signature, or any exception from
        // BouncyCastle, gives false rather than throwing.
        if (publicKey.Length != SeedLength || signature.Length != Ed25519PrivateKeyParameters.SignatureSize)
        {
            return false;
        }

        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The public key as unpadded base64url, the form used for a JWK x member.
    /// </summary>
    public string PublicKeyJwkX => Base64UrlCodec.Encode(PublicKey);
}
