// Stand-in for the Alrefen API server: what it keeps in memory while it runs.
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Alrefen.Bridge.Core.Generated;

namespace Alrefen.Stubs.Api;

public sealed record TenantFile(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("companies")] IReadOnlyList<AgentPairCompany> Companies,
    [property: JsonPropertyName("pairingCodes")] IReadOnlyList<string> PairingCodes);

public sealed class StubAgent
{
    public required Guid Id { get; init; }
    public required string Secret { get; init; }
    public required byte[] PublicKey { get; init; }
    public required string Name { get; init; }
    public bool UnattendedWrite { get; set; }
    public bool UnattendedDecisions { get; set; }
}

public sealed class StubRequest
{
    public required SigningRequest Request { get; init; }
    public SigningRequestState State { get; set; } = SigningRequestState.Pending;
    public Guid? ClaimedBy { get; set; }
    public string? Jws { get; set; }
    public string? Verdict { get; set; }
    public SigningRequestRefusalReason? RefusalReason { get; set; }
    public string? RefusalMessage { get; set; }
}

public sealed record StubReservation(string Id, string DeviceId, string BusinessDate, int FirstSeq, int LastSeq);

public sealed record StubFiscalisation(string SaleId, string DeviceId, JsonNode Report);

public sealed class StubState(TenantFile tenant, bool refuseWebSocket)
{
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public object Gate { get; } = new();
    public TenantFile Tenant { get; } = tenant;
    public bool RefuseWebSocket { get; } = refuseWebSocket;
    public Dictionary<Guid, StubAgent> Agents { get; } = [];
    public Dictionary<Guid, StubRequest> Requests { get; } = [];
    public Dictionary<Guid, byte[]> RegisteredCertificates { get; } = [];
    public Dictionary<string, List<JsonObject>> PendingReceipts { get; } = [];
    public List<StubReservation> Reservations { get; } = [];
    public List<StubFiscalisation> Fiscalisations { get; } = [];

    /// <summary>Completes when the next request is added.</summary>
    public Task Changed => Volatile.Read(ref _changed).Task;

    public void Add(StubRequest request)
    {
        lock (Gate)
        {
            Requests[request.Request.Id] = request;
        }

        Interlocked.Exchange(ref _changed, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
    }

    /// <summary>The requests waiting for an agent; expired ones are marked so on the way.</summary>
    public List<SigningRequest> Pending(DateTimeOffset now)
    {
        lock (Gate)
        {
            foreach (var r in Requests.Values.Where(r => r.State == SigningRequestState.Pending && now >= r.Request.ExpiresAt))
            {
                r.State = SigningRequestState.Expired;
            }

            return Requests.Values.Where(r => r.State == SigningRequestState.Pending).Select(r => r.Request).ToList();
        }
    }
}
