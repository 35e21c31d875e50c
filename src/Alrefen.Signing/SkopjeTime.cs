using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Alrefen.Signing;

/// <summary>
/// <c>requestTimestamp</c> is a human-readable <b>Skopje</b> local time, <c>yyyy-MM-ddTHH:mm:ss</c>.
///
/// <para>Freshness is applied to the <b>instant the string names</b> in the portal's zone,
/// never to the string, and never to its .NET <c>Kind</c>.</para>
/// </summary>
public static class SkopjeTime
{
	/// <summary>
	/// The zone the client and the portal share. Resolved from the <c>Europe/Skopje</c> identifier
	/// where the platform has one, falling back to the Windows identifier <c>Central European Standard Time</c>.
	///
	/// Resolved lazily, on first use.
	/// </summary>
	public static TimeZoneInfo TimeZone => Zone.Value;

	/// <summary>
	/// The default Lazy mode caches a Resolve exception, so once resolution fails, every later use
	/// rethrows it.
	/// </summary>
	private static readonly Lazy<TimeZoneInfo> Zone = new(Resolve);

	/// <summary>
	/// Every instant the string can name. On the autumn fold Skopje's wall clock repeats, so one
	/// reading yields two — and the freshness check has to take the one inside the window, not
	/// fail because the other came an hour later. On the spring gap a reading names no instant
	/// at all.
	/// </summary>
	public static bool TryParse(string value, out IReadOnlyList<DateTimeOffset> instantsUtc)
	{
		instantsUtc = [];
		if (value is null) return false;

		// Exact format only: an offset, a trailing Z or fractional seconds makes parsing fail.
		if (!DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture,
			DateTimeStyles.None, out DateTime local))
			return false;

		// pin the Kind: parsed values can arrive Local or Utc, and neither means what the string says
		local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

		TimeZoneInfo zone = TimeZone;
		// On the spring-forward night the clock jumps from 02:00 to 03:00, so a reading of 02:30
		// names no instant.
		if (zone.IsInvalidTime(local))
			return false;

		// On the autumn fold, 02:30 gives offsets +02:00 and +01:00, that is 00:30Z and 01:30Z.
		TimeSpan[] offsets = zone.IsAmbiguousTime(local)
			? zone.GetAmbiguousTimeOffsets(local)
			: [zone.GetUtcOffset(local)];

		// Distinct guards against the zone reporting the same offset twice, which would make one
		// instant look like two.
		instantsUtc = offsets
			.Select(o => new DateTimeOffset(local, o).ToUniversalTime())
			.Distinct()
			.ToArray();
		return true;
	}

	/// <summary>Renders an instant as a Skopje local timestamp.</summary>
	public static string Format(DateTimeOffset instant) =>
		TimeZoneInfo.ConvertTime(instant, TimeZone).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

	private static TimeZoneInfo Resolve()
	{
		// The IANA identifier is tried first. The Windows identifier is the fallback on systems
		// that only know Windows names.
		foreach (string id in new[] { "Europe/Skopje", "Central European Standard Time" })
		{
			try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
			catch (TimeZoneNotFoundException) { continue; }
			catch (InvalidTimeZoneException) { continue; }
		}

		throw new InvalidOperationException("the Europe/Skopje time zone is not available on this machine");
	}
}
