/*
 * Pairs this machine with a server: it asks for a code, sends a pair request, shows either the
 * failure or a confirmation of the returned tenant and companies, and stores secrets and config
 * only after the user confirms. Every early exit returns false and stores nothing; true is
 * returned only after Persist has run. Persist writes the two secrets first and then rewrites the
 * config, keeping selected existing settings.
 */
using System.Text;
using Avalonia.Controls;
using Alrefen.Bridge.Core;
using Alrefen.Bridge.Core.Config;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Bridge.Core.Localization;
using Alrefen.Bridge.Core.Pairing;
using Alrefen.Bridge.Core.Secrets;

namespace Alrefen.Bridge.App.Dialogs;

/// <summary>
/// Runs the pairing flow: prompt for the pairing code, post it, confirm the returned
/// tenant/company info, then persist the device key, agent secret, and paired agent identity.
/// </summary>
internal static class PairingFlow
{
    public static async Task<bool> RunAsync(
        string apiBaseUrl,
        Locale locale,
        Window? owner = null,
        CancellationToken ct = default)
    {
        // Stops before any prompt when the platform has no secret store, since the device key and
        // agent secret could not be stored afterwards.
        if (!SecretStores.IsSupported)
        {
            return false;
        }

        var input = await PairingCodeInputWindow.ShowAsync(locale, owner).ConfigureAwait(true);
        // An empty or whitespace answer, including a cancelled prompt, ends the flow.
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var config = new BridgeConfigStore().Load();
        // The server URL and code come from the input together with both base URLs; the resolved
        // URL, not apiBaseUrl, is the one later saved.
        var (resolvedApiBaseUrl, code) = PairingServer.For(input, apiBaseUrl, config.EfakturaBaseUrl);
        // The client is disposed when RunAsync returns, which is after the confirmation window has
        // closed.
        using var http = new HttpClient { BaseAddress = new Uri(resolvedApiBaseUrl) };
        var service = new PairingService(http);

        var version = BridgeVersion.Current;
        var outcome = await service.PairAsync(
            code,
            AgentKind.BridgeAgent,
            Environment.MachineName,
            PairingPlatform.Current,
            version,
            ct).ConfigureAwait(true);

        if (!outcome.Success)
        {
            // Takes the first available detail: with no message or error code but status 404, the
            // text shown is "404".
            var message = outcome.ErrorMessage ?? outcome.ErrorCode ?? outcome.StatusCode?.ToString() ?? "unknown error";
            await MessageWindow.ShowAsync(
                BridgeStrings.Get("dialog.pairing.failed_title", locale),
                message,
                locale,
                owner).ConfigureAwait(true);
            return false;
        }

        var response = outcome.Response!;
        var confirmed = await PairingConfirmationWindow
            .ShowAsync(response, locale, owner)
            .ConfigureAwait(true);

        if (!confirmed)
        {
            return false;
        }

        Persist(resolvedApiBaseUrl, outcome, response);
        return true;
    }

    private static void Persist(string apiBaseUrl, PairingOutcome outcome, AgentPairResponse response)
    {
        var secretStore = SecretStores.CreateDefault();
        // Only the private key seed is stored; the public half is not kept.
        secretStore.Save("device-key", outcome.KeyPair.PrivateKeySeed);
        secretStore.Save("agent-secret", Encoding.UTF8.GetBytes(response.AgentSecret));

        var configStore = new BridgeConfigStore();
        // Reloaded so that EfakturaBaseUrl and Pkcs11Modules carry over; properties not set below
        // take BridgeConfig's defaults.
        var current = configStore.Load();

        var config = new BridgeConfig
        {
            ApiBaseUrl = apiBaseUrl,
            EfakturaBaseUrl = current.EfakturaBaseUrl,
            Pkcs11Modules = current.Pkcs11Modules,
            AgentId = response.AgentId,
            TenantName = response.TenantName,
            Companies = response.Companies
                .Select(c => new PairedCompany { Id = c.Id, Name = c.Name, TaxNumber = c.TaxNumber })
                .ToList(),
        };

        // Runs after the secret saves, so if either save throws, the stored config is left
        // unchanged.
        configStore.Save(config);
    }
}
