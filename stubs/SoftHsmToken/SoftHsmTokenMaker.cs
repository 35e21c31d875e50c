// Stand-in for the operator's USB signing token: a SoftHSM2 token (Debian's softhsm2) holding an
// RSA key with its X.509 certificate, and a second key whose certificate carries the qualified
// statements (QcCompliance, QcSSCD), each pair under one CKA_ID. The private keys are private objects
// (CKA_PRIVATE true), as vendor token software and `softhsm2-util --import` make them: they stay hidden
// until the PIN is given, while the certificates list before it.
using System.Diagnostics;
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Alrefen.Stubs.SoftHsm;

/// <summary>
/// Builds a SoftHSM2 token from a config file that SOFTHSM2_CONF points to, then logs in once and
/// writes two RSA key and certificate pairs into it, so the program can find a signer through
/// PKCS#11 as it would on the USB token.
/// </summary>
public static class SoftHsmTokenMaker
{
    public const string ModulePath = "/usr/lib/softhsm/libsofthsm2.so";
    public const string TokenLabel = "Alrefen Test Token";

    /// <summary>Makes the token under <paramref name="directory"/> and points SOFTHSM2_CONF at it.</summary>
    /// <returns>The certificates written: [0] plain, [1] qualified.</returns>
    public static IReadOnlyList<X509Certificate2> Create(string directory, string pin, string soPin = "12345678")
    {
        Directory.CreateDirectory(Path.Combine(directory, "tokens"));
        var conf = Path.Combine(directory, "softhsm2.conf");
        File.WriteAllText(conf, $"directories.tokendir = {Path.Combine(directory, "tokens")}\nobjectstore.backend = file\n");
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
        setenv("SOFTHSM2_CONF", conf, 1); // SoftHSM reads the native environment when it is loaded
        Run("softhsm2-util", "--init-token", "--free", "--label", TokenLabel, "--pin", pin, "--so-pin", soPin);

        try
        {
            // Pkcs11Interop imports dlopen from "libdl"; glibc 2.34 and later ship it as libdl.so.2.
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, _, _) =>
                name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
        }
        catch (InvalidOperationException)
        {
        }

        var factories = new Pkcs11InteropFactories();
        using var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, ModulePath, AppType.SingleThreaded);
        var slot = library.GetSlotList(SlotsType.WithTokenPresent).First(s => s.GetTokenInfo().Label.Trim() == TokenLabel);
        using var session = slot.OpenSession(SessionType.ReadWrite);
        session.Login(CKU.CKU_USER, pin);
        var certificates = new[]
        {
            Write(session, factories, [1], "Alrefen Test Signer", qualified: false),
            Write(session, factories, [2], "Alrefen Qualified Signer", qualified: true),
        };
        session.Logout();
        return certificates;
    }

    private static X509Certificate2 Write(ISession session, Pkcs11InteropFactories factories, byte[] id, string name, bool qualified)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}, O=Alrefen Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, critical: true));
        if (qualified)
        {
            request.CertificateExtensions.Add(new X509Extension("1.3.6.1.5.5.7.1.3", QcStatements(), critical: false));
        }

        var now = DateTimeOffset.UtcNow;
        // Each certificate is self-signed, with its issuer being its own subject, whereas the
        // certificate on a real signing token is issued by a certificate authority; the qualified
        // one carries the statements without any issuer to vouch for them.
        var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(2));
        var p = rsa.ExportParameters(includePrivateParameters: true);
        IObjectAttribute A(CKA type, object value) => value switch
        {
            CKO o => factories.ObjectAttributeFactory.Create(type, o),
            CKK k => factories.ObjectAttributeFactory.Create(type, k),
            CKC c => factories.ObjectAttributeFactory.Create(type, c),
            bool b => factories.ObjectAttributeFactory.Create(type, b),
            string s => factories.ObjectAttributeFactory.Create(type, s),
            _ => factories.ObjectAttributeFactory.Create(type, (byte[])value),
        };

        session.CreateObject([
            A(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), A(CKA.CKA_KEY_TYPE, CKK.CKK_RSA), A(CKA.CKA_TOKEN, true),
            A(CKA.CKA_PRIVATE, true), A(CKA.CKA_SENSITIVE, true), A(CKA.CKA_SIGN, true), A(CKA.CKA_ID, id), A(CKA.CKA_LABEL, name),
            A(CKA.CKA_MODULUS, p.Modulus!), A(CKA.CKA_PUBLIC_EXPONENT, p.Exponent!), A(CKA.CKA_PRIVATE_EXPONENT, p.D!),
            A(CKA.CKA_PRIME_1, p.P!), A(CKA.CKA_PRIME_2, p.Q!), A(CKA.CKA_EXPONENT_1, p.DP!), A(CKA.CKA_EXPONENT_2, p.DQ!),
            A(CKA.CKA_COEFFICIENT, p.InverseQ!),
        ]);
        session.CreateObject([
            A(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), A(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), A(CKA.CKA_TOKEN, true),
            A(CKA.CKA_PRIVATE, false), A(CKA.CKA_ID, id), A(CKA.CKA_LABEL, name),
            A(CKA.CKA_SUBJECT, certificate.SubjectName.RawData), A(CKA.CKA_VALUE, certificate.RawData),
        ]);
        return X509CertificateLoader.LoadCertificate(certificate.RawData);
    }

    // QCStatements ::= SEQUENCE OF SEQUENCE { statementId OID }: QcCompliance and QcSSCD.
    private static byte[] QcStatements()
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            foreach (var oid in new[] { "0.4.0.1862.1.1", "0.4.0.1862.1.4" })
            {
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(oid);
                }
            }
        }

        return writer.Encode();
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static void Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{file} failed: {error.Result}");
        }
    }
}
