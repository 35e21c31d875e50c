namespace Alrefen.Signing;

/// <summary>
/// The small fixed vocabulary of reasons the agent reports on the wire.
/// </summary>
public static class WireReasons
{
	/// <summary>The user cancelled.</summary>
	public const string UserDeclined = "user_declined";

	/// <summary>A refusal that names no more specific problem.</summary>
	public const string Policy = "policy";

	/// <summary>No usable signing token.</summary>
	public const string TokenMissing = "token_missing";

	/// <summary>A PIN problem.</summary>
	public const string PinLocked = "pin_locked";

	/// <summary>
	/// The request the server sent would not verify — a structural defect, not a policy refusal.
	/// </summary>
	public const string PayloadInvalid = "payload_invalid";

	/// <summary>The wire reason for a failure kind.</summary>
	public static string For(SignFailureKind kind) => kind switch
	{
		SignFailureKind.MalformedSigningInput or SignFailureKind.HeaderInvalid
			or SignFailureKind.AlgorithmNotAllowed or SignFailureKind.HeaderCertificateMismatch
			or SignFailureKind.PayloadMismatch or SignFailureKind.PayloadInvalid
			or SignFailureKind.RequestTimestampMismatch or SignFailureKind.PurposeClassMismatch
			=> PayloadInvalid,

		SignFailureKind.CertificateNotFound or SignFailureKind.TokenMissing
			or SignFailureKind.KeyNotFound or SignFailureKind.MechanismUnsupported
			or SignFailureKind.DeviceError
			=> TokenMissing,

		SignFailureKind.PinIncorrect or SignFailureKind.PinLocked or SignFailureKind.PinUnusable
			=> PinLocked,

		SignFailureKind.UserCancelled => UserDeclined,

		_ => Policy,
	};
}
