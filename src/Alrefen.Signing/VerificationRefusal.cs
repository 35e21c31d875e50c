namespace Alrefen.Signing;

/// <summary>
/// Why a request or a signature was refused on the way to becoming a JWS.
/// </summary>
public sealed class VerificationRefusal(SignFailureKind kind, string message)
{
	/// <summary>
	/// WireReason depends on Kind alone; Message carries the specific local detail.
	/// </summary>
	public SignFailureKind Kind { get; } = kind;
	public string Message { get; } = message;

	/// <summary>The wire reason the caller surfaces.</summary>
	public string WireReason => WireReasons.For(Kind);
}
