/*
 * Supplies the user-facing texts of the Bridge's signing, pairing, PIN, certificate and
 * automatic-signing screens, its status lines and its tray menu, in two languages chosen at lookup
 * time. A caller passes one of the constants from the nested Keys class, together with a Locale,
 * to Get. Get tries the Macedonian table only for Locale.Mk, then the English table, and finally
 * returns the key string itself. Both tables are static dictionaries built once when the class is
 * first used and shared by every caller. Nothing in this class writes to them after that. Showing
 * a new text therefore takes three matching edits: a key constant, an English entry and a
 * Macedonian entry.
 */
namespace Alrefen.Bridge.Core.Localization;

/// <summary>
/// The dialog strings in English and Macedonian, looked up by key. A Macedonian lookup
/// that has no translation falls back to English; an unknown key is returned as is.
/// </summary>
public static class BridgeStrings
{
    /// <summary>
    /// Resolves a text in at most two dictionary probes and never formats or changes the text it
    /// finds. Three examples: with Locale.Mk, "purpose.send" is found in Mk and returned at once;
    /// with any other locale, "button.ok" skips Mk and returns "OK" from En; "no.such.key" misses
    /// both tables and comes back unchanged. That third case is the only way a missing or
    /// misspelled key shows up, because it is displayed as raw key text instead of failing.
    /// </summary>
    public static string Get(string key, Locale locale)
    {
        // The && short-circuits, so Mk is probed only when the locale is Mk. Every other Locale
        // value goes straight to English. If the Mk probe misses, control falls through to the
        // English lookup below, which is the fallback the summary describes. A null key makes
        // Dictionary.TryGetValue throw ArgumentNullException, so Get does not accept null keys.
        if (locale == Locale.Mk && Mk.TryGetValue(key, out var translated)) return translated;
        // The final fallback returns the key itself, not null or an empty string. Callers can
        // always display the result, and a gap in the tables stays visible. Matching uses
        // StringComparer.Ordinal, so it is exact and case-sensitive, and it is the same on every
        // machine culture: "Button.OK" would miss and be returned as typed.
        return En.TryGetValue(key, out var english) ? english : key;
    }

    /// <summary>
    /// Holds the reference text for every key and backs all non-Mk locales as well as any Mk miss.
    /// The entries use indexer-style initializers, so a key written twice does not throw: the later
    /// assignment silently replaces the earlier one. Declaring the field as IReadOnlyDictionary
    /// keeps this class's callers of Get on a read-only view. Some English values, such as the
    /// buyer tax number label and the pairing hint, deliberately contain Cyrillic terms, so they
    /// are not meant to be pure English.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> En =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["purpose.send"] = "Sending an e-invoice",
            ["purpose.storno"] = "Storno (voiding) an e-invoice",
            ["purpose.correction"] = "Correcting an e-invoice",
            ["purpose.accept_reject"] = "Deciding on a purchase invoice",
            ["purpose.purchase_vat_totals"] = "Purchase VAT totals",
            ["purpose.read"] = "Reading data from e-Faktura",
            ["field.document_type"] = "Document type",
            ["field.document_number"] = "Document number",
            ["field.date"] = "Date",
            ["field.buyer"] = "Buyer",
            ["field.buyer_tax_number"] = "Buyer tax number (ЕДБ)",
            ["field.total"] = "Total",
            ["field.storno_reason"] = "Reason for storno",
            ["field.correction_reason"] = "Reason for correction",
            ["field.decision"] = "Decision",
            ["field.reason"] = "Reason",
            ["field.euid"] = "Document ID (EUID)",
            ["field.date_from"] = "From date",
            ["field.date_to"] = "To date",
            ["field.documents"] = "Documents",
            ["field.reject_reason_code"] = "Reject reason (code)",
            ["field.reject_reason_text"] = "Reject reason (text)",
            ["field.comment"] = "Comment",
            ["field.supplier"] = "Supplier",
            ["field.vat_line_count"] = "VAT lines",
            ["field.vat_line"] = "VAT line",
            ["field.vat_indicator"] = "Purchase indicator",
            ["field.vat_code_rate"] = "VAT code and rate",
            ["field.vat_taxable_base"] = "Taxable base",
            ["field.vat_amount"] = "VAT amount",
            ["field.vat_taxable_total"] = "Total taxable base",
            ["field.vat_total"] = "Total VAT",
            ["dialog.signing.signed_heading"] = "What you are signing (read from the signed data):",
            ["dialog.signing.unsigned_heading"] = "From Alrefen, not signed:",
            ["dialog.signing.unsigned_note"] =
                "This is context sent by Alrefen. It is not part of what you sign and " +
                "Alrefen Bridge cannot verify it. Check it against the invoice.",
            ["decision.accepted"] = "Accepted",
            ["decision.rejected"] = "Rejected",
            ["dialog.signing.title"] = "Confirm signing",
            ["dialog.signing.heading"] = "Check the details below before signing:",
            ["dialog.signing.unparseable"] =
                "Alrefen Bridge could not read what is about to be signed. For your safety, " +
                "decline this request.",
            ["dialog.signing.unparseable_detail"] = "Technical detail",
            ["button.accept"] = "Accept",
            ["button.decline"] = "Decline",
            ["dialog.pairing.code_title"] = "Pair Alrefen Bridge",
            ["dialog.pairing.code_label"] = "Pairing code",
            ["dialog.pairing.code_hint"] =
                "Alrefen ERP: 8 characters, e.g. ABCD-EFGH · Alrefen е-Фактура: 6 digits, e.g. 206 103",
            ["dialog.pairing.code_required"] = "A pairing code is required.",
            ["dialog.pairing.confirm_title"] = "Confirm pairing",
            ["dialog.pairing.heading"] = "Pair Alrefen Bridge with this tenant?",
            ["dialog.pairing.tenant"] = "Tenant",
            ["dialog.pairing.companies"] = "Companies",
            ["dialog.pairing.failed_title"] = "Pairing failed",
            ["button.pair"] = "Pair",
            ["button.continue"] = "Continue",
            ["button.cancel"] = "Cancel",
            ["button.ok"] = "OK",
            ["dialog.pin.title"] = "Enter PIN",
            ["dialog.pin.reason.token_login"] = "Alrefen Bridge needs your PIN to unlock this token.",
            ["dialog.pin.reason.per_signature"] =
                "This certificate requires your PIN for every signature.",
            ["dialog.pin.label"] = "PIN",
            ["dialog.pin.attempt_label"] = "Attempt",
            ["dialog.pin.incorrect"] = "Incorrect PIN. Please try again.",
            ["dialog.pin.count_low"] = "Few PIN attempts remain.",
            ["dialog.pin.final_try"] =
                "This is the last attempt — the token will lock if it is wrong again.",
            ["main.not_paired.heading"] = "Alrefen Bridge is not paired with a Alrefen tenant yet.",
            ["main.not_paired.body"] =
                "Pair this computer once, then choose a certificate for each company that will " +
                "sign production e-invoices.",
            ["button.pair_with_alrefen"] = "Pair with Alrefen",
            ["main.status_label"] = "Status",
            ["main.certificate_label"] = "Certificate",
            ["main.certificate_not_bound"] = "No certificate chosen yet",
            ["main.choose_certificate"] = "Choose certificate…",
            ["main.refresh_tokens"] = "Refresh tokens",
            ["main.refresh_tokens_hint"] =
                "Alrefen Bridge does not watch for a token being inserted or removed; " +
                "use Refresh after connecting one.",
            ["main.certificates_found_label"] = "Certificates found",
            ["tray.open_bridge"] = "Open Alrefen Bridge",
            ["autosign.heading"] = "Automatic signing",
            ["autosign.toggle"] = "Sign automatically without asking",
            ["autosign.server_off"] =
                "Not available: the account owner has not allowed automatic signing for " +
                "this Bridge. The owner can allow it in the Alrefen console.",
            ["autosign.server_checking"] = "Checking with the server...",
            ["autosign.server_unreachable"] =
                "Cannot reach the server to check whether automatic signing is allowed. " +
                "It stays off until the check succeeds.",
            ["autosign.server_allowed"] =
                "Allowed by the account owner. Both the owner and this computer must " +
                "have it on.",
            ["autosign.on_badge"] = "Automatic signing ON",
            ["autosign.warning.title"] = "Turn on automatic signing",
            ["autosign.warning.intro"] = "Read this before you continue. If you turn this on:",
            ["autosign.warning.1"] =
                "Every e-invoice, storno and correction sent through this Bridge will be signed " +
                "with the certificate on this computer without anyone reviewing it.",
            ["autosign.warning.2"] = "The signature is legally binding for the company.",
            ["autosign.warning.3"] =
                "Anyone or any system with API access to this account can then send signed " +
                "documents on the company's behalf.",
            ["autosign.warning.4"] = "A compromised API key or a software bug would produce " +
                "signed documents automatically.",
            ["autosign.warning.5"] = "Turn it on only on a dedicated, secured computer.",
            ["autosign.warning.6"] =
                "You can turn it off at any time here, and the account owner can turn it off " +
                "in the Alrefen console. Reading requests (status, inbox, PDFs) are already " +
                "automatic.",
            ["autosign.warning.7"] =
                "While it is on, the token PIN you type is kept in this computer's memory " +
                "(never written to disk) until Alrefen Bridge restarts, you choose Lock, the " +
                "token is removed, a PIN error occurs, or automatic signing is turned off. " +
                "The token stays unlocked and will not lock after 15 minutes of inactivity.",
            ["autosign.pin_held"] = "PIN held in memory until Bridge restarts",
            ["tray.lock"] = "Lock (forget PIN)",
            ["tray.quit_mac"] = "Quit Alrefen Bridge",
            ["button.add_token_library"] = "Add token library...",
            ["token_library.hint"] =
                "Only needed when your token is not found: choose the PKCS#11 library (.dylib) " +
                "installed by your token software.",
            ["token_library.picker_title"] = "Choose the token's PKCS#11 library",
            ["token_library.added_title"] = "Token library added",
            ["token_library.added"] =
                "Alrefen Bridge will also look for tokens through this library:",
            ["token_library.rejected_title"] = "This token library cannot be used",
            ["token_library.wrong_architecture"] =
                "This library is built for Intel Macs only and cannot be loaded by the Apple " +
                "Silicon version of Alrefen Bridge. Install the current (universal) version of " +
                "your token software, or install the Intel (x64) download of Alrefen Bridge, " +
                "which runs under Rosetta 2.",
            ["token_library.not_a_library"] =
                "This file is not a macOS library (.dylib). Choose the PKCS#11 library " +
                "installed by your token software.",
            ["autosign.understand"] = "I understand and accept these consequences",
            ["autosign.enable"] = "Turn on automatic signing",
            ["autosign.recent.heading"] = "Signed automatically",
            ["autosign.recent.none"] = "Nothing has been signed automatically yet.",
            ["autosign.recent.note"] =
                "Each entry is recorded when the request is approved for automatic signing.",
            ["autodecisions.heading"] = "Automatic signing of decisions and VAT declarations",
            ["autodecisions.toggle"] =
                "Sign accept / reject decisions and purchase VAT totals automatically without asking",
            ["autodecisions.server_off"] =
                "Not available: the account owner has not allowed this for this Bridge. The " +
                "owner can allow it in the Alrefen console. It is a separate switch from " +
                "automatic signing of e-invoices.",
            ["autodecisions.server_checking"] = "Checking with the server...",
            ["autodecisions.server_unreachable"] =
                "Cannot reach the server to check whether this is allowed. It stays off " +
                "until the check succeeds.",
            ["autodecisions.server_allowed"] =
                "Allowed by the account owner. Both the owner and this computer must have " +
                "it on.",
            ["autodecisions.on_badge"] = "Automatic signing of decisions ON",
            ["autodecisions.warning.title"] =
                "Turn on automatic signing of decisions and VAT declarations",
            ["autodecisions.warning.intro"] = "Read this before you continue. If you turn this on:",
            ["autodecisions.warning.1"] =
                "Every accept or reject decision on a purchase invoice and every purchase VAT " +
                "totals declaration sent through this Bridge will be signed with the " +
                "certificate on this computer without anyone reviewing it.",
            ["autodecisions.warning.2"] =
                "The signature is legally binding for the company. A purchase VAT totals " +
                "declaration is a tax declaration in the company's name, and a decision " +
                "cannot be taken back once UJP has it.",
            ["autodecisions.warning.3"] =
                "Anyone or any system with API access to this account can then accept or " +
                "reject purchase invoices and declare VAT on the company's behalf.",
            ["autodecisions.warning.4"] = "A compromised API key or a software bug would " +
                "sign decisions and declarations automatically.",
            ["autodecisions.warning.5"] =
                "This is separate from automatic signing of e-invoices: turning one on does " +
                "not turn the other on.",
            ["autodecisions.warning.6"] =
                "Turn it on only on a dedicated, secured computer. You can turn it off at any " +
                "time here, and the account owner can turn it off in the Alrefen console.",
            ["autodecisions.enable"] = "Turn on automatic signing of decisions",
            ["status.connecting"] = "Alrefen Bridge — connecting…",
            ["status.connected"] = "Alrefen Bridge — connected",
            ["status.connected_long_poll"] = "Alrefen Bridge — connected (polling)",
            ["status.reconnecting"] = "Alrefen Bridge — reconnecting…",
            ["cert_picker.title"] = "Choose a certificate",
            ["cert_picker.heading_prefix"] = "Choose the certificate to use for",
            ["cert_picker.no_candidates"] =
                "No certificates were found on any connected token. Connect or unlock the " +
                "token, then refresh.",
            ["cert_picker.eligible"] = "Eligible for production signing",
            ["cert_picker.not_eligible_hardware"] = "Not eligible: not on a verified hardware token",
            ["cert_picker.not_eligible_qualified"] =
                "Not eligible: not a qualified certificate (QcCompliance/QcSSCD)",
            ["cert_picker.expires_label"] = "Expires",
            ["cert_picker.issued_to_label"] = "Issued to",
            ["cert_picker.key_protection_label"] = "Key protection",
            ["button.select"] = "Select",
            ["button.refresh"] = "Refresh",
            ["cert_confirm.title"] = "Confirm certificate binding",
            ["cert_confirm.heading_prefix"] = "Bind this certificate to",
            ["cert_confirm.warning"] =
                "From now on, Alrefen Bridge will only sign production e-invoices for this " +
                "company with this exact certificate — until you change it here.",
            ["button.bind"] = "Bind certificate",
            ["reg.registered"] = "Registered — activate it in the console",
            ["reg.registering"] = "Registering with Alrefen…",
            ["reg.not_registered"] = "Not registered with Alrefen yet",
            ["reg.token_not_present"] =
                "Not registered yet: connect the token holding this certificate, then press Retry.",
            ["reg.signing_failed"] =
                "Not registered: the certificate key could not be used (PIN cancelled, incorrect or locked).",
            ["reg.rejected"] = "Registration failed",
            ["reg.offline"] = "Registration failed: could not reach Alrefen",
            ["button.retry_registration"] = "Retry",
            ["key_protection.unknown"] = "Unknown",
            ["key_protection.software"] = "Software",
            ["key_protection.platform_tpm"] = "Platform TPM",
            ["key_protection.hardware_token"] = "Hardware token",
        };

    /// <summary>
    /// Holds the Macedonian texts under the same key strings and the same ordinal comparer as En. A
    /// key present here but absent from En still resolves for Locale.Mk, but other locales get the
    /// raw key. A key present in En but missing here silently shows English to Macedonian users.
    /// Keep the two tables in step whenever a key is added, renamed or removed. As in En, a
    /// repeated key overwrites its earlier value without any error.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Mk =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["purpose.send"] = "Испраќање е-фактура",
            ["purpose.storno"] = "Сторно на е-фактура",
            ["purpose.correction"] = "Корекција на е-фактура",
            ["purpose.accept_reject"] = "Одлука за влезна фактура",
            ["purpose.purchase_vat_totals"] = "Вкупни износи на ДДВ (влезни фактури)",
            ["purpose.read"] = "Читање податоци од е-Фактура",
            ["field.document_type"] = "Тип на документ",
            ["field.document_number"] = "Број на документ",
            ["field.date"] = "Датум",
            ["field.buyer"] = "Купувач",
            ["field.buyer_tax_number"] = "ЕДБ на купувачот",
            ["field.total"] = "Вкупен износ",
            ["field.storno_reason"] = "Причина за сторно",
            ["field.correction_reason"] = "Причина за корекција",
            ["field.decision"] = "Одлука",
            ["field.reason"] = "Причина",
            ["field.euid"] = "Број на документ (EUID)",
            ["field.date_from"] = "Од датум",
            ["field.date_to"] = "До датум",
            ["field.documents"] = "Документи",
            ["field.reject_reason_code"] = "Причина за одбивање (код)",
            ["field.reject_reason_text"] = "Причина за одбивање (текст)",
            ["field.comment"] = "Коментар",
            ["field.supplier"] = "Добавувач",
            ["field.vat_line_count"] = "Ставки за ДДВ",
            ["field.vat_line"] = "Ставка за ДДВ",
            ["field.vat_indicator"] = "Индикатор за влезен промет",
            ["field.vat_code_rate"] = "ДДВ-код и стапка",
            ["field.vat_taxable_base"] = "Основа",
            ["field.vat_amount"] = "ДДВ",
            ["field.vat_taxable_total"] = "Вкупна основа",
            ["field.vat_total"] = "Вкупно ДДВ",
            ["dialog.signing.signed_heading"] = "Што потпишувате (прочитано од потпишаните податоци):",
            ["dialog.signing.unsigned_heading"] = "Од Alrefen, не е потпишано:",
            ["dialog.signing.unsigned_note"] =
                "Ова се податоци што ги испраќа Alrefen. Не се дел од она што го потпишувате и " +
                "Alrefen Bridge не може да ги провери. Споредете ги со фактурата.",
            ["decision.accepted"] = "Прифатена",
            ["decision.rejected"] = "Одбиена",
            ["dialog.signing.title"] = "Потврда за потпишување",
            ["dialog.signing.heading"] = "Проверете ги податоците пред да потпишете:",
            ["dialog.signing.unparseable"] =
                "Alrefen Bridge не можеше да ги прочита податоците за потпишување. За ваша " +
                "безбедност, одбијте го ова барање.",
            ["dialog.signing.unparseable_detail"] = "Техничка причина",
            ["button.accept"] = "Прифати",
            ["button.decline"] = "Одбиј",
            ["dialog.pairing.code_title"] = "Поврзување на Alrefen Bridge",
            ["dialog.pairing.code_label"] = "Код за поврзување",
            ["dialog.pairing.code_hint"] =
                "Alrefen ERP: 8 знаци, на пр. ABCD-EFGH · Alrefen е-Фактура: 6 цифри, на пр. 206 103",
            ["dialog.pairing.code_required"] = "Потребен е код за поврзување.",
            ["dialog.pairing.confirm_title"] = "Потврда за поврзување",
            ["dialog.pairing.heading"] = "Да се поврзе Alrefen Bridge со оваа организација?",
            ["dialog.pairing.tenant"] = "Организација",
            ["dialog.pairing.companies"] = "Компании",
            ["dialog.pairing.failed_title"] = "Поврзувањето не успеа",
            ["button.pair"] = "Поврзи",
            ["button.continue"] = "Продолжи",
            ["button.cancel"] = "Откажи",
            ["button.ok"] = "Во ред",
            ["dialog.pin.title"] = "Внесете ПИН",
            ["dialog.pin.reason.token_login"] = "Alrefen Bridge бара ПИН за да го отклучи овој уред.",
            ["dialog.pin.reason.per_signature"] =
                "Овој сертификат бара ПИН за секое потпишување.",
            ["dialog.pin.label"] = "ПИН",
            ["dialog.pin.attempt_label"] = "Обид",
            ["dialog.pin.incorrect"] = "Погрешен ПИН. Обидете се повторно.",
            ["dialog.pin.count_low"] = "Преостануваат малку обиди за ПИН.",
            ["dialog.pin.final_try"] =
                "Ова е последниот обид — уредот ќе се заклучи ако ПИН-от е погрешен уште еднаш.",
            ["main.not_paired.heading"] = "Alrefen Bridge сè уште не е поврзан со организација во Alrefen.",
            ["main.not_paired.body"] =
                "Поврзете го компјутерот еднаш, а потоа изберете сертификат за секоја компанија " +
                "што ќе потпишува е-фактури во продукција.",
            ["button.pair_with_alrefen"] = "Поврзи со Alrefen",
            ["main.status_label"] = "Статус",
            ["main.certificate_label"] = "Сертификат",
            ["main.certificate_not_bound"] = "Сè уште не е избран сертификат",
            ["main.choose_certificate"] = "Избери сертификат…",
            ["main.refresh_tokens"] = "Освежи уреди",
            ["main.refresh_tokens_hint"] =
                "Alrefen Bridge не следи автоматски кога уред се приклучува или отстранува; " +
                "користете „Освежи“ откако ќе го поврзете уредот.",
            ["main.certificates_found_label"] = "Пронајдени сертификати",
            ["tray.open_bridge"] = "Отвори Alrefen Bridge",
            ["autosign.heading"] = "Автоматско потпишување",
            ["autosign.toggle"] = "Потпишувај автоматски без прашање",
            ["autosign.server_off"] =
                "Недостапно: сопственикот на сметката не дозволил автоматско потпишување за " +
                "овој Bridge. Сопственикот може да го дозволи во Alrefen конзолата.",
            ["autosign.server_checking"] = "Проверка кај серверот...",
            ["autosign.server_unreachable"] =
                "Не може да се допре серверот за да се провери дали автоматското потпишување е " +
                "дозволено. Останува исклучено додека проверката не успее.",
            ["autosign.server_allowed"] =
                "Дозволено од сопственикот на сметката. Мора да биде вклучено и кај сопственикот " +
                "и на овој компјутер.",
            ["autosign.on_badge"] = "Автоматско потпишување: ВКЛУЧЕНО",
            ["autosign.warning.title"] = "Вклучување на автоматско потпишување",
            ["autosign.warning.intro"] = "Прочитајте го ова пред да продолжите. Ако го вклучите:",
            ["autosign.warning.1"] =
                "Секоја е-фактура, сторно и корекција испратена преку овој Bridge ќе биде " +
                "потпишана со сертификатот на овој компјутер без никој да ја прегледа.",
            ["autosign.warning.2"] = "Потписот е правно обврзувачки за компанијата.",
            ["autosign.warning.3"] =
                "Секој што има API пристап до оваа сметка, или кој било систем со таков пристап, " +
                "тогаш може да испраќа потпишани документи во име на компанијата.",
            ["autosign.warning.4"] =
                "Компромитиран API клуч или грешка во софтверот би произвеле потпишани документи " +
                "автоматски.",
            ["autosign.warning.5"] = "Вклучете го само на посветен, заштитен компјутер.",
            ["autosign.warning.6"] =
                "Можете да го исклучите во секое време тука, а сопственикот на сметката може да " +
                "го исклучи во Alrefen конзолата. Барањата за читање (статус, прилив, PDF) веќе " +
                "се автоматски.",
            ["autosign.warning.7"] =
                "Додека е вклучено, PIN-от на токенот што го внесувате се чува во меморијата на овој " +
                "компјутер (никогаш не се запишува на диск) сè додека Alrefen Bridge не се рестартира, " +
                "не изберете Заклучи, токенот не се извади, не настане грешка со PIN или автоматското " +
                "потпишување не се исклучи. Токенот останува отклучен и не се заклучува по 15 минути " +
                "неактивност.",
            ["autosign.pin_held"] = "PIN се чува во меморијата до рестарт на Bridge",
            ["tray.lock"] = "Заклучи (заборави го PIN)",
            ["tray.quit_mac"] = "Излези од Alrefen Bridge",
            ["button.add_token_library"] = "Додај библиотека за токен...",
            ["token_library.hint"] =
                "Потребно е само ако токенот не е пронајден: изберете ја PKCS#11 библиотеката (.dylib) што ја инсталира софтверот за токенот.",
            ["token_library.picker_title"] = "Изберете ја PKCS#11 библиотеката за токенот",
            ["token_library.added_title"] = "Библиотеката е додадена",
            ["token_library.added"] =
                "Alrefen Bridge ќе бара токени и преку оваа библиотека:",
            ["token_library.rejected_title"] = "Оваа библиотека не може да се користи",
            ["token_library.wrong_architecture"] =
                "Оваа библиотека е изградена само за Intel Mac и не може да ја вчита верзијата " +
                "на Alrefen Bridge за Apple Silicon. Инсталирајте ја актуелната (universal) верзија " +
                "на софтверот за токенот, или инсталирајте ја Intel (x64) верзијата на Alrefen " +
                "Bridge, која работи преку Rosetta 2.",
            ["token_library.not_a_library"] =
                "Оваа датотека не е macOS библиотека (.dylib). Изберете ја PKCS#11 библиотеката " +
                "што ја инсталира софтверот за токенот.",
            ["autosign.understand"] = "Разбирам и ги прифаќам последиците",
            ["autosign.enable"] = "Вклучи автоматско потпишување",
            ["autosign.recent.heading"] = "Автоматски потпишани",
            ["autosign.recent.none"] = "Сè уште ништо не е автоматски потпишано.",
            ["autosign.recent.note"] =
                "Секој запис се бележи кога барањето ќе биде одобрено за автоматско потпишување.",
            ["autodecisions.heading"] =
                "Автоматско потпишување на одлуки и пријави за ДДВ",
            ["autodecisions.toggle"] =
                "Потпишувај автоматски без прашање одлуки за прифаќање / одбивање и вкупни " +
                "износи на ДДВ (влезни фактури)",
            ["autodecisions.server_off"] =
                "Недостапно: сопственикот на сметката не го дозволил ова за овој Bridge. " +
                "Сопственикот може да го дозволи во Alrefen конзолата. Тоа е посебен прекинувач " +
                "од автоматското потпишување на е-фактури.",
            ["autodecisions.server_checking"] = "Проверка кај серверот...",
            ["autodecisions.server_unreachable"] =
                "Не може да се допре серверот за да се провери дали е дозволено. Останува " +
                "исклучено додека проверката не успее.",
            ["autodecisions.server_allowed"] =
                "Дозволено од сопственикот на сметката. Мора да биде вклучено и кај сопственикот " +
                "и на овој компјутер.",
            ["autodecisions.on_badge"] = "Автоматско потпишување на одлуки: ВКЛУЧЕНО",
            ["autodecisions.warning.title"] =
                "Вклучување на автоматско потпишување на одлуки и пријави за ДДВ",
            ["autodecisions.warning.intro"] =
                "Прочитајте го ова пред да продолжите. Ако го вклучите:",
            ["autodecisions.warning.1"] =
                "Секоја одлука за прифаќање или одбивање на влезна фактура и секоја пријава на " +
                "вкупни износи на ДДВ испратена преку овој Bridge ќе биде потпишана со " +
                "сертификатот на овој компјутер без никој да ја прегледа.",
            ["autodecisions.warning.2"] =
                "Потписот е правно обврзувачки за компанијата. Пријавата на вкупни износи на ДДВ " +
                "е даночна пријава во име на компанијата, а одлуката не може да се повлече " +
                "откако ќе ја добие УЈП.",
            ["autodecisions.warning.3"] =
                "Секој што има API пристап до оваа сметка, или кој било систем со таков пристап, " +
                "тогаш може да прифаќа или одбива влезни фактури и да пријавува ДДВ во име на " +
                "компанијата.",
            ["autodecisions.warning.4"] =
                "Компромитиран API клуч или грешка во софтверот би потпишале одлуки и пријави " +
                "автоматски.",
            ["autodecisions.warning.5"] =
                "Ова е посебно од автоматското потпишување на е-фактури: вклучувањето на едното " +
                "не го вклучува другото.",
            ["autodecisions.warning.6"] =
                "Вклучете го само на посветен, заштитен компјутер. Можете да го исклучите во " +
                "секое време тука, а сопственикот на сметката може да го исклучи во Alrefen " +
                "конзолата.",
            ["autodecisions.enable"] = "Вклучи автоматско потпишување на одлуки",
            ["status.connecting"] = "Alrefen Bridge — поврзување…",
            ["status.connected"] = "Alrefen Bridge — поврзан",
            ["status.connected_long_poll"] = "Alrefen Bridge — поврзан (резервна врска)",
            ["status.reconnecting"] = "Alrefen Bridge — повторно поврзување…",
            ["cert_picker.title"] = "Избор на сертификат",
            ["cert_picker.heading_prefix"] = "Изберете сертификат за",
            ["cert_picker.no_candidates"] =
                "Не е пронајден ниту еден сертификат на поврзан уред. Приклучете или отклучете " +
                "го уредот, па освежете.",
            ["cert_picker.eligible"] = "Може да се користи за потпишување во продукција",
            ["cert_picker.not_eligible_hardware"] =
                "Не може да се користи: не е на проверен хардверски уред",
            ["cert_picker.not_eligible_qualified"] =
                "Не може да се користи: не е квалификуван сертификат (QcCompliance/QcSSCD)",
            ["cert_picker.expires_label"] = "Важи до",
            ["cert_picker.issued_to_label"] = "Издаден на",
            ["cert_picker.key_protection_label"] = "Заштита на клучот",
            ["button.select"] = "Избери",
            ["button.refresh"] = "Освежи",
            ["cert_confirm.title"] = "Потврда за сертификатот",
            ["cert_confirm.heading_prefix"] = "Да се поврзе овој сертификат со",
            ["cert_confirm.warning"] =
                "Отсега, Alrefen Bridge ќе потпишува е-фактури во продукција за оваа компанија " +
                "само со овој сертификат — сè додека не го промените тука.",
            ["button.bind"] = "Поврзи сертификат",
            ["reg.registered"] = "Регистриран — активирајте го во конзолата",
            ["reg.registering"] = "Регистрирање во Alrefen…",
            ["reg.not_registered"] = "Сè уште не е регистриран во Alrefen",
            ["reg.token_not_present"] =
                "Сè уште не е регистриран: приклучете го уредот со овој сертификат, па притиснете „Повтори“.",
            ["reg.signing_failed"] =
                "Не е регистриран: клучот на сертификатот не можеше да се употреби (ПИН е откажан, погрешен или заклучен).",
            ["reg.rejected"] = "Регистрацијата не успеа",
            ["reg.offline"] = "Регистрацијата не успеа: нема врска со Alrefen",
            ["button.retry_registration"] = "Повтори",
            ["key_protection.unknown"] = "Непознато",
            ["key_protection.software"] = "Софтвер",
            ["key_protection.platform_tpm"] = "Платформски TPM",
            ["key_protection.hardware_token"] = "Хардверски уред",
        };

    /// <summary>The lookup keys.</summary>
    public static class Keys
    {
        /// <summary>
        /// Get matches on these string values, not on the constant names. Constants whose names
        /// read differently from their values, such as StatusConnectedWebSocket for
        /// "status.connected" or the MainWindow names for "main." keys, still work as long as the
        /// value matches a table key. These are const fields, so an assembly that references them
        /// copies the value when it is built. If a value changes here, rebuild those callers, or
        /// they keep asking for the old string and get it back unchanged.
        /// </summary>
        public const string PurposeSend = "purpose.send";
        /// <summary>
        /// The six purpose keys title the kind of request being handled: sending, storno,
        /// correction, an accept/reject decision on a purchase invoice, purchase VAT totals, and
        /// reading data. Each text is a complete phrase on its own, so nothing needs to be inserted
        /// into it.
        /// </summary>
        public const string PurposeStorno = "purpose.storno";
        public const string PurposeCorrection = "purpose.correction";
        public const string PurposeAcceptReject = "purpose.accept_reject";
        public const string PurposePurchaseVatTotals = "purpose.purchase_vat_totals";
        public const string PurposeRead = "purpose.read";
        /// <summary>
        /// The field keys are labels for single data items, such as document type, buyer or total.
        /// Only the label passes through Get. Whatever value a caller places beside the label is
        /// not translated or looked up here, so dates, amounts and numbers appear exactly as the
        /// caller formats them.
        /// </summary>
        public const string FieldDocumentType = "field.document_type";
        public const string FieldDocumentNumber = "field.document_number";
        public const string FieldDate = "field.date";
        public const string FieldBuyer = "field.buyer";
        public const string FieldBuyerTaxNumber = "field.buyer_tax_number";
        public const string FieldTotal = "field.total";
        public const string FieldStornoReason = "field.storno_reason";
        public const string FieldCorrectionReason = "field.correction_reason";
        public const string FieldDecision = "field.decision";
        public const string FieldReason = "field.reason";
        public const string FieldEuid = "field.euid";
        public const string FieldDateFrom = "field.date_from";
        public const string FieldDateTo = "field.date_to";
        public const string FieldDocuments = "field.documents";
        public const string FieldRejectReasonCode = "field.reject_reason_code";
        public const string FieldRejectReasonText = "field.reject_reason_text";
        public const string FieldComment = "field.comment";
        public const string FieldSupplier = "field.supplier";
        /// <summary>
        /// None of the VAT line texts has a placeholder. For example, "field.vat_line" is just "VAT
        /// line" or "Ставка за ДДВ", so a caller listing several lines must add any numbering or
        /// amounts itself. The total keys at 511 and 512 are labels separate from the per-line base
        /// and amount labels, so a screen can label sums apart from individual lines.
        /// </summary>
        public const string FieldVatLineCount = "field.vat_line_count";
        public const string FieldVatLine = "field.vat_line";
        public const string FieldVatIndicator = "field.vat_indicator";
        public const string FieldVatCodeRate = "field.vat_code_rate";
        public const string FieldVatTaxableBase = "field.vat_taxable_base";
        public const string FieldVatAmount = "field.vat_amount";
        public const string FieldVatTaxableTotal = "field.vat_taxable_total";
        public const string FieldVatTotal = "field.vat_total";
        /// <summary>
        /// The signed heading introduces data read from the payload being signed. The unsigned
        /// heading and note introduce context that came alongside it. Their texts tell the user
        /// that only the first group is part of the signature and that the second cannot be
        /// verified by the Bridge. Any screen that shows both groups should pair each one with its
        /// matching heading.
        /// </summary>
        public const string DialogSignedHeading = "dialog.signing.signed_heading";
        public const string DialogUnsignedHeading = "dialog.signing.unsigned_heading";
        public const string DialogUnsignedNote = "dialog.signing.unsigned_note";
        /// <summary>
        /// These two keys hold the displayed words for the two possible decision values, accepted
        /// and rejected. The mapping from an actual decision to one of these keys is left to the
        /// caller; Get only turns the chosen key into text.
        /// </summary>
        public const string DecisionAccepted = "decision.accepted";
        public const string DecisionRejected = "decision.rejected";
        public const string DialogSigningTitle = "dialog.signing.title";
        public const string DialogSigningHeading = "dialog.signing.heading";
        /// <summary>
        /// The unparseable texts are for the case where the data to be signed could not be read.
        /// The main message asks the user to decline. The detail key is only a label, "Technical
        /// detail", for whatever explanation a caller shows beside it, so the explanation itself is
        /// not localized by this class.
        /// </summary>
        public const string DialogSigningUnparseable = "dialog.signing.unparseable";
        public const string DialogSigningUnparseableDetail = "dialog.signing.unparseable_detail";
        public const string ButtonAccept = "button.accept";
        public const string ButtonDecline = "button.decline";
        /// <summary>
        /// The pairing keys cover two steps: entering a code (title, label, hint, required message)
        /// and then confirming the tenant and companies before pairing. The hint text describes two
        /// code shapes, eight characters such as ABCD-EFGH and six digits such as 206 103. It is
        /// display text only, and no code format is checked by this class.
        /// </summary>
        public const string DialogPairingCodeTitle = "dialog.pairing.code_title";
        public const string DialogPairingCodeLabel = "dialog.pairing.code_label";
        public const string DialogPairingCodeHint = "dialog.pairing.code_hint";
        public const string DialogPairingCodeRequired = "dialog.pairing.code_required";
        public const string DialogPairingConfirmTitle = "dialog.pairing.confirm_title";
        public const string DialogPairingHeading = "dialog.pairing.heading";
        public const string DialogPairingTenant = "dialog.pairing.tenant";
        public const string DialogPairingCompanies = "dialog.pairing.companies";
        public const string DialogPairingFailedTitle = "dialog.pairing.failed_title";
        /// <summary>
        /// The button captions are shared across dialogs: continue, cancel and OK carry no dialog
        /// prefix, so changing one of these texts changes it on every screen that uses that key.
        /// The pair caption under ButtonPair is separate from the "Pair with Alrefen" caption under
        /// ButtonPairWithAlrefen further down.
        /// </summary>
        public const string ButtonPair = "button.pair";
        public const string ButtonContinue = "button.continue";
        public const string ButtonCancel = "button.cancel";
        public const string ButtonOk = "button.ok";
        /// <summary>
        /// The PIN keys provide the dialog title, two alternative reason lines (token login versus
        /// a PIN required for each signature), the field and attempt labels, and three escalating
        /// messages. Those three are a plain incorrect-PIN message, a warning that few attempts
        /// remain, and a last-attempt warning that the token will lock. The attempt label has no
        /// number in it, so the count is supplied by the caller.
        /// </summary>
        public const string DialogPinTitle = "dialog.pin.title";
        public const string DialogPinReasonTokenLogin = "dialog.pin.reason.token_login";
        public const string DialogPinReasonPerSignature = "dialog.pin.reason.per_signature";
        public const string DialogPinLabel = "dialog.pin.label";
        public const string DialogPinAttemptLabel = "dialog.pin.attempt_label";
        public const string DialogPinIncorrect = "dialog.pin.incorrect";
        public const string DialogPinCountLow = "dialog.pin.count_low";
        public const string DialogPinFinalTry = "dialog.pin.final_try";
        /// <summary>
        /// The main window keys split into a not-paired state (heading, body and the pair button)
        /// and a paired view with status and certificate labels. That view also includes a
        /// not-bound placeholder, a choose action and a token refresh action. The refresh hint text
        /// says that token insertion and removal are not watched, which is why a manual refresh
        /// button exists.
        /// </summary>
        public const string MainWindowNotPairedHeading = "main.not_paired.heading";
        public const string MainWindowNotPairedBody = "main.not_paired.body";
        public const string ButtonPairWithAlrefen = "button.pair_with_alrefen";
        public const string MainWindowStatusLabel = "main.status_label";
        public const string MainWindowCertificateLabel = "main.certificate_label";
        public const string MainWindowCertificateNotBound = "main.certificate_not_bound";
        public const string MainWindowChooseCertificate = "main.choose_certificate";
        public const string MainWindowRefreshTokens = "main.refresh_tokens";
        public const string MainWindowRefreshTokensHint = "main.refresh_tokens_hint";
        public const string MainWindowCertificatesFoundLabel = "main.certificates_found_label";
        public const string TrayOpenBridge = "tray.open_bridge";
        /// <summary>
        /// The autosign server keys give one text for each state of the owner-side permission
        /// check: checking, unreachable, off and allowed. Get does not know which state applies, so
        /// the caller must pick the key. The unreachable and allowed texts promise the user that
        /// signing stays off until a successful check and that both sides must have it on.
        /// </summary>
        public const string AutoSignHeading = "autosign.heading";
        public const string AutoSignToggle = "autosign.toggle";
        public const string AutoSignServerOff = "autosign.server_off";
        public const string AutoSignServerChecking = "autosign.server_checking";
        public const string AutoSignServerUnreachable = "autosign.server_unreachable";
        public const string AutoSignServerAllowed = "autosign.server_allowed";
        public const string AutoSignOnBadge = "autosign.on_badge";
        /// <summary>
        /// The warning texts are stored one item per numbered key, 1 through 7 for automatic
        /// signing. Their order on screen depends on the caller using them in number order. Adding
        /// an item needs a new constant plus entries in both En and Mk; otherwise the raw key
        /// appears. Item 7 describes keeping the PIN in memory and when it is forgotten.
        /// </summary>
        public const string AutoSignWarningTitle = "autosign.warning.title";
        public const string AutoSignWarningIntro = "autosign.warning.intro";
        public const string AutoSignWarning1 = "autosign.warning.1";
        public const string AutoSignWarning2 = "autosign.warning.2";
        public const string AutoSignWarning3 = "autosign.warning.3";
        public const string AutoSignWarning4 = "autosign.warning.4";
        public const string AutoSignWarning5 = "autosign.warning.5";
        public const string AutoSignWarning6 = "autosign.warning.6";
        public const string AutoSignWarning7 = "autosign.warning.7";
        /// <summary>
        /// These three keys label the PIN-held notice and the tray actions. The lock caption tells
        /// the user that locking forgets the PIN, matching the conditions listed in the seventh
        /// autosign warning. TrayQuitMac is a distinct key from the other tray caption, so its text
        /// can differ from the open action.
        /// </summary>
        public const string AutoSignPinHeld = "autosign.pin_held";
        public const string TrayLock = "tray.lock";
        public const string TrayQuitMac = "tray.quit_mac";
        /// <summary>
        /// The token library keys cover adding a PKCS#11 library by hand: the button, hint, picker
        /// title, a success title and message, and two rejection messages. The rejection messages
        /// cover an Intel-only library on the Apple Silicon build and a file that is not a .dylib.
        /// The added message ends with a colon, so the caller appends the library path or name
        /// after it.
        /// </summary>
        public const string ButtonAddTokenLibrary = "button.add_token_library";
        public const string TokenLibraryHint = "token_library.hint";
        public const string TokenLibraryPickerTitle = "token_library.picker_title";
        public const string TokenLibraryAddedTitle = "token_library.added_title";
        public const string TokenLibraryAdded = "token_library.added";
        public const string TokenLibraryRejectedTitle = "token_library.rejected_title";
        public const string TokenLibraryWrongArchitecture = "token_library.wrong_architecture";
        public const string TokenLibraryNotALibrary = "token_library.not_a_library";
        /// <summary>
        /// The understand and enable texts are the confirmation checkbox and the action button of
        /// the autosign warning. The recent keys head a list of automatically signed entries, give
        /// an empty-list message, and explain that each entry is recorded at approval time, not at
        /// signing completion.
        /// </summary>
        public const string AutoSignUnderstand = "autosign.understand";
        public const string AutoSignEnable = "autosign.enable";
        public const string AutoSignRecentHeading = "autosign.recent.heading";
        public const string AutoSignRecentNone = "autosign.recent.none";
        public const string AutoSignRecentNote = "autosign.recent.note";
        /// <summary>
        /// The autodecisions keys mirror the autosign keys under their own prefix, for
        /// accept/reject decisions and purchase VAT totals. Their texts stress that this switch is
        /// separate from automatic signing of e-invoices. The checking and unreachable texts
        /// largely repeat the autosign ones but are kept as separate keys, so the two can be
        /// reworded independently.
        /// </summary>
        public const string AutoDecisionsHeading = "autodecisions.heading";
        public const string AutoDecisionsToggle = "autodecisions.toggle";
        public const string AutoDecisionsServerOff = "autodecisions.server_off";
        public const string AutoDecisionsServerChecking = "autodecisions.server_checking";
        public const string AutoDecisionsServerUnreachable = "autodecisions.server_unreachable";
        public const string AutoDecisionsServerAllowed = "autodecisions.server_allowed";
        public const string AutoDecisionsOnBadge = "autodecisions.on_badge";
        /// <summary>
        /// The autodecisions warnings run 1 through 6, one fewer than the autosign warnings, so
        /// code that loops over both sets cannot assume equal counts. Item 2 adds that a decision
        /// cannot be taken back once UJP has it, and item 5 repeats that the two automatic switches
        /// are independent.
        /// </summary>
        public const string AutoDecisionsWarningTitle = "autodecisions.warning.title";
        public const string AutoDecisionsWarningIntro = "autodecisions.warning.intro";
        public const string AutoDecisionsWarning1 = "autodecisions.warning.1";
        public const string AutoDecisionsWarning2 = "autodecisions.warning.2";
        public const string AutoDecisionsWarning3 = "autodecisions.warning.3";
        public const string AutoDecisionsWarning4 = "autodecisions.warning.4";
        public const string AutoDecisionsWarning5 = "autodecisions.warning.5";
        public const string AutoDecisionsWarning6 = "autodecisions.warning.6";
        public const string AutoDecisionsEnable = "autodecisions.enable";
        /// <summary>
        /// The four status texts each include the product name and a connection state.
        /// StatusConnectedWebSocket resolves "status.connected", while the long-poll variant adds
        /// "(polling)" in English and a different parenthetical in Macedonian. Each status is a
        /// full sentence ready for a tray tooltip or label without further joining.
        /// </summary>
        public const string StatusConnecting = "status.connecting";
        public const string StatusConnectedWebSocket = "status.connected";
        public const string StatusConnectedLongPoll = "status.connected_long_poll";
        public const string StatusReconnecting = "status.reconnecting";
        /// <summary>
        /// The certificate picker keys include a heading prefix that deliberately ends without its
        /// subject, so the caller appends the company name after a space. There is one eligible
        /// text and two not-eligible reasons: the key is not on a verified hardware token, or the
        /// certificate is not qualified (QcCompliance/QcSSCD). The expires, issued-to and
        /// key-protection entries are bare labels for values the caller supplies.
        /// </summary>
        public const string CertPickerTitle = "cert_picker.title";
        public const string CertPickerHeadingPrefix = "cert_picker.heading_prefix";
        public const string CertPickerNoCandidates = "cert_picker.no_candidates";
        public const string CertPickerEligible = "cert_picker.eligible";
        public const string CertPickerNotEligibleHardware = "cert_picker.not_eligible_hardware";
        public const string CertPickerNotEligibleQualified = "cert_picker.not_eligible_qualified";
        public const string CertPickerExpiresLabel = "cert_picker.expires_label";
        public const string CertPickerIssuedToLabel = "cert_picker.issued_to_label";
        public const string CertPickerKeyProtectionLabel = "cert_picker.key_protection_label";
        public const string ButtonSelect = "button.select";
        public const string ButtonRefresh = "button.refresh";
        /// <summary>
        /// The confirmation step after picking a certificate also uses a heading prefix completed
        /// by the caller with the company name. The warning text states that production signing for
        /// that company will then use only this exact certificate. ButtonBind is its own caption,
        /// separate from ButtonSelect in the picker.
        /// </summary>
        public const string CertConfirmTitle = "cert_confirm.title";
        public const string CertConfirmHeadingPrefix = "cert_confirm.heading_prefix";
        public const string CertConfirmWarning = "cert_confirm.warning";
        public const string ButtonBind = "button.bind";
        /// <summary>
        /// The registration keys give one text for each outcome: registered, registering, not
        /// registered, token not present, signing failed, rejected and offline. The
        /// token-not-present text tells the user to press Retry. That is why
        /// ButtonRetryRegistration's text must keep matching the button name quoted inside the
        /// Macedonian message.
        /// </summary>
        public const string RegRegistered = "reg.registered";
        public const string RegRegistering = "reg.registering";
        public const string RegNotRegistered = "reg.not_registered";
        public const string RegTokenNotPresent = "reg.token_not_present";
        public const string RegSigningFailed = "reg.signing_failed";
        public const string RegRejected = "reg.rejected";
        public const string RegOffline = "reg.offline";
        public const string ButtonRetryRegistration = "button.retry_registration";
        /// <summary>
        /// The four key protection texts are display names for the unknown, software, platform TPM
        /// and hardware token levels. The mapping from a certificate's actual protection to one of
        /// these keys belongs to the caller. Passing any other key string shows that string
        /// unchanged, because it misses both tables.
        /// </summary>
        public const string KeyProtectionUnknown = "key_protection.unknown";
        public const string KeyProtectionSoftware = "key_protection.software";
        public const string KeyProtectionPlatformTpm = "key_protection.platform_tpm";
        public const string KeyProtectionHardwareToken = "key_protection.hardware_token";
    }
}
