/*
 * Pulls receipts that await fiscalisation for a device, reserves daily sequence numbers for it,
 * and posts each printed fiscal proof back to the server. Every call goes through SendAsync, which
 * builds a request from a relative path plus an optional query and adds authorization, capability
 * and signature headers computed from the agent id, secret and Ed25519 key held in fields. Replies
 * are read as camel-case JSON into private wire records and then mapped to domain types. Amounts
 * travel as strings and are parsed as invariant-culture decimals. A configured fallback header
 * fills in taxpayer and outlet data when a receipt arrives without one.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Alrefen.Bridge.Core.Signing;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>
/// The HTTP realisation of the Fiscal Runner's channel.
///
/// Every request rides the signed agent channel: Basic Agent authorization, the capabilities header and the
/// Alrefen-Agent-Signature over the method, the path without its query string, and the request body (empty when
/// there is none).
/// </summary>
public sealed class FiscalHttpChannel : IFiscalChannel
{
    // The number of receipts asked for per page of the pending queue.
    private const int PageLimit = 50;

    // More pages than the executor reads in one invocation: a frozen cursor cannot spin the loop.
    private const int MaxPages = 100;

    private readonly Guid _agentId;
    private readonly string _agentSecret;
    private readonly Ed25519Key _key;
    private readonly FiscalReceiptHeader? _fallbackHeader;
    private readonly HttpClient _http;

    // Camel-case wire names via the web defaults.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public FiscalHttpChannel(Uri apiBaseUrl, Guid agentId, string agentSecret, Ed25519Key key,
        FiscalReceiptHeader? fallbackHeader = null, HttpClient? httpClient = null)
    {
        _agentId = agentId;
        _agentSecret = agentSecret;
        _key = key;
        _fallbackHeader = fallbackHeader;
        // A supplied client is used as it is; otherwise one is made on the API base address.
        _http = httpClient ?? new HttpClient { BaseAddress = apiBaseUrl };
    }

    /// <summary>
    /// A null NextCursor marks the last page. A null Items list is read as an empty page.
    /// </summary>
    private sealed record PendingPageWire(IReadOnlyList<ReceiptWire> Items, string? NextCursor);

    /// <summary>
    /// VatByRate and Change are nullable only so their absence can be rejected in ToReceipt;
    /// Voucher may be absent and then counts as zero.
    /// </summary>
    private sealed record ReceiptWire(
        string Id, string BusinessDate, int DailySeq, string IssuedAt,
        string Cash, string Card, string Other, string Total,
        IReadOnlyList<LineWire> Lines, HeaderWire? Header,
        IReadOnlyList<VatWire>? VatByRate, string? Change, string? Voucher = null);

    private sealed record LineWire(string Description, string Quantity, string UnitPrice, string Amount,
        int VatLevel, string? TaxGroup = null, bool MacedonianProduct = false);

    private sealed record HeaderWire(
        string TaxpayerName, string TaxpayerSeat, string OutletName, string OutletAddress, string Edb, string VatNumber);

    private sealed record VatWire(int Rate, string Vat);

    private sealed record ReserveWire(string BusinessDate, int Size);

    private sealed record ReservationWire(string Id, string BusinessDate, int FirstSeq, int LastSeq);

    private sealed record FiscalisationWire(
        string FiscalNo, string FiscalMemoryNo, int DeviceSeq, string DriverName, string PrintedAt);

    public async Task<IReadOnlyList<FiscalReceipt>> FetchPendingAsync(string deviceId, CancellationToken ct)
    {
        var result = new List<FiscalReceipt>();
        string? cursor = null;
        // For example, a queue of 120 receipts is read as pages of 50, 50 and 20, and the third
        // page returns a null cursor. Results gather across pages, so an exception on any page
        // loses the pages already read.
        for (var page = 0; page < MaxPages; page++)
        {
            var path = $"/v1/fiscal-devices/{Uri.EscapeDataString(deviceId)}/pending-fiscalisation";
            // The query is kept apart from the path because the signature covers the path alone.
            var query = $"?limit={PageLimit.ToString(CultureInfo.InvariantCulture)}"
                        + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));

            using var response = await SendAsync(HttpMethod.Get, path, query, body: null, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    $"pending fiscalisation: HTTP {(int)response.StatusCode}", null, response.StatusCode);
            }

            var wire = await response.Content.ReadFromJsonAsync<PendingPageWire>(JsonOptions, ct).ConfigureAwait(false)
                       ?? throw new JsonException("pending fiscalisation: empty body");

            // Each item is mapped as it arrives, so one malformed receipt fails the whole fetch.
            foreach (var item in wire.Items ?? [])
            {
                result.Add(ToReceipt(item, deviceId));
            }

            if (wire.NextCursor is null)
            {
                return result;
            }

            cursor = wire.NextCursor;
        }

        // Reached only after 100 pages in a row each returned a cursor, which means more than 5000
        // pending receipts or a cursor that never runs out.
        throw new HttpRequestException("pending fiscalisation: more pages than the Bridge reads in one run");
    }

    public async Task<bool> ReportFiscalisedAsync(FiscalisationReport report, CancellationToken ct)
    {
        // PrintedAt is sent to the second, with fractional seconds dropped; the K specifier adds
        // the time-zone or offset part.
        var body = JsonSerializer.SerializeToUtf8Bytes(new FiscalisationWire(
            report.FiscalNo,
            report.FiscalMemoryNo,
            report.DeviceSeq,
            report.DriverName,
            report.PrintedAt.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture)), JsonOptions);

        var path = $"/v1/fiscal-receipts/{Uri.EscapeDataString(report.SaleId)}/fiscalisation";
        // Unlike the other calls, a failure status does not throw here; the caller only sees
        // false.
        using var response = await SendAsync(HttpMethod.Post, path, null, body, ct).ConfigureAwait(false);

        // Both mean the proof is recorded; any other status is reported as not accepted.
        return response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Created;
    }

    public async Task<FiscalNumberReservation> ReserveNumbersAsync(
        string deviceId, string businessDate, int size, CancellationToken ct)
    {
        var path = $"/v1/fiscal-devices/{Uri.EscapeDataString(deviceId)}/number-reservations";
        var body = JsonSerializer.SerializeToUtf8Bytes(new ReserveWire(businessDate, size), JsonOptions);

        using var response = await SendAsync(HttpMethod.Post, path, null, body, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"number reservation: HTTP {(int)response.StatusCode}", null, response.StatusCode);
        }

        var wire = await response.Content.ReadFromJsonAsync<ReservationWire>(JsonOptions, ct).ConfigureAwait(false)
                   ?? throw new JsonException("number reservation: empty body");
        // The device id is echoed from the argument, not read from the reply.
        return new FiscalNumberReservation(wire.Id, deviceId, wire.BusinessDate, wire.FirstSeq, wire.LastSeq);
    }

    private FiscalReceipt ToReceipt(ReceiptWire w, string deviceId)
    {
        // A missing tax group becomes an empty string.
        var lines = w.Lines.Select(l => new FiscalReceiptLine(
            l.Description, Money(l.Quantity), Money(l.UnitPrice), Money(l.Amount),
            l.VatLevel, l.TaxGroup ?? "", l.MacedonianProduct)).ToList();

        // The API's header is optional; the configured fallback stands in when it is missing.
        var header = w.Header is { } sent
            ? new FiscalReceiptHeader(sent.TaxpayerName, sent.TaxpayerSeat ?? "", sent.OutletName,
                sent.OutletAddress ?? "", sent.Edb ?? "", sent.VatNumber ?? "")
            : _fallbackHeader ?? new FiscalReceiptHeader("", "", "", "", "", "");

        // VAT per rate and change come from the server: neither is derived here.
        if (w.VatByRate is null)
        {
            // Throwing here aborts the whole FetchPendingAsync call, not just this receipt.
            throw new InvalidDataException(
                $"pending fiscalisation: receipt {w.Id} has no VAT per rate");
        }

        if (w.Change is null)
        {
            throw new InvalidDataException(
                $"pending fiscalisation: receipt {w.Id} has no change");
        }

        return new FiscalReceipt(
            w.Id, deviceId, w.BusinessDate, w.DailySeq, DateTimeOffset.Parse(w.IssuedAt, CultureInfo.InvariantCulture),
            header.TaxpayerName, header.TaxpayerSeat, header.OutletName, header.OutletAddress,
            header.Edb, header.VatNumber, lines,
            Money(w.Cash), Money(w.Card), Money(w.Other), Money(w.Total),
            w.VatByRate.Select(v => new FiscalVatRate(v.Rate, Money(v.Vat))).ToList(),
            Money(w.Change), Money(w.Voucher ?? "0.00"));
    }

    /// <summary>
    /// The invariant culture means a dot decimal separator, so "12.50" parses. A null or
    /// non-numeric string throws and fails the receipt being mapped.
    /// </summary>
    private static decimal Money(string value) => decimal.Parse(value, CultureInfo.InvariantCulture);

    // One signed agent request.
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, string? query, byte[]? body, CancellationToken ct)
    {
        // When there is no body the signature is computed over an empty byte array, so a GET and a
        // body-less POST sign the same empty payload.
        var content = body ?? [];
        using var request = new HttpRequestMessage(method, path + query);
        // Only a real body gets content and a JSON content type, so a GET carries no Content at
        // all.
        if (body is not null)
        {
            request.Content = new ByteArrayContent(content);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
            {
                CharSet = Encoding.UTF8.WebName,
            };
        }

        // The header values are added without validation, so they reach the server exactly as
        // built.
        request.Headers.TryAddWithoutValidation(
            "Authorization", AgentAuthorization.Build(_agentId, _agentSecret));
        request.Headers.TryAddWithoutValidation(
            "Alrefen-Agent-Capabilities", "decisions-optin-v1");
        // The signature uses the path without its query string, matching how FetchPendingAsync
        // splits them.
        request.Headers.TryAddWithoutValidation(
            "Alrefen-Agent-Signature", AgentSignatureHeader.Build(_key, method.Method, path, content));

        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }
}
