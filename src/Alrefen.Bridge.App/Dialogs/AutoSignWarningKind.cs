/*
 * Enumerates two warning kinds, Invoices (value 0) and Decisions (value 1).
 */
namespace Alrefen.Bridge.App.Dialogs;

public enum AutoSignWarningKind { Invoices, Decisions }
