namespace Alrefen.Bridge.Core.Fiscal;

/// <summary>The outcome classes of a fiscal print attempt.</summary>
public enum FiscalPrintStatus
{
    /// <summary>The receipt printed; the driver returned its fiscal values.</summary>
    Printed,

    /// <summary>
    /// The driver is not ready to print (no device, out of paper, no active
    /// memory, pool under-filled). Retryable, but the cloud's POST-hold and
    /// number-block rules apply.
    /// </summary>
    Unavailable,

    /// <summary>
    /// The driver definitively refused before printing (unsupported cash
    /// register, Z report pending, invalid command). Retryable.
    /// </summary>
    Refused,

    /// <summary>
    /// The driver could not prove whether the device printed (communication
    /// lost). NEVER retryable: a retry could print a second receipt and consume
    /// another fiscal number.
    /// </summary>
    Unknown,
}

/// <summary>
/// The single formal contract between a fiscal device driver and the Alrefen
/// Bridge job queue: either <see cref="Printed"/> with the fiscal data, or one of
/// the three reportable non-print outcomes. Neither the cloud, nor the runner, nor
/// any device package invents a fiscal number.
/// </summary>
/// <param name="Status">The outcome class.</param>
/// <param name="FiscalNo">Full fiscal sequence <c>FRNo-IN</c>; non-null only when printed.</param>
/// <param name="FiscalMemoryNo">Fiscal memory id; non-null only when printed.</param>
/// <param name="DeviceSeq">Device-local fiscal sequence <c>IN</c>; non-null only when printed.</param>
/// <param name="Code">Stable outcome code such as <c>device.refused</c>; null when printed.</param>
/// <param name="Message">Optional operator/log detail; never replaces the reason contract.</param>
public sealed record FiscalPrintOutcome(
    FiscalPrintStatus Status,
    string? FiscalNo,
    string? FiscalMemoryNo,
    int? DeviceSeq,
    string? Code,
    string? Message)
{
    /// <summary>A successful print with the driver-returned fiscal values.</summary>
    public static FiscalPrintOutcome Printed(string fiscalNo, string fiscalMemoryNo, int deviceSeq) =>
        new(FiscalPrintStatus.Printed, fiscalNo, fiscalMemoryNo, deviceSeq, null, null);

    /// <summary>The device is not ready to print; retryable.</summary>
    public static FiscalPrintOutcome Unavailable(string code, string? message = null) =>
        new(FiscalPrintStatus.Unavailable, null, null, null, code, message);

    /// <summary>The device definitively refused before printing; retryable.</summary>
    public static FiscalPrintOutcome Refused(string code, string? message = null) =>
        new(FiscalPrintStatus.Refused, null, null, null, code, message);

    /// <summary>
    /// Communication was lost: the device may have printed. For the bridge queue
    /// this is a reported terminal outcome (job state <c>unknown</c>), NEVER a
    /// silent retry — a second print attempt for the same job could produce a
    /// second receipt and a second fiscal number.
    /// </summary>
    public static FiscalPrintOutcome Unknown(string code, string? message = null) =>
        new(FiscalPrintStatus.Unknown, null, null, null, code, message);
}
