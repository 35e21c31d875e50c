using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alrefen.Bridge.Core.Generated;

namespace Alrefen.Bridge.Core.Registration;

/// <summary>
/// A 409 counts as registered with Success false and View null, so a caller reading View must allow
/// for null.
/// </summary>
public sealed record CertificateRegistrationOutcome(
    bool Success,
    AgentCertificateView? View = null,
    HttpStatusCode? StatusCode = null,
    string? ErrorCode = null,
    string? ErrorMessage = null)
{
    /// <summary>True when the registration succeeded or the server already had this certificate registered (409).</summary>
    public bool AlreadyRegistered => Success || StatusCode == HttpStatusCode.Conflict;
}
