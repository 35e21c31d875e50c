using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrefen.Signing;

/// <summary>
/// The signing contract: which purposes exist, which payload keys each one signs, and which
/// class each one belongs to.
/// </summary>
public static class SigningPurposes
{
    /// <summary>Purpose → the nested object's keys in the order the signer declares them.</summary>
    private static readonly Dictionary<string, string[]> Keys = new(StringComparer.Ordinal)
    {
        ["send"] = ["requestTimestamp", "document"],
        ["storno"] = ["requestTimestamp", "document", "voidReason"],
        ["correction"] = ["requestTimestamp", "document", "correctionReason"],
        ["accept_reject"] = ["requestTimestamp", "euid", "isAccepted", "rejectReasonCode", "comment"],
        ["purchase_vat_totals"] = ["requestTimestamp", "euid", "purchaseVatTotals"],
        ["status"] = ["requestTimestamp", "euid", "dateFrom"],
        ["current_status"] = ["requestTimestamp", "euid"],
        ["changes"] = ["requestTimestamp", "date"],
        ["ids"] = ["requestTimestamp", "dateFrom", "dateTo"],
        ["payload"] = ["requestTimestamp", "euids"],
        ["pdf"] = ["requestTimestamp", "euid"],
        ["asic"] = ["requestTimestamp", "euid"],
    };

    /// <summary>Which purposes are classified as reads.</summary>
    private static readonly HashSet<string> Reads = new(StringComparer.Ordinal)
    {
        "status", "current_status", "changes", "ids", "payload",
        "pdf", "asic",
    };

    /// <summary>
    /// Decisions are absent from Reads, so ClassOf classes them as write.
    /// </summary>
    private static readonly HashSet<string> Decisions = new(StringComparer.Ordinal)
    {
        "accept_reject",
        "purchase_vat_totals",
    };

    /// <summary>Every purpose key the signer declared.</summary>
    public static IReadOnlyCollection<string> All => Keys.Keys;

    public static bool IsDecision(string purpose) => Decisions.Contains(purpose);

    /// <summary>
    /// An unknown purpose is not a read, so ClassOf returns "write" for it. A request naming one
    /// passes the class check in Parse only with class "write".
    /// </summary>
    public static bool IsRead(string purpose) => Reads.Contains(purpose);

    /// <summary>
    /// The exact payload key set for a purpose, or <c>null</c> when the purpose is unknown.
    /// </summary>
    public static IReadOnlyCollection<string>? PayloadKeysFor(string purpose) =>
        Keys.TryGetValue(purpose, out string[]? members) ? members : null;

    /// <summary><c>"read"</c> for queries, otherwise <c>"write"</c>.</summary>
    public static string ClassOf(string purpose) => IsRead(purpose) ? "read" : "write";
}
