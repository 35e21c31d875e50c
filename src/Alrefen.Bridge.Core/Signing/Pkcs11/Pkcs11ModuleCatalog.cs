/*
 * Builds the list of PKCS#11 token libraries the bridge may offer, starting from a JSON list
 * embedded in the assembly that holds entries for every operating system. Parse keeps only the
 * entries for the requested OS and maps their fields into Pkcs11ModuleEntry values. WithUserModule
 * and WithUserModules add user-chosen absolute paths by returning new catalogs, so a loaded
 * catalog can be shared as it is. Discover then expands environment variables in each path and
 * keeps only the libraries whose files exist on this machine.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Signing.Tokens;

namespace Alrefen.Bridge.Core.Signing.Pkcs11;

public sealed class Pkcs11ModuleCatalog
{
    /// <summary>
    /// LoadEmbedded throws InvalidOperationException when the assembly has no resource under this
    /// name.
    /// </summary>
    public const string EmbeddedResourceName = "Alrefen.Bridge.Core.modules.json";

    private readonly List<Pkcs11ModuleEntry> _entries;

    private Pkcs11ModuleCatalog(List<Pkcs11ModuleEntry> entries) => _entries = entries;

    public IReadOnlyList<Pkcs11ModuleEntry> Entries => _entries;

    /// <summary>The list embedded in this assembly, for the current operating system.</summary>
    public static Pkcs11ModuleCatalog LoadEmbedded()
    {
        // The using declaration disposes the stream once Parse has read it.
        using var stream = typeof(Pkcs11ModuleCatalog).Assembly.GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException("embedded resource " + EmbeddedResourceName + " is missing");
        // CurrentOs supplies the OS key that Parse compares against each entry's "os" field.
        return Parse(stream, CurrentOs());
    }

    /// <summary>The embedded list plus the user's saved PKCS#11 modules.</summary>
    public static Pkcs11ModuleCatalog LoadForUser(BridgeConfig config)
        => LoadEmbedded().WithUserModules(config.Pkcs11Modules);

    public static Pkcs11ModuleCatalog Parse(Stream json, string os)
    {
        // A document that is the JSON literal null deserializes to null and is turned into
        // InvalidDataException here. Malformed JSON throws the serializer's JsonException instead.
        var file = JsonSerializer.Deserialize<ModulesFile>(json, JsonOptions)
            ?? throw new InvalidDataException("modules.json is empty");
        // A missing "version" property leaves Version at 0, so that file is rejected as well.
        if (file.Version != 1)
        {
            throw new InvalidDataException($"modules.json version {file.Version} is not supported");
        }
        var entries = new List<Pkcs11ModuleEntry>();
        // A missing or null "modules" array gives an empty catalog rather than an error.
        foreach (var module in file.Modules ?? [])
        {
            // The OS filter runs before validation, so an incomplete entry for another OS is
            // skipped silently. The comparison is case-sensitive, so "Windows" never matches
            // "windows".
            if (!string.Equals(module.Os, os, StringComparison.Ordinal))
            {
                continue;
            }
            // One incomplete entry for the current OS makes the whole parse fail; no partial
            // catalog is returned.
            if (string.IsNullOrWhiteSpace(module.Id) || string.IsNullOrWhiteSpace(module.Path) ||
                string.IsNullOrWhiteSpace(module.Vendor))
            {
                throw new InvalidDataException("modules.json: every module needs id, vendor and path");
            }
            // keyProtection must be exactly "hardware" or "software". Any other text, such as
            // "Hardware", or a missing value becomes KeyProtection.Unknown.
            entries.Add(new Pkcs11ModuleEntry
            {
                Id = module.Id,
                Vendor = module.Vendor,
                Path = module.Path,
                KeyProtection = module.KeyProtection switch
                {
                    "hardware" => KeyProtection.HardwareToken,
                    "software" => KeyProtection.Software,
                    _ => KeyProtection.Unknown,
                },
                Verified = module.Verified,
            });
        }
        return new Pkcs11ModuleCatalog(entries);
    }

    /// <summary>
    /// Copying into a new list means later changes to the source collection do not reach the
    /// catalog.
    /// </summary>
    public static Pkcs11ModuleCatalog FromEntries(IEnumerable<Pkcs11ModuleEntry> entries)
        => new(entries.ToList());

    /// <summary>A catalog with one more, user-selected library (not verified).</summary>
    public Pkcs11ModuleCatalog WithUserModule(string path)
    {
        // A relative path such as "lib/token.so" is rejected with ArgumentException.
        if (!Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("a PKCS#11 module path must be absolute", nameof(path));
        }
        var entries = new List<Pkcs11ModuleEntry>(_entries)
        {
            new()
            {
                // The id is derived from the path, so "/opt/t/libtoken.so" gets
                // "user:/opt/t/libtoken.so". Duplicate paths are filtered out by WithUserModules,
                // not here.
                Id = "user:" + path,
                Vendor = "user-selected",
                Path = path,
                KeyProtection = KeyProtection.Unknown,
                Verified = false,
                UserSelected = true,
            },
        };
        // The current catalog is left unchanged; callers must use the returned one.
        return new Pkcs11ModuleCatalog(entries);
    }

    /// <summary>Add the saved user modules, skipping paths already present.</summary>
    public Pkcs11ModuleCatalog WithUserModules(IEnumerable<string> paths)
    {
        // Each accepted path produces a new catalog, and later paths are checked against it. A
        // path listed twice in the input is therefore added only once.
        var catalog = this;
        foreach (var path in paths ?? Array.Empty<string>())
        {
            // Blank or relative saved paths are skipped silently instead of throwing as
            // WithUserModule does. The duplicate check compares exact, case-sensitive text against
            // the stored, unexpanded catalog paths.
            if (!string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) &&
                !catalog._entries.Any(e => string.Equals(e.Path, path, StringComparison.Ordinal)))
            {
                catalog = catalog.WithUserModule(path);
            }
        }
        return catalog;
    }

    /// <summary>The catalog paths that exist on this machine, with %ENV% expanded.</summary>
    public IReadOnlyList<Pkcs11ModuleEntry> Discover()
    {
        var found = new List<Pkcs11ModuleEntry>();
        foreach (var entry in _entries)
        {
            // On Windows, "%ProgramFiles%\x.dll" becomes the real folder path. A variable that is
            // not defined is left in the text with its percent signs.
            var resolved = Environment.ExpandEnvironmentVariables(entry.Path);
            // Any '%' left after expansion means a variable could not be resolved, so the entry is
            // dropped rather than tested as a literal path.
            if (!resolved.Contains('%', StringComparison.Ordinal) && Path.IsPathFullyQualified(resolved) &&
                File.Exists(resolved))
            {
                // The entry is copied with the resolved path, so the catalog keeps the unexpanded
                // form for later comparisons.
                found.Add(entry with { Path = resolved });
            }
        }
        return found;
    }

    /// <summary>
    /// Every platform other than Windows and macOS is treated as "linux".
    /// </summary>
    private static string CurrentOs()
        => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>
    /// Property names must match case exactly, and comments and trailing commas are errors.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
    };

    private sealed class ModulesFile
    {
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("modules")]
        public List<ModuleJson>? Modules { get; set; }
    }

    private sealed class ModuleJson
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("os")]
        public string Os { get; set; } = "";

        [JsonPropertyName("vendor")]
        public string Vendor { get; set; } = "";

        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("keyProtection")]
        public string KeyProtection { get; set; } = "";

        [JsonPropertyName("verified")]
        public bool Verified { get; set; }
    }
}
