/*
 * Reasons a signing request is refused; RequestVerifier returns them inside VerificationRefusal,
 * and WireReasons.For collapses them into a few wire reasons.
 */
namespace Alrefen.Signing;

/// <summary>Why signing a request failed or was refused.</summary>
public enum SignFailureKind
{
	MalformedSigningInput = 0,
	HeaderInvalid = 1,
	AlgorithmNotAllowed = 2,
	HeaderCertificateMismatch = 3,
	PayloadMismatch = 4,
	PayloadInvalid = 5,
	RequestTimestampMismatch = 6,
	PurposeClassMismatch = 7,
	/// <summary>
	/// WireReasons.For lists no case for ClockSkew, Expired, PolicyRefused, the
	/// certificate-validity kinds, KeyNotQualified or LocalVerificationFailed, so each reports as
	/// policy.
	/// </summary>
	ClockSkew = 8,
	Expired = 9,
	PolicyRefused = 10,
	CertificateNotFound = 11,
	CertificateAmbiguous = 12,
	CertificateNotBound = 13,
	CertificateNotValid = 14,
	CertificateNotForSigning = 15,
	KeyNotQualified = 16,
	TokenMissing = 17,
	PinIncorrect = 18,
	PinLocked = 19,
	PinUnusable = 20,
	UserCancelled = 21,
	KeyNotFound = 22,
	MechanismUnsupported = 23,
	DeviceError = 24,
	LocalVerificationFailed = 25,
}
