/*
 * Maps a document type code to its display name from a fixed table held in memory. A lookup either
 * finds an exact entry or returns null.
 */
using System.Collections.Generic;

namespace Alrefen.Bridge.Core.Signing.Confirmation;

/// <summary>Legal Schema-2.0 document type names (embedded codebook).</summary>
public static class DocumentTypeCodebook
{
    /// <summary>
    /// The ordinal comparer matches keys on their exact characters only. "100" finds an entry,
    /// while "0100" or " 100" does not. The table has 22 entries and is built once, when the class
    /// is first used.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>(System.StringComparer.Ordinal) {
        ["100"] = "Фактура (Општа Фактура)",
        ["110"] = "Книжно одобрение",
        ["120"] = "Книжно задолжение",
        ["130"] = "Авансна фактура",
        ["150"] = "Времена ситуација",
        ["160"] = "Фактура/Испратница",
        ["200"] = "ПНПИ (задржан ДДВ, присилна наплата)",
        ["210"] = "ПНПИ/ДС",
        ["220"] = "Интерна пресметка за промет на добра и услуги",
        ["230"] = "Извештај за трансакции ослободени од обврска за издавање е-фактура",
        ["240"] = "Интерна фактура",
        ["310"] = "Фактура за регистриран готовински промет",
        ["320"] = "Пресметка за промет од автомати",
        ["500"] = "Извештај за извршен увоз",
        ["510"] = "Фактура за промет кон странско лице",
        ["610"] = "Проекти од СЕП",
        ["620"] = "Даночен застапник",
        ["630"] = "Фактури за посебни субјекти",
        ["640"] = "Порамнување за ДДВ",
        ["650"] = "Самофактурирање",
        ["900"] = "Испратница",
        ["910"] = "Повратница",
    };

    /// <summary>
    /// A code that is not in the table yields null rather than an exception, so callers must handle
    /// a missing name.
    /// </summary>
    public static string? NameFor(string docTypeCode) => Names.GetValueOrDefault(docTypeCode);
}
