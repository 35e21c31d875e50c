namespace Alrefen.Signing;

/// <summary>Where the protected header of the signed JWS comes from.</summary>
public enum JwsHeaderSource
{
	/// <summary>The server's own header, which must name the signing certificate in <c>x5c</c>.</summary>
	ServerProtectedHeader = 0,

	/// <summary>The agent composes a header carrying the selected certificate.</summary>
	AgentComposedX5c = 1,
}
