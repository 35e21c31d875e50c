// Stand-in for the Alrefen API server: composes a signing request as the real server does.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography.X509Certificates;
using Alrefen.Bridge.Core.Generated;
using Alrefen.Signing;

namespace Alrefen.Stubs.Api;

public static class RequestComposer
{
    /// <summary>
    /// The payload is <paramref name="fields"/> behind a Skopje <c>requestTimestamp</c>; the protected
    /// header names <paramref name="certificateDer"/>; the class follows the purpose.
    /// </summary>
    public static SigningRequest Compose(Guid companyId, byte[] certificateDer, SigningRequestPurpose purpose,
        SigningEnvironment environment, JsonObject fields, DateTimeOffset now, TimeSpan lifetime,
        SigningRequestSummary? summary = null)
    {
        var timestamp = SkopjeTime.Format(now);
        var payload = new JsonObject { ["requestTimestamp"] = timestamp };
        foreach (var (name, value) in fields)
        {
            payload[name] = value?.DeepClone();
        }

        var payloadText = payload.ToJsonString();
        var purposeWire = JsonSerializer.Serialize(purpose).Trim('"');
        return new SigningRequest
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            Environment = environment,
            Purpose = purpose,
            Class = SigningPurposes.IsRead(purposeWire) ? SigningRequestClass.Read : SigningRequestClass.Write,
            CertificateSerial = CertificateRules.ServerSerial(X509CertificateLoader.LoadCertificate(certificateDer)),
            SigningInput = Base64UrlCodec.Encode(JwsHeaders.ComposeHeader(certificateDer)) + "." + Base64UrlCodec.EncodeUtf8(payloadText),
            Payload = payloadText,
            Summary = summary ?? new SigningRequestSummary(),
            RequestTimestamp = timestamp,
            ExpiresAt = now + lifetime,
        };
    }
}
