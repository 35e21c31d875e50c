using Alrefen.Bridge.Core.Generated;
using Alrefen.Signing;

namespace Alrefen.Bridge.Core.Signing;

/// <summary>The <c>Alrefen-Agent-Signature</c> value of one agent request.</summary>
public static class AgentSignatureHeader
{
    /// <summary>Signs the method, the path without its query, and the body (empty when there is none).</summary>
    public static string Build(Ed25519Key key, string method, string path, ReadOnlySpan<byte> body = default) =>
        AgentRequestSignature.Build(key, method, path, body.ToArray());
}

/// <summary>The <c>Authorization</c> value of one agent request.</summary>
public static class AgentAuthorization
{
    /// <summary>
    /// The Guid renders in its default hyphenated form, so the value reads "Agent
    /// xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.&lt;secret&gt;" with a dot joining id and secret.
    /// </summary>
    public static string Build(Guid agentId, string agentSecret) => $"Agent {agentId}.{agentSecret}";
}

/// <summary>
/// Only the public X coordinate is carried into the pair request; no private key material leaves
/// the key.
/// </summary>
public static class Ed25519KeyJwk
{
    /// <summary>The public key as the pair request carries it.</summary>
    public static AgentPublicKeyJwk ToJwk(this Ed25519Key key) => new() { X = key.PublicKeyJwkX };
}
