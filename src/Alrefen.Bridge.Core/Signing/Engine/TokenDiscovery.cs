/*
 * Builds the list of signing providers, then gathers signing-capable certificates across them.
 * Discover fills the list in a fixed order: each catalog PKCS#11 module that loads, then the
 * Windows store provider when allowed, then the macOS Keychain provider, then any extras the
 * caller passes in. ListSigningCertificates walks that list in the same order and queries every
 * token of each provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Alrefen.Bridge.Core.Signing.Cng;
using Alrefen.Bridge.Core.Signing.Keychain;
using Alrefen.Bridge.Core.Signing.Pkcs11;
using Alrefen.Bridge.Core.Signing.Tokens;
using Serilog;

namespace Alrefen.Bridge.Core.Signing.Engine;

/// <summary>Provider discovery: PKCS#11 modules from the catalog, then platform fallback providers
/// (Windows CNG store, macOS Keychain). A module that fails to load is skipped, not fatal.</summary>
public static class TokenDiscovery
{
    /// <param name="alwaysIncludeCng">On Windows, include the CNG store even when PKCS#11 modules loaded.</param>
    public static IReadOnlyList<ITokenProvider> Discover(Pkcs11ModuleCatalog catalog, IEnumerable<ITokenProvider>? extra = null, bool alwaysIncludeCng = false, ILogger? logger = null)
    {
        List<ITokenProvider> providers = [];
        foreach (Pkcs11ModuleEntry module in catalog.Discover())
        {
            // Only TokenException is caught here. A module that fails this way is logged and
            // skipped, while any other exception type propagates and ends discovery.
            try
            {
                providers.Add(Pkcs11TokenProvider.Load(module));
                logger?.Information("Loaded PKCS#11 module {Module} (verified: {Verified})", module.Id, module.Verified);
            }
            catch (TokenException ex)
            {
                logger?.Warning("PKCS#11 module {Module} did not load: {Kind}", module.Id, ex.Kind);
            }
        }
        // The CNG store is a fallback. On Windows it is added only when no PKCS#11 module loaded,
        // unless alwaysIncludeCng is true. For example, two loaded modules with the default false
        // give no CNG provider.
        if (OperatingSystem.IsWindows() && (providers.Count == 0 || alwaysIncludeCng))
        {
            providers.Add(new WindowsCertStoreTokenProvider());
        }
        // The Keychain provider is added on macOS whether or not any module loaded.
        if (OperatingSystem.IsMacOS())
        {
            providers.Add(new MacKeychainTokenProvider());
        }
        if (extra is not null)
        {
            providers.AddRange(extra);
        }
        return providers;
    }

    /// <summary>Enumerate every signing-capable certificate; provider/token errors are skipped (best-effort).</summary>
    public static IReadOnlyList<TokenCertificate> ListSigningCertificates(IReadOnlyList<ITokenProvider> providers, ILogger? logger = null)
    {
        List<TokenCertificate> result = [];
        foreach (ITokenProvider provider in providers)
        {
            // The try wraps the whole provider. A TokenException from one token skips that
            // provider's remaining tokens, while certificates already added from its earlier
            // tokens stay in the result.
            try
            {
                foreach (TokenInfo token in provider.List())
                {
                    // Certificates that are not signing-capable are dropped.
                    result.AddRange(provider.ListCertificates(token).Where(c => c.IsSigningCapable));
                }
            }
            catch (TokenException ex)
            {
                logger?.Warning("Token listing failed on {Provider}: {Kind}", provider.Kind, ex.Kind);
            }
        }
        return result;
    }
}
