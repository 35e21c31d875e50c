using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Alrefen.Bridge.Core.Signing.Tokens;
using Alrefen.Signing;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Alrefen.Bridge.Core.Signing.Pkcs11;

/// <summary>
/// <see cref="ITokenProvider"/> over one PKCS#11 module: every slot with a token present, the X.509
/// certificates that have a private key under the same CKA_ID (every one while the token hides its
/// private keys until login), and CKM_RSA_PKCS signatures over the SHA-256 DigestInfo.
/// </summary>
public sealed class Pkcs11TokenProvider : ITokenProvider
{
    private static readonly Pkcs11InteropFactories Factories = new();

    // A module is initialised once per process: a second C_Initialize would fail, and a C_Finalize
    // would pull the tokens from under every other provider on the same module. Loads take the lock,
    // since GetOrAdd alone may run the loading factory twice for one path.
    private static readonly ConcurrentDictionary<string, IPkcs11Library> Libraries = new(StringComparer.Ordinal);

    /// <summary>
    /// Shared with every provider loaded for the same path, and never finalized here.
    /// </summary>
    private readonly IPkcs11Library _library;
    private readonly Pkcs11ModuleEntry _module;

    static Pkcs11TokenProvider()
    {
        // Pkcs11Interop imports dlopen from "libdl"; glibc 2.34 and later ship it only as libdl.so.2.
        try
        {
            // Applies only to the Pkcs11Interop assembly. Returning IntPtr.Zero leaves other names
            // and platforms to the default resolution.
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (name, _, _) =>
                name == "libdl" && OperatingSystem.IsLinux() ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
        }
        catch (InvalidOperationException)
        {
            // the host set a resolver for Pkcs11Interop already
        }
    }

    private Pkcs11TokenProvider(IPkcs11Library library, Pkcs11ModuleEntry module)
    {
        _library = library;
        _module = module;
    }

    public TokenProviderKind Kind => TokenProviderKind.Pkcs11;

    /// <summary>Loads the module; one that does not load is a <see cref="TokenException"/>.</summary>
    public static Pkcs11TokenProvider Load(Pkcs11ModuleEntry module)
    {
        try
        {
            lock (Libraries)
            {
                // The module is initialised for multithreaded use because one library instance
                // serves every provider and session.
                var library = Libraries.GetOrAdd(module.Path,
                    path => Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, path, AppType.MultiThreaded));
                return new Pkcs11TokenProvider(library, module);
            }
        }
        catch (Pkcs11Exception e)
        {
            // PKCS#11 errors are mapped by their return value. Any other failure, except a
            // TokenException, becomes DeviceError with the path in the message.
            throw Pkcs11ErrorMap.ToTokenException(e, "module load");
        }
        catch (Exception e) when (e is not TokenException)
        {
            throw new TokenException(TokenErrorKind.DeviceError, $"PKCS#11 module {module.Path} did not load: {e.Message}", e);
        }
    }

    /// <summary>The initialised tokens present now; a blank token holds nothing to sign with.</summary>
    public IEnumerable<TokenInfo> List() => Call("slot listing", () => Present().Select(present => present.Info).ToList());

    public IReadOnlyList<TokenCertificate> ListCertificates(TokenInfo token) => Call("certificate listing", () =>
    {
        using var session = SlotOf(token).OpenSession(SessionType.ReadOnly);
        // Key ids are hex-encoded for an ordinal set lookup. A key without CKA_ID yields the empty
        // string.
        var keyIds = session.FindAllObjects([Attribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)])
            .Select(key => Convert.ToHexString(Value(session, key, CKA.CKA_ID)))
            .ToHashSet(StringComparer.Ordinal);

        var result = new List<TokenCertificate>();
        foreach (var handle in session.FindAllObjects(
                     [Attribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), Attribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)]))
        {
            var values = session.GetAttributeValue(handle, [CKA.CKA_ID, CKA.CKA_VALUE]);
            var id = values[0].GetValueAsByteArray() ?? [];
            // With no private keys visible, every certificate is listed. Otherwise only
            // certificates whose CKA_ID matches a key are listed, and a certificate without an id
            // matches a key without one.
            if (keyIds.Count == 0 || keyIds.Contains(Convert.ToHexString(id)))
            {
                result.Add(new TokenCertificate(token,
                    X509CertificateLoader.LoadCertificate(values[1].GetValueAsByteArray()), id, _module.KeyProtection));
            }
        }

        return result;
    });

    public ITokenSession Login(TokenInfo token, SecureString? pin) => Call("login", () =>
    {
        // Not a using block: ownership passes to the returned Session, so the session is disposed
        // here only on failure.
        var session = SlotOf(token).OpenSession(SessionType.ReadOnly);
        try
        {
            if (pin is null)
            {
                // A null PIN goes to C_Login as no PIN, for a token that collects it on its own
                // protected path.
                session.Login(CKU.CKU_USER, (byte[]?)null);
            }
            else
            {
                WithPinBytes(pin, bytes => { session.Login(CKU.CKU_USER, bytes); return 0; });
            }
        }
        catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
        {
            // another session of this process holds the login already
        }
        catch
        {
            // On any other failure the open session is closed before rethrowing to Call's mapping.
            session.Dispose();
            throw;
        }

        return new Session(token, session);
    });

    /// <summary>
    /// Slots are queried on every call, so a removed token drops out of the next listing, and
    /// uninitialised tokens are skipped.
    /// </summary>
    private IEnumerable<(ISlot Slot, TokenInfo Info)> Present() =>
        from slot in _library.GetSlotList(SlotsType.WithTokenPresent)
        let info = slot.GetTokenInfo()
        where info.TokenFlags.TokenInitialized
        select (slot, ToInfo(info));

    /// <summary>
    /// Matched by Id rather than slot, so a token that moves slots is still found. When no slot
    /// matches, the default tuple has a null Slot.
    /// </summary>
    private ISlot SlotOf(TokenInfo token) =>
        Present().FirstOrDefault(present => present.Info.Id == token.Id).Slot
        ?? throw new TokenException(TokenErrorKind.TokenMissing, $"token {token.Label} is not present");

    private TokenInfo ToInfo(ITokenInfo info)
    {
        var flags = info.TokenFlags;
        return new TokenInfo
        {
            Id = $"pkcs11|{_module.Path}|{info.ManufacturerId.Trim()}|{info.Model.Trim()}|{info.SerialNumber.Trim()}",
            Kind = TokenProviderKind.Pkcs11,
            Label = info.Label.Trim(),
            Manufacturer = info.ManufacturerId.Trim(),
            Model = info.Model.Trim(),
            SerialNumber = info.SerialNumber.Trim(),
            ModulePath = _module.Path,
            ModuleVerified = _module.Verified,
            RequiresPin = !flags.ProtectedAuthenticationPath,
            ProtectedAuthenticationPath = flags.ProtectedAuthenticationPath,
            PinCountLow = flags.UserPinCountLow,
            PinFinalTry = flags.UserPinFinalTry,
            PinLocked = flags.UserPinLocked,
            KeyProtection = _module.KeyProtection,
        };
    }

    private static IObjectAttribute Attribute(CKA type, CKO value) => Factories.ObjectAttributeFactory.Create(type, value);

    private static IObjectAttribute Attribute(CKA type, CKC value) => Factories.ObjectAttributeFactory.Create(type, value);

    private static byte[] Value(ISession session, IObjectHandle handle, CKA type) =>
        session.GetAttributeValue(handle, [type])[0].GetValueAsByteArray() ?? [];

    private static T WithPinBytes<T>(SecureString pin, Func<byte[], T> use) => SecurePin.UseChars(pin, chars =>
    {
        // The PIN goes to the module as UTF-8 bytes, which are cleared even when use throws.
        var bytes = Encoding.UTF8.GetBytes(chars);
        try
        {
            return use(bytes);
        }
        finally
        {
            Array.Clear(bytes);
        }
    });

    /// <summary>
    /// Only Pkcs11Exception is mapped. A TokenException, such as one from SlotOf, passes unchanged.
    /// </summary>
    private static T Call<T>(string operation, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Pkcs11Exception e)
        {
            throw Pkcs11ErrorMap.ToTokenException(e, operation);
        }
    }

    private sealed class Session(TokenInfo token, ISession session) : ITokenSession
    {
        public TokenInfo Token { get; } = token;

        public bool RequiresPinPerSignature(TokenCertificate certificate) => Call("key lookup", () =>
            session.GetAttributeValue(PrivateKey(certificate), [CKA.CKA_ALWAYS_AUTHENTICATE])[0].GetValueAsBool());

        public byte[] SignRs256(TokenCertificate certificate, byte[] data, SecureString? pin) => Call("signing", () =>
        {
            var key = PrivateKey(certificate);
            var mechanism = Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
            // CKM_RSA_PKCS signs its input as given, so wrapping the SHA-256 DigestInfo here
            // yields an RS256 signature.
            var digestInfo = CertificateRules.Sha256DigestInfo(data);
            var alwaysAuthenticate = session.GetAttributeValue(key, [CKA.CKA_ALWAYS_AUTHENTICATE])[0].GetValueAsBool();
            // The context-specific PIN is sent only when the key demands it and a PIN was given.
            // Otherwise the signature rests on the session login.
            return pin is not null && alwaysAuthenticate
                ? WithPinBytes(pin, bytes => session.Sign(mechanism, key, bytes, digestInfo))
                : session.Sign(mechanism, key, digestInfo);
        });

        public void Dispose() => session.Dispose();

        /// <summary>
        /// Takes the first private key with the certificate's CKA_ID.
        /// </summary>
        private IObjectHandle PrivateKey(TokenCertificate certificate) =>
            session.FindAllObjects([
                    Attribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, certificate.KeyId),
                ]).FirstOrDefault()
            ?? throw new TokenException(TokenErrorKind.KeyNotFound, "no private key with the certificate's CKA_ID");
    }
}
