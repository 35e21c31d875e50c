using System.Globalization;

namespace Alrefen.Bridge.Core.Localization;

public enum Locale { En, Mk }

/// <summary>
/// Any UI language other than Macedonian, invariant included, maps to English.
/// </summary>
public static class LocaleExtensions
{
    /// <summary>Macedonian for a Macedonian UI culture, otherwise English.</summary>
    public static Locale DetectCurrent() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "mk" ? Locale.Mk : Locale.En;
}
