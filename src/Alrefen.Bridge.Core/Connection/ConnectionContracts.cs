using Alrefen.Bridge.Core.Generated;

namespace Alrefen.Bridge.Core.Connection;

public interface ISigningRequestHandler
{
    Task HandleAsync(SigningRequest request, CancellationToken ct);
}

public enum ConnectionState { Connecting, ConnectedWebSocket, ConnectedLongPoll, Reconnecting }
