/*
 * Stores named byte secrets as generic-password keychain items, matched by a fixed service
 * attribute and by the secret name as the account, and calls the Security and CoreFoundation C
 * functions through P/Invoke. Each public call opens a CfScope, builds its query and value objects
 * through it so they are released when the call ends, and turns the returned OSStatus into a
 * normal result, a null, or a KeychainException. Save updates before it adds, Load copies the
 * returned CFData into a managed array, and Delete treats a missing item as success. Native looks
 * up the frameworks' exported constants at run time rather than hard-coding their values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Alrefen.Bridge.Core.Signing.Keychain;

namespace Alrefen.Bridge.Core.Secrets;

/// <summary>
/// macOS secret store: the login keychain as <c>kSecClassGenericPassword</c> items, service
/// "Alrefen Bridge", account = secret name.
///
/// Implemented over the Security/CoreFoundation C API directly (DllImport).
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class KeychainSecretStore : ISecretStore
{
    /// <summary>Default service attribute shared by every Alrefen Bridge secret.</summary>
    public const string DefaultService = "Alrefen Bridge";

    /// <summary>
    /// These are the only OSStatus values that change control flow; any other non-zero status ends
    /// in ThrowOnError.
    /// </summary>
    private const int ErrSecSuccess = 0;
    private const int ErrSecItemNotFound = -25300;
    private const int ErrSecDuplicateItem = -25299;

    private readonly string _service;

    /// <param name="service">Override the service attribute; defaults to "Alrefen Bridge".</param>
    public KeychainSecretStore(string service = DefaultService)
    {
        // Whitespace-only service names are rejected as well, because every query matches on this
        // attribute.
        if (string.IsNullOrWhiteSpace(service))
        {
            throw new ArgumentException("service name is required", nameof(service));
        }

        _service = service;
    }

    /// <summary>The kSecAttrService attribute this store writes and reads.</summary>
    public string Service => _service;

    public void Save(string name, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Validation runs before any CoreFoundation object is created, so a bad name allocates
        // nothing.
        ValidateName(name);

        // Every object passed through Track is released when this method returns. That includes
        // the case where a later Track throws because an allocation returned zero.
        using var cf = new CfScope();
        var data = cf.Track(Native.CFDataCreate(IntPtr.Zero, value, value.Length));
        var match = cf.Track(BaseQuery(cf, name));

        // Create or overwrite without widening the existing ACL: try the update first, and only
        // add when the item does not exist yet.
        var attributes = cf.Track(Native.Dictionary((Native.SecValueData, data)));
        // The update dictionary holds only the new value data, so the matched item's other
        // attributes stay as they are.
        var status = Native.SecItemUpdate(match, attributes);
        if (status == ErrSecItemNotFound)
        {
            // The add dictionary repeats the class, service and account from BaseQuery so that
            // later updates and Load calls match this item. The label is display text, for example
            // "Alrefen Bridge (token)" for the name "token".
            status = Native.SecItemAdd(cf.Track(Native.Dictionary(
                (Native.SecClass, Native.SecClassGenericPassword),
                (Native.SecAttrService, cf.Str(_service)),
                (Native.SecAttrAccount, cf.Str(name)),
                (Native.SecAttrLabel, cf.Str(_service + " (" + name + ")")),
                (Native.SecValueData, data))), IntPtr.Zero);

            if (status == ErrSecDuplicateItem)
            {
                // Lost a race with a concurrent writer; overwrite what is there now.
                status = Native.SecItemUpdate(match, attributes);
            }
        }

        // The status checked here comes from whichever call ran last: the first update, the add,
        // or the retry update.
        ThrowOnError(status, "store");
    }

    public byte[]? Load(string name)
    {
        ValidateName(name);

        using var cf = new CfScope();
        var query = cf.Track(Native.Dictionary(
            (Native.SecClass, Native.SecClassGenericPassword),
            (Native.SecAttrService, cf.Str(_service)),
            (Native.SecAttrAccount, cf.Str(name)),
            (Native.SecReturnData, Native.CFBooleanTrue),
            (Native.SecMatchLimit, Native.SecMatchLimitOne)));

        // The caller owns the returned object, and the scope does not track it, so the finally
        // block below releases it separately.
        var status = Native.SecItemCopyMatching(query, out var result);
        if (status == ErrSecItemNotFound)
        {
            return null;
        }

        ThrowOnError(status, "read");
        if (result == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // A zero-length item yields an empty array rather than null, so a null from Load means
            // only that no item matched. The copy is skipped in that case because there are no
            // bytes to read.
            var length = (int)Native.CFDataGetLength(result);
            var bytes = new byte[length];
            if (length > 0)
            {
                Marshal.Copy(Native.CFDataGetBytePtr(result), bytes, 0, length);
            }

            return bytes;
        }
        finally
        {
            Native.CFRelease(result);
        }
    }

    public void Delete(string name)
    {
        ValidateName(name);

        using var cf = new CfScope();
        var status = Native.SecItemDelete(cf.Track(BaseQuery(cf, name)));
        // A missing item counts as success, so Delete can be called repeatedly for the same name.
        if (status != ErrSecItemNotFound)
        {
            ThrowOnError(status, "delete");
        }
    }

    /// <summary>
    /// Returns an untracked dictionary, and each caller passes it to Track itself. The service and
    /// account strings inside it are already tracked by cf.
    /// </summary>
    private nint BaseQuery(CfScope cf, string name) => Native.Dictionary(
        (Native.SecClass, Native.SecClassGenericPassword),
        (Native.SecAttrService, cf.Str(_service)),
        (Native.SecAttrAccount, cf.Str(name)));

    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("secret name is required", nameof(name));
        }
    }

    private static void ThrowOnError(int status, string operation)
    {
        if (status != ErrSecSuccess)
        {
            // For an unmapped code the message carries only the number. For a mapped one, -25291
            // for example, the text reads "Keychain read failed (OSStatus -25291,
            // errSecNotAvailable: no keychain is available)".
            throw new KeychainException(status, $"Keychain {operation} failed (OSStatus {status}{Describe(status)})");
        }
    }

    private static string Describe(int status) => status switch
    {
        KeychainErrorMap.ErrSecAuthFailed => ", errSecAuthFailed",
        KeychainErrorMap.ErrSecInteractionNotAllowed => ", errSecInteractionNotAllowed: the keychain is locked or no user session is available",
        KeychainErrorMap.ErrSecUserCanceled => ", errSecUserCanceled: access was denied in the keychain prompt",
        -25291 => ", errSecNotAvailable: no keychain is available",
        _ => string.Empty,
    };

    /// <summary>Owns every CoreFoundation object created for one call (released in reverse order).</summary>
    private sealed class CfScope : IDisposable
    {
        private readonly List<nint> _owned = new();

        public nint Track(nint cfObject)
        {
            // A zero handle means the CoreFoundation create call failed. Throwing here keeps a
            // null object from reaching a Security call, and the enclosing using still releases
            // everything tracked before it.
            if (cfObject == IntPtr.Zero)
            {
                throw new InvalidOperationException("CoreFoundation allocation failed");
            }

            _owned.Add(cfObject);
            return cfObject;
        }

        /// <summary>
        /// The string is marshalled as UTF-16, and value.Length counts UTF-16 code units, so the
        /// length passed matches the characters passed.
        /// </summary>
        public nint Str(string value) => Track(Native.CFStringCreateWithCharacters(IntPtr.Zero, value, value.Length));

        public void Dispose()
        {
            for (var i = _owned.Count - 1; i >= 0; i--)
            {
                Native.CFRelease(_owned[i]);
            }

            // Clearing the list turns a second Dispose into a no-op instead of releasing the same
            // objects twice.
            _owned.Clear();
        }
    }

    private static class Native
    {
        private const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";
        private const string CoreFoundationFramework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        [DllImport(SecurityFramework)]
        public static extern int SecItemAdd(nint attributes, nint result);

        [DllImport(SecurityFramework)]
        public static extern int SecItemCopyMatching(nint query, out nint result);

        [DllImport(SecurityFramework)]
        public static extern int SecItemUpdate(nint query, nint attributesToUpdate);

        [DllImport(SecurityFramework)]
        public static extern int SecItemDelete(nint query);

        [DllImport(CoreFoundationFramework)]
        private static extern nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, nint numValues, nint keyCallBacks, nint valueCallBacks);

        [DllImport(CoreFoundationFramework, CharSet = CharSet.Unicode)]
        public static extern nint CFStringCreateWithCharacters(nint allocator, string chars, nint numChars);

        [DllImport(CoreFoundationFramework)]
        public static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

        [DllImport(CoreFoundationFramework)]
        public static extern nint CFDataGetLength(nint data);

        [DllImport(CoreFoundationFramework)]
        public static extern nint CFDataGetBytePtr(nint data);

        [DllImport(CoreFoundationFramework)]
        public static extern void CFRelease(nint cf);

        /// <summary>
        /// Each framework handle is loaded once per process, on the first constant lookup that
        /// needs it.
        /// </summary>
        private static readonly Lazy<nint> SecurityHandle = new(() => NativeLibrary.Load(SecurityFramework));
        private static readonly Lazy<nint> CoreFoundationHandle = new(() => NativeLibrary.Load(CoreFoundationFramework));

        /// <summary>
        /// Each access looks the symbol up again. The export is the address of a global
        /// CFStringRef, so SecConst reads through it to get the key or value object itself.
        /// </summary>
        public static nint SecClass => SecConst("kSecClass");
        public static nint SecClassGenericPassword => SecConst("kSecClassGenericPassword");
        public static nint SecAttrService => SecConst("kSecAttrService");
        public static nint SecAttrAccount => SecConst("kSecAttrAccount");
        public static nint SecAttrLabel => SecConst("kSecAttrLabel");
        public static nint SecValueData => SecConst("kSecValueData");
        public static nint SecReturnData => SecConst("kSecReturnData");
        public static nint SecMatchLimit => SecConst("kSecMatchLimit");
        public static nint SecMatchLimitOne => SecConst("kSecMatchLimitOne");

        /// <summary>
        /// This export is likewise the address of a global variable, so it is read once to obtain
        /// the CFBoolean object.
        /// </summary>
        public static nint CFBooleanTrue => Marshal.ReadIntPtr(NativeLibrary.GetExport(CoreFoundationHandle.Value, "kCFBooleanTrue"));

        /// <summary>
        /// These exports are callback structures rather than pointers to objects, so their
        /// addresses are passed to CFDictionaryCreate without being read.
        /// </summary>
        private static nint KeyCallBacks => NativeLibrary.GetExport(CoreFoundationHandle.Value, "kCFTypeDictionaryKeyCallBacks");
        private static nint ValueCallBacks => NativeLibrary.GetExport(CoreFoundationHandle.Value, "kCFTypeDictionaryValueCallBacks");

        private static nint SecConst(string name) =>
            Marshal.ReadIntPtr(NativeLibrary.GetExport(SecurityHandle.Value, name));

        /// <summary>
        /// Keys and values are split into two parallel arrays in the same order. With the CFType
        /// callbacks the dictionary retains its entries, so releasing those entries separately
        /// through CfScope does not free what the dictionary holds.
        /// </summary>
        public static nint Dictionary(params (nint Key, nint Value)[] pairs) =>
            CFDictionaryCreate(IntPtr.Zero, pairs.Select(p => p.Key).ToArray(), pairs.Select(p => p.Value).ToArray(), pairs.Length, KeyCallBacks, ValueCallBacks);
    }
}

/// <summary>A Keychain Services call failed; <see cref="Status"/> is the raw OSStatus.</summary>
public sealed class KeychainException : Exception
{
    /// <summary>
    /// Status keeps the OSStatus for callers that branch on a specific code, such as the
    /// KeychainErrorMap values used in Describe.
    /// </summary>
    public KeychainException(int status, string message) : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}
