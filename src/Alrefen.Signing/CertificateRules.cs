/*
 * Gathers certificate checks and SHA-256 helpers for RS256 signing: serial-number comparison,
 * key-usage tests, parsing of the QC statements extension into a set of statement OIDs, RSA
 * signature verification and building a SHA-256 DigestInfo. IsQualified and IsQualifiedSscd both
 * rest on QcStatementIds and treat a missing, repeated or malformed extension as not qualified.
 * Hex.Lower supplies the lowercase hex used for thumbprints here and for body hashes in agent
 * request signatures.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Alrefen.Signing;

public static class CertificateRules
{
    public const string QcStatementsOid = "1.3.6.1.5.5.7.1.3";
    public const string QcComplianceOid = "0.4.0.1862.1.1";
    public const string QcSscdOid = "0.4.0.1862.1.4";

    public static bool SerialsEqual(string a, string b)
    {
        return string.Equals(NormalizeSerialHex(a), NormalizeSerialHex(b), StringComparison.Ordinal);
    }

    /// <summary>
    /// Trims, uppercases and drops leading zeros, so " 00ab " and "AB" both become "AB"; an
    /// all-zero serial becomes "0" rather than empty.
    /// </summary>
    public static string NormalizeSerialHex(string hex)
    {
        string normalized = hex.Trim().ToUpperInvariant().TrimStart('0');
        return normalized.Length == 0 ? "0" : normalized;
    }

    public static string ServerSerial(X509Certificate2 certificate)
    {
        return NormalizeSerialHex(certificate.SerialNumber);
    }

    public static bool IsSigningCapable(X509Certificate2 certificate)
    {
        X509KeyUsageExtension? usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        if (usage == null)
        {
            // Without a KeyUsage extension the key counts as unrestricted and passes;
            // HasNonRepudiation treats the same case as false.
            return true;
        }

        return (usage.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;
    }

    public static bool HasNonRepudiation(X509Certificate2 certificate)
    {
        X509KeyUsageExtension? usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        return usage != null && (usage.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0;
    }

    public static bool IsQualifiedSscd(X509Certificate2 certificate)
    {
        ISet<string>? statements = QcStatementIds(certificate);
        return statements != null
            && statements.Contains(QcComplianceOid)
            && statements.Contains(QcSscdOid);
    }

    public static bool IsQualified(X509Certificate2 certificate)
    {
        ISet<string>? statements = QcStatementIds(certificate);
        return statements != null && statements.Contains(QcComplianceOid);
    }

    public static ISet<string>? QcStatementIds(X509Certificate2 certificate)
    {
        X509Extension? extension = null;
        foreach (X509Extension candidate in certificate.Extensions)
        {
            if (candidate.Oid?.Value != QcStatementsOid)
            {
                continue;
            }

            // A second copy of the extension makes the result null instead of picking one.
            if (extension != null)
            {
                return null;
            }

            extension = candidate;
        }

        if (extension == null)
        {
            return null;
        }

        try
        {
            // Expects a DER SEQUENCE of statements, each a SEQUENCE of an OID and at most one
            // further value; trailing data at either level throws AsnContentException and yields
            // null. An empty outer sequence gives an empty set, not null.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
            AsnReader sequence = reader.ReadSequence();
            reader.ThrowIfNotEmpty();
            while (sequence.HasData)
            {
                AsnReader statement = sequence.ReadSequence();
                ids.Add(statement.ReadObjectIdentifier());
                if (statement.HasData)
                {
                    statement.ReadEncodedValue();
                }

                statement.ThrowIfNotEmpty();
            }

            return ids;
        }
        catch (AsnContentException)
        {
            return null;
        }
    }

    public static bool IsRsa(X509Certificate2 certificate)
    {
        using RSA? rsa = certificate.GetRSAPublicKey();
        // The using disposes the key object; only its presence matters here.
        return rsa != null;
    }

    public static bool VerifyRs256(X509Certificate2 certificate, byte[] data, byte[] signature)
    {
        using RSA? rsa = certificate.GetRSAPublicKey();
        if (rsa == null)
        {
            return false;
        }

        try
        {
            // PKCS#1 v1.5 padding with SHA-256; a malformed signature gives false instead of an
            // exception.
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static byte[] Sha256DigestInfoPrefix()
    {
        // A new array on each call, so callers may change it without affecting later calls.
        return new byte[]
        {
            0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65,
            0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20,
        };
    }

    public static byte[] Sha256DigestInfo(byte[] data)
    {
        byte[] prefix = Sha256DigestInfoPrefix();
        byte[] digest;
        using (SHA256 sha = SHA256.Create())
        {
            digest = sha.ComputeHash(data);
        }

        // The result is the prefix followed directly by the 32-byte digest.
        var output = new byte[prefix.Length + digest.Length];
        Buffer.BlockCopy(prefix, 0, output, 0, prefix.Length);
        Buffer.BlockCopy(digest, 0, output, prefix.Length, digest.Length);
        return output;
    }

    public static string Sha256ThumbprintHex(byte[] der)
    {
        using SHA256 sha = SHA256.Create();
        return Hex.Lower(sha.ComputeHash(der));
    }
}

public static class Hex
{
    public static string Lower(byte[] bytes)
    {
        // Two characters per byte, high nibble first: 0xAB becomes "ab".
        char[] chars = new char[bytes.Length * 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            chars[2 * i] = Digit(bytes[i] >> 4);
            chars[2 * i + 1] = Digit(bytes[i] & 0x0F);
        }

        return new string(chars);
    }

    private static char Digit(int v)
    {
        // For v = 11 this gives 'a' + 1 = 'b'.
        return (char)(v < 10 ? '0' + v : 'a' + (v - 10));
    }
}
