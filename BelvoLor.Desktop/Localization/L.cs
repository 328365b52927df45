/*
 * Holds the app's user-visible texts as pairs of German and English literals, and T returns one of
 * each pair by reading IsGerman on every access. IsGerman starts from whether the current UI
 * culture's two-letter language is "de" when the class is first used. After that, SetLanguage is
 * the only member that assigns it. Sentences with variable parts go through F, which formats with
 * Culture, so grouped numbers, dates and times follow de-DE or en-US rather than the machine's
 * regional settings. A set of switch methods turns server keys such as statuses, priorities, event
 * names and handoff reasons into text, each with its own fallback for keys it does not list.
 * LanguageName briefly sets the thread's UI culture to Culture to read a culture's display name,
 * then puts the old one back.
 */
using System;
using System.Globalization;
using BelvoLor.Client.Api;

namespace BelvoLor.Desktop.Localization;

/// <summary>
/// Every string the user sees in the desktop app.
///
/// German or English, following the Windows display language unless
/// <see cref="SetLanguage"/> chooses one explicitly.
///
/// The dynamic parts of every sentence stay together in one call, so both
/// languages can order the words as they please without anyone having to
/// reassemble a sentence in code.
/// </summary>
public static class L
{
    /// <summary>Switches the whole app to German or English.</summary>
    internal static void SetLanguage(string languageCode)
    {
        // Any code that starts with "de", in any letter case, selects German, so "de-AT", "de-CH"
        // and "DE" all count as German. Every other code, including one the app has no texts for,
        // selects English.
        IsGerman = languageCode.StartsWith("de", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only these two cultures are ever used for dates, times and numbers, so an English UI always
    /// formats the US way, even on a British or Swiss machine. GetCultureInfo hands back a cached
    /// read-only instance, so repeated reads cost nothing.
    /// </summary>
    public static CultureInfo Culture =>
        CultureInfo.GetCultureInfo(IsGerman ? "de-DE" : "en-US");

    /// <summary>
    /// Always one of the two codes, never the code passed to SetLanguage. "de-AT" comes back as
    /// "de".
    /// </summary>
    public static string LanguageCode => IsGerman ? "de" : "en";

    // ---- chrome ------------------------------------------------------------

    public static string DemoBadge => T("Demo", "Demo");
    /// <summary>
    /// One label for both directions of the toggle. The text does not depend on the current theme,
    /// and the slash is literal in both languages.
    /// </summary>
    public static string ToggleTheme => T("Hell/Dunkel umschalten", "Toggle light/dark");
    /// <summary>
    /// "Arbeitsbereich" is the German word for workspace in every text of this class, for example
    /// TenantUnavailable, ErrorNoMembership and ErrorTenantSuspended. Changing the term here leaves
    /// those texts with the old word unless they are edited too.
    /// </summary>
    public static string Workspace => T("Arbeitsbereich", "Workspace");

    // ---- sign-in -----------------------------------------------------------

    public static string SignInTitle => T("Anmelden", "Sign in");
    /// <summary>
    /// The product name is written into both literals rather than taken from AboutProduct. Renaming
    /// the product means editing every text that contains it, here and in AccountNotFound,
    /// ErrorOffline and the About texts.
    /// </summary>
    public static string SignInSubtitle =>
        T("Melden Sie sich mit Ihrem BelvoLor-Konto an.", "Sign in with your BelvoLor account.");
    /// <summary>
    /// This is only the label. The message for a bad address is EmailInvalid, which T picks by the
    /// same IsGerman flag, so label and error always share a language.
    /// </summary>
    public static string EmailLabel => T("E-Mail-Adresse", "Email address");
    /// <summary>
    /// Display text only. Nothing in this class compares input against the placeholder, and the
    /// example differs per language only in its domain part.
    /// </summary>
    public static string EmailPlaceholder => T("name@firma.de", "name@company.com");
    /// <summary>
    /// A single word with no argument. It reads IsGerman each time, so a bound value follows the
    /// language only when it is read again.
    /// </summary>
    public static string Continue => T("Weiter", "Continue");
    /// <summary>
    /// Names no length. CodeSent and CodeLengthInvalid are the texts that state six characters, and
    /// both write the 6 as literal text.
    /// </summary>
    public static string CodeLabel => T("Bestätigungscode", "Verification code");
    /// <summary>
    /// Same German and English texts as SignInTitle, but a separate member, so rewording one leaves
    /// the other unchanged.
    /// </summary>
    public static string SignIn => T("Anmelden", "Sign in");
    /// <summary>
    /// ResendIn gives the counting-down form of the same action. This member has no number in it.
    /// </summary>
    public static string ResendCode => T("Code erneut senden", "Resend code");
    /// <summary>
    /// UsePassword and UseCode are the two sides of one switch between sign-in methods. Each names
    /// the method the user would move to, not the one in use.
    /// </summary>
    public static string UsePassword => T("Stattdessen mit Passwort anmelden", "Sign in with password instead");
    public static string UseCode => T("Stattdessen Code per E-Mail erhalten", "Get a code by email instead");
    /// <summary>
    /// A plain label. The matching validation text is PasswordRequired, and the failure text is
    /// PasswordWrong.
    /// </summary>
    public static string PasswordLabel => T("Passwort", "Password");
    /// <summary>
    /// Offers to go back to the email step. The text implies no state, so the same string fits any
    /// later step of sign-in.
    /// </summary>
    public static string OtherEmail => T("Andere E-Mail-Adresse verwenden", "Use a different email address");
    /// <summary>
    /// Heading for the second-factor step. TwoFactorSubtitle, TwoFactorRequired, TwoFactorWrong and
    /// TwoFactorExpired are its other texts.
    /// </summary>
    public static string TwoFactorTitle => T("Zwei-Faktor-Bestätigung", "Two-factor verification");
    /// <summary>
    /// Refers to an authenticator app, not to an email code. The email code has its own texts in
    /// CodeLabel and CodeSent.
    /// </summary>
    public static string TwoFactorSubtitle =>
        T("Geben Sie den Code aus Ihrer Authenticator-App ein.", "Enter the code from your authenticator app.");
    /// <summary>
    /// A checkbox label only. How long trust lasts is not part of any text in this class.
    /// </summary>
    public static string TrustDevice => T("Diesem Gerät vertrauen", "Trust this device");
    /// <summary>
    /// Generic confirm word. Other confirm buttons in this class, such as ConfirmAssign and
    /// AssignOtherConfirm, have their own literals.
    /// </summary>
    public static string Confirm => T("Bestätigen", "Confirm");
    /// <summary>
    /// Heading for the case that DeletionText fills with the date. The heading itself carries no
    /// date.
    /// </summary>
    public static string DeletionTitle => T("Konto zur Löschung vorgemerkt", "Account scheduled for deletion");
    /// <summary>
    /// Same action named in DeletionText, which sends the user to the web app to decide about the
    /// account.
    /// </summary>
    public static string OpenWebApp => T("Web-App öffnen", "Open web app");
    /// <summary>
    /// Generic back word. KnowledgeBackToResults is a longer, separate text for the knowledge
    /// panel.
    /// </summary>
    public static string Back => T("Zurück", "Back");
    /// <summary>
    /// Both languages end with a space and the single ellipsis character rather than three dots,
    /// like the other progress texts in this class.
    /// </summary>
    public static string Restoring => T("Anmeldung wird wiederhergestellt …", "Restoring your session …");
    /// <summary>
    /// Same texts as DictationRetry, but a separate member, so the two can drift apart when edited.
    /// </summary>
    public static string Retry => T("Erneut versuchen", "Try again");

    /// <summary>
    /// The list of identity providers is literal in both sentences. Nothing here derives it from
    /// configuration, so adding or removing a provider means editing both texts.
    /// </summary>
    public static string SsoHint => T(
        "Die Anmeldung über Google, Dratanor oder SAML ist in der Desktop-App noch nicht verfügbar. Bitte verwenden Sie einen E-Mail-Code oder Ihr Passwort.",
        "Signing in with Google, Dratanor or SAML is not yet available in the desktop app. Please use an email code or your password.");

    /// <summary>
    /// The code length is written as 6 in both texts, matching CodeLengthInvalid.
    /// </summary>
    public static string CodeSent(string email, int minutes) => F(
        T("Wir haben einen 6-stelligen Code an {0} gesendet. Er ist {1} Minuten gültig.",
          "We sent a 6-character code to {0}. It is valid for {1} minutes."),
        email, minutes);

    /// <summary>
    /// The seconds go through F with no format, so an int prints as plain digits. For example, 30
    /// gives "Erneut senden in 30 s" or "Resend in 30 s", with the same unit letter in both
    /// languages.
    /// </summary>
    public static string ResendIn(int seconds) => F(
        T("Erneut senden in {0} s", "Resend in {0} s"), seconds);

    /// <summary>
    /// remaining arrives as finished text, so whatever unit and culture the caller used for it
    /// appear unchanged. F adds no number formatting for a string argument.
    /// </summary>
    public static string TwoFactorRemaining(string remaining) => F(
        T("Noch {0} gültig", "Valid for {0}"), remaining);

    /// <summary>
    /// date is a string, so its formatting is the caller's. Culture in F only affects format items
    /// with a format string, and {0} here has none.
    /// </summary>
    public static string DeletionText(string date) => F(
        T("Ihr Konto wird am {0} gelöscht. Ob Sie es behalten möchten, entscheiden Sie in der Web-App.",
          "Your account will be deleted on {0}. You can decide whether to keep it in the web app."),
        date);

    /// <summary>
    /// The five arguments fill {0} to {4} in this order in both languages, so callers must keep the
    /// sign-in email first and the deletion email last.
    /// </summary>
    public static string DemoHint(string email, string code, string password, string twoFactorEmail, string deletionEmail) => F(
        T("Demo-Modus – keine echten Daten. Anmelden mit {0} und Code {1} oder Passwort {2}. Weitere Fälle: {3} (2FA), {4} (Löschung).",
          "Demo mode – no real data. Sign in with {0} and code {1} or password {2}. More cases: {3} (2FA), {4} (deletion)."),
        email, code, password, twoFactorEmail, deletionEmail);

    // ---- sign-in errors ----------------------------------------------------

    public static string EmailInvalid => T("Bitte geben Sie eine gültige E-Mail-Adresse ein.", "Please enter a valid email address.");
    /// <summary>
    /// The 6 is literal. No member of this class counts the characters of a code, so a different
    /// code length needs this text and CodeSent edited together.
    /// </summary>
    public static string CodeLengthInvalid => T("Der Code besteht aus 6 Zeichen.", "The code has 6 characters.");
    /// <summary>
    /// Shown when the password field is empty. PasswordWrong covers a filled but rejected password.
    /// </summary>
    public static string PasswordRequired => T("Bitte geben Sie Ihr Passwort ein.", "Please enter your password.");
    /// <summary>
    /// The empty-field text for the second factor. A rejected code uses TwoFactorWrong instead.
    /// </summary>
    public static string TwoFactorRequired => T("Bitte geben Sie den Bestätigungscode ein.", "Please enter the verification code.");
    /// <summary>
    /// Another text with the product name written into both literals.
    /// </summary>
    public static string AccountNotFound => T(
        "Für diese E-Mail-Adresse gibt es kein BelvoLor-Konto.",
        "There is no BelvoLor account for this email address.");
    /// <summary>
    /// One sentence covers both a wrong and an expired email code. For the second factor,
    /// TwoFactorWrong and TwoFactorExpired keep those two cases apart.
    /// </summary>
    public static string CodeWrong => T("Der Code ist ungültig oder abgelaufen.", "The code is invalid or has expired.");
    /// <summary>
    /// Names address and password together, so the text does not say which of the two was wrong.
    /// </summary>
    public static string PasswordWrong => T("E-Mail-Adresse oder Passwort ist falsch.", "Email address or password is incorrect.");
    /// <summary>
    /// Only for a rejected second-factor code. Running out of time has its own text in
    /// TwoFactorExpired.
    /// </summary>
    public static string TwoFactorWrong => T("Der Bestätigungscode ist ungültig.", "The verification code is invalid.");
    /// <summary>
    /// Asks for a fresh sign-in rather than a new code, unlike CodeWrong, which leaves the user at
    /// the code step.
    /// </summary>
    public static string TwoFactorExpired => T(
        "Die Zeit für die Bestätigung ist abgelaufen. Bitte melden Sie sich erneut an.",
        "The time for verification has expired. Please sign in again.");
    /// <summary>
    /// SessionExpired and SessionRevoked both end with the same request to sign in again. They
    /// differ only in the cause they name.
    /// </summary>
    public static string SessionExpired => T(
        "Ihre Sitzung ist abgelaufen. Bitte melden Sie sich erneut an.",
        "Your session has expired. Please sign in again.");
    /// <summary>
    /// The "for example" makes signing out on another device one possible cause, not the only one.
    /// </summary>
    public static string SessionRevoked => T(
        "Ihre Sitzung wurde beendet, zum Beispiel durch eine Abmeldung auf einem anderen Gerät. Bitte melden Sie sich erneut an.",
        "Your session was ended, for example by signing out on another device. Please sign in again.");
    /// <summary>
    /// Describes a sign-in that worked but could not be stored. The text promises a sign-in on the
    /// next start rather than reporting a failure now.
    /// </summary>
    public static string TokenNotPersisted => T(
        "Ihre Anmeldung konnte nicht gespeichert werden. Beim nächsten Start müssen Sie sich erneut anmelden.",
        "Your sign-in could not be saved. You will have to sign in again next time.");
    /// <summary>
    /// Refers to a workspace chosen earlier. ErrorNoMembership covers an account with no workspace
    /// at all.
    /// </summary>
    public static string TenantUnavailable => T(
        "Der gewählte Arbeitsbereich ist nicht mehr verfügbar.",
        "The selected workspace is no longer available.");
    /// <summary>
    /// Names the product's server and the user's own connection. ErrorTimeout is the text for a
    /// server that is reached but does not answer.
    /// </summary>
    public static string ErrorOffline => T(
        "Der BelvoLor-Server ist nicht erreichbar. Bitte prüfen Sie Ihre Internetverbindung.",
        "The BelvoLor server cannot be reached. Please check your internet connection.");
    /// <summary>
    /// No retry count or delay is part of the text. It simply asks the user to try again.
    /// </summary>
    public static string ErrorTimeout => T(
        "Der Server antwortet nicht. Bitte versuchen Sie es erneut.",
        "The server is not responding. Please try again.");
    /// <summary>
    /// The "few minutes" is literal. No time is computed or passed in.
    /// </summary>
    public static string ErrorMaintenance => T(
        "BelvoLor wird gerade gewartet. Bitte versuchen Sie es in einigen Minuten erneut.",
        "BelvoLor is under maintenance. Please try again in a few minutes.");
    /// <summary>
    /// Account-level text. The per-workspace states are ErrorTenantSuspended and
    /// ErrorTenantReadOnly.
    /// </summary>
    public static string ErrorNoMembership => T(
        "Ihr Konto ist keinem Arbeitsbereich zugeordnet.",
        "Your account does not belong to any workspace.");
    /// <summary>
    /// No reason and no link are built in. ReactivateLink is a separate member with its own
    /// literal.
    /// </summary>
    public static string ErrorTenantSuspended => T("Ihr Arbeitsbereich ist gesperrt.", "Your workspace is suspended.");
    /// <summary>
    /// Read-only at the workspace level, as opposed to ErrorLiteSeat, which is about the user's own
    /// seat.
    /// </summary>
    public static string ErrorTenantReadOnly => T(
        "Ihr Arbeitsbereich ist im Nur-Lese-Modus. Änderungen sind derzeit nicht möglich.",
        "Your workspace is read-only. Changes are currently not possible.");
    /// <summary>
    /// Also the fallback arm of ErrorFeatureNotInPlan, so any feature key that method does not list
    /// ends up with this text.
    /// </summary>
    public static string ErrorNotInPlan => T(
        "Diese Funktion ist in Ihrem Tarif nicht enthalten.",
        "This feature is not included in your plan.");
    /// <summary>
    /// Feature keys not listed here fall back to the generic plan message. Both AI keys share one
    /// text.
    /// </summary>
    public static string ErrorFeatureNotInPlan(string feature) => feature switch
    {
        "tickets" => T("Tickets sind in Ihrem Tarif nicht enthalten.", "Tickets are not included in your plan."),
        "team_chat" => T("Der Team-Chat ist in Ihrem Tarif nicht enthalten.", "The team chat is not included in your plan."),
        "ai_copilot" or "ai_chatbot" => T("Der KI-Assistent ist in Ihrem Tarif nicht enthalten.", "The AI assistant is not included in your plan."),
        _ => ErrorNotInPlan,
    };
    /// <summary>
    /// Names no limit and no number. Which limit was reached is not part of the text.
    /// </summary>
    public static string ErrorPlanLimit => T(
        "Das Limit Ihres Tarifs ist erreicht.",
        "Your plan limit has been reached.");
    /// <summary>
    /// Both languages call this a read-only seat. TeamLiteHint calls the same kind of seat "Lite"
    /// in both languages, so the two texts use different terms.
    /// </summary>
    public static string ErrorLiteSeat => T(
        "Mit Ihrem Nur-Lese-Platz können Sie keine Änderungen vornehmen.",
        "Your read-only seat does not allow changes.");
    /// <summary>
    /// Generic permission text. ErrorTeamForbidden is a channel-specific variant with its own
    /// literal.
    /// </summary>
    public static string ErrorPermission => T("Dafür fehlt Ihnen die Berechtigung.", "You do not have permission to do this.");
    /// <summary>
    /// Used as a general sign-in failure text. The specific cases above, such as CodeWrong and
    /// PasswordWrong, are separate members.
    /// </summary>
    public static string ErrorAuth => T("Die Anmeldung ist fehlgeschlagen.", "Sign-in failed.");
    /// <summary>
    /// The last-resort text. It carries no code or status; ErrorHttp is the variant that includes
    /// one.
    /// </summary>
    public static string ErrorUnexpected => T("Es ist ein unerwarteter Fehler aufgetreten.", "An unexpected error occurred.");
    /// <summary>
    /// Link label only. The target of the link is not part of this class.
    /// </summary>
    public static string BillingLink => T("Tarif ansehen", "View plan");
    /// <summary>
    /// Link label that reads next to ErrorTenantSuspended. Pairing the two is up to the caller.
    /// </summary>
    public static string ReactivateLink => T("Arbeitsbereich reaktivieren", "Reactivate workspace");
    /// <summary>
    /// The seconds are not grouped, e.g. 120 reads "120".
    /// </summary>
    public static string ErrorRateLimited(int seconds) => F(
        T("Zu viele Versuche. Bitte warten Sie {0} Sekunden.", "Too many attempts. Please wait {0} seconds."),
        seconds);
    /// <summary>
    /// The status code is ungrouped, so 503 stays "503" in both languages.
    /// </summary>
    public static string ErrorHttp(int status) => F(
        T("Es ist ein Fehler aufgetreten (HTTP {0}).", "An error occurred (HTTP {0})."),
        status);

    // ---- inbox -------------------------------------------------------------

    public static string FilterHandoff => T("Übergaben", "Handoffs");
    /// <summary>
    /// Same texts as the "open" arm of Status, but a separate literal, so the filter label and the
    /// status label can diverge.
    /// </summary>
    public static string FilterOpen => T("Offen", "Open");
    /// <summary>
    /// Short filter label. FilterMineToolTip gives the longer explanation of the same filter.
    /// </summary>
    public static string FilterMine => T("Meine", "Mine");
    /// <summary>
    /// Tooltip form of FilterMine. InboxEmptyMineHint is the empty-list text for the same filter.
    /// </summary>
    public static string FilterMineToolTip => T("Nur meine Gespräche anzeigen", "Show only my conversations");
    /// <summary>
    /// Label for picking a view. InboxViewText then shows the chosen view with its count.
    /// </summary>
    public static string InboxViewPick => T("Ansicht wählen", "Choose view");
    /// <summary>
    /// Placeholder for the inbox search. InboxEmptySearchHint and InboxClearSearch belong to the
    /// same search.
    /// </summary>
    public static string InboxSearch => T("Gespräche suchen", "Search conversations");
    /// <summary>
    /// No T call: the separator and the number read the same in both languages. The count is
    /// formatted with Culture but without N0, so 1234 stays "1234".
    /// </summary>
    public static string InboxViewText(string view, int total) => F("{0} · {1}", view, total);
    /// <summary>
    /// "All active" filter. InboxShowActive is the button that switches to it from the closed view.
    /// </summary>
    public static string FilterActive => T("Alle aktiv", "All active");
    /// <summary>
    /// Same texts as the "closed" arm of Status and as InboxShowClosed's target view, but each is
    /// its own literal.
    /// </summary>
    public static string FilterClosed => T("Geschlossen", "Closed");
    /// <summary>
    /// Generic paging label. TeamLoadMore and TicketsLoadMore are separate, more specific texts.
    /// </summary>
    public static string LoadMore => T("Mehr laden", "Load more");
    /// <summary>
    /// The base empty-list sentence. The three hints below explain why a list can be empty in a
    /// given state.
    /// </summary>
    public static string InboxEmpty => T("Keine Gespräche in diesem Filter.", "No conversations in this filter.");
    /// <summary>
    /// Names Windows notifications literally. This sentence is only accurate while those
    /// notifications are on; WindowsNotificationsOff covers the other case.
    /// </summary>
    public static string InboxEmptyHint => T(
        "Neue Übergaben erscheinen hier und als Windows-Benachrichtigung.",
        "New handoffs appear here and as a Windows notification.");
    /// <summary>
    /// The hint for an empty result with a search term. It pairs with InboxClearSearch.
    /// </summary>
    public static string InboxEmptySearchHint => T(
        "Prüfen Sie die Schreibweise oder leeren Sie die Suche.",
        "Check the spelling or clear the search.");
    /// <summary>
    /// The hint for an empty result under the "Mine" filter. InboxShowAll leads back out of it.
    /// </summary>
    public static string InboxEmptyMineHint => T(
        "Ihnen ist in dieser Ansicht nichts zugewiesen.",
        "Nothing in this view is assigned to you.");
    /// <summary>
    /// Button that empties the search term; InboxEmptySearchHint names the same step in words.
    /// </summary>
    public static string InboxClearSearch => T("Suche leeren", "Clear search");
    /// <summary>
    /// Leaves the "Mine" filter. German and English both say "show all".
    /// </summary>
    public static string InboxShowAll => T("Alle anzeigen", "Show all");
    /// <summary>
    /// InboxShowClosed and InboxShowActive are the two directions of the active/closed switch.
    /// </summary>
    public static string InboxShowClosed => T("Geschlossene anzeigen", "Show closed");
    public static string InboxShowActive => T("Aktive anzeigen", "Show active");
    /// <summary>
    /// Same single-ellipsis style as Restoring. PreferencesLoading is a longer, separate loading
    /// text.
    /// </summary>
    public static string LoadingPlaceholder => T("Wird geladen …", "Loading …");
    /// <summary>
    /// Label only. The values come from Priority, and PriorityMenu wraps one in "Priority: {0}".
    /// </summary>
    public static string PriorityLabel => T("Priorität", "Priority");

    /// <summary>
    /// A status the app does not know is shown raw. Null matches none of the constants, so it
    /// reaches the default arm and becomes an empty string.
    /// </summary>
    public static string Status(string status) => status switch
    {
        "open" => T("Offen", "Open"),
        "assigned" => T("Zugewiesen", "Assigned"),
        "pending" => T("Wartend", "Pending"),
        "handoff" => T("Übergabe", "Handoff"),
        "resolved" => T("Gelöst", "Resolved"),
        "closed" => T("Geschlossen", "Closed"),
        _ => status ?? string.Empty,
    };

    /// <summary>
    /// Same rule as Status: unknown values are shown as they are, and null becomes empty.
    /// </summary>
    public static string Priority(string priority) => priority switch
    {
        "low" => T("Niedrig", "Low"),
        "normal" => T("Normal", "Normal"),
        "high" => T("Hoch", "High"),
        "urgent" => T("Dringend", "Urgent"),
        _ => priority ?? string.Empty,
    };

    /// <summary>
    /// Same texts as ToastAssignedTitle, kept as two members, so the inbox badge and the toast
    /// title can be worded apart.
    /// </summary>
    public static string AssignedToYou => T("Ihnen zugewiesen", "Assigned to you");
    /// <summary>
    /// The state opposite AssignedTo, which names the person instead.
    /// </summary>
    public static string Unassigned => T("Nicht zugewiesen", "Unassigned");
    /// <summary>
    /// AiActive and AiPaused use "KI" and "AI", the same short forms as BotPrefix.
    /// </summary>
    public static string AiActive => T("KI aktiv", "AI active");
    public static string AiPaused => T("KI pausiert", "AI paused");
    /// <summary>
    /// "Übernehmen" is also the German text of CopilotApply. English says "Take over" here and "Use
    /// it" there, so the two cannot share one member.
    /// </summary>
    public static string TakeOver => T("Übernehmen", "Take over");
    /// <summary>
    /// Turns the conversation back to the AI. AiResumed is the past-tense sentence for the same
    /// event.
    /// </summary>
    public static string ResumeAi => T("An KI zurückgeben", "Hand back to AI");
    /// <summary>
    /// AssignToMeTip adds the key hint "(A)" to the same words. Both are separate literals.
    /// </summary>
    public static string AssignToMe => T("Mir zuweisen", "Assign to me");
    /// <summary>
    /// Same texts as Close and DemoActions' neighbours use "Schließen"/"Close".
    /// CloseConversationTip adds "(E)".
    /// </summary>
    public static string CloseConversation => T("Schließen", "Close");
    /// <summary>
    /// Reopen action. ConversationReopened and ErrorConversationNotClosed are its result and its
    /// conflict texts.
    /// </summary>
    public static string Reopen => T("Wieder öffnen", "Reopen");
    /// <summary>
    /// The confirming answer to ConfirmAssignQuestion. Cancel is the other answer.
    /// </summary>
    public static string ConfirmAssign => T("Ja, mir zuweisen", "Yes, assign to me");
    /// <summary>
    /// Same texts as DictationCancel, but a separate member.
    /// </summary>
    public static string Cancel => T("Abbrechen", "Cancel");
    /// <summary>
    /// Names no person. AssignedTo and ConfirmAssignQuestion are the texts that include a name.
    /// </summary>
    public static string AlreadyTakenOver => T("Dieses Gespräch wurde bereits übernommen.", "This conversation has already been taken over.");
    /// <summary>
    /// Points to Reopen by meaning, not by reference. The word used for the action must be kept in
    /// step with Reopen by hand.
    /// </summary>
    public static string ClosedHint => T(
        "Dieses Gespräch ist geschlossen. Öffnen Sie es wieder, um zu antworten.",
        "This conversation is closed. Reopen it to reply.");

    /// <summary>
    /// name is inserted as given. string.Format treats a null argument as an empty string, so a
    /// null name leaves "Assigned to " with nothing after it.
    /// </summary>
    public static string AssignedTo(string name) => F(T("Zugewiesen an {0}", "Assigned to {0}"), name);
    /// <summary>
    /// The name sits in the middle of the German sentence and after "to" in English. Keeping it as
    /// one format call lets each language place it.
    /// </summary>
    public static string ConfirmAssignQuestion(string name) => F(
        T("Dieses Gespräch ist {0} zugewiesen. Möchten Sie es sich selbst zuweisen?",
          "This conversation is assigned to {0}. Do you want to assign it to yourself?"),
        name);

    // ---- composer ----------------------------------------------------------

    public static string ModeReply => T("Antwort", "Reply");
    /// <summary>
    /// ModeReply and ModeNote are the two composer modes. ModeReplyTip and ModeNoteTip add the key
    /// hints.
    /// </summary>
    public static string ModeNote => T("Interne Notiz", "Internal note");
    /// <summary>
    /// Both texts use an en dash. NoteBadge says the same with a middle dot instead.
    /// </summary>
    public static string NotePlaceholder => T("Interne Notiz – nur für Agenten sichtbar", "Internal note – visible to agents only");
    /// <summary>
    /// The Enter key is written into the tooltip, so a different shortcut means editing both
    /// literals.
    /// </summary>
    public static string SendReply => T("Antwort senden (Enter)", "Send reply (Enter)");
    /// <summary>
    /// Note-mode counterpart of SendReply, with the same Enter hint.
    /// </summary>
    public static string SaveNote => T("Notiz speichern (Enter)", "Save note (Enter)");
    /// <summary>
    /// SendShort and SaveNoteShort are the button captions without the shortcut hint.
    /// </summary>
    public static string SendShort => T("Senden", "Send");
    public static string SaveNoteShort => T("Notiz speichern", "Save note");
    /// <summary>
    /// Short badge for note mode. NotePlaceholder gives the full sentence.
    /// </summary>
    public static string NoteOnlyHint => T("Nur intern", "Internal only");
    /// <summary>
    /// AiActiveHintTitle and AiActiveHintAction form one two-part hint. Each is a full sentence, so
    /// either reads correctly on its own.
    /// </summary>
    public static string AiActiveHintTitle => T("Die KI beantwortet dieses Gespräch noch.", "The AI is still answering this conversation.");
    /// <summary>
    /// Points to TakeOver by meaning. The verb here should match the TakeOver button if that is
    /// reworded.
    /// </summary>
    public static string AiActiveHintAction => T("Übernehmen Sie es, bevor Sie antworten.", "Take it over before you reply.");
    /// <summary>
    /// Short form of PlaceholderHint, without the braces example.
    /// </summary>
    public static string PlaceholderHintShort => T("Platzhalter noch ersetzen", "Replace the placeholder first");
    /// <summary>
    /// The doubled braces are literal text here because this string never goes through F. If it
    /// were ever passed to string.Format as a format, "{{…}}" would come out as "{…}".
    /// </summary>
    public static string PlaceholderHint => T(
        "Der Text enthält noch einen Platzhalter wie {{…}}. Bitte ersetzen Sie ihn vor dem Senden.",
        "The text still contains a placeholder like {{…}}. Please replace it before sending.");

    // ---- conversation ------------------------------------------------------

    public static string NoteBadge => T("Interne Notiz · nur für Agenten sichtbar", "Internal note · visible to agents only");
    /// <summary>
    /// Action label for notes. The German says "Notiz" in full, matching NoteBadge.
    /// </summary>
    public static string DeleteNote => T("Notiz löschen", "Delete note");
    /// <summary>
    /// German says "send again", the same words as ResendCode. English says only "Retry".
    /// </summary>
    public static string RetrySend => T("Erneut senden", "Retry");
    /// <summary>
    /// Status badge for a message that failed. RetrySend is the action beside it.
    /// </summary>
    public static string NotSent => T("Nicht gesendet", "Not sent");
    /// <summary>
    /// name is inserted as given, so a null name becomes empty and the placeholder reads "Reply to
    /// ".
    /// </summary>
    public static string ReplyPlaceholder(string name) => F(T("Antwort an {0}", "Reply to {0}"), name);

    /// <summary>
    /// Today and Yesterday are plain words. Moment, the only date logic in this class, compares
    /// dates itself and does not use them.
    /// </summary>
    public static string Today => T("Heute", "Today");
    /// <summary>
    /// Nothing in this class checks whether a date was yesterday. The caller decides when to show
    /// this word.
    /// </summary>
    public static string Yesterday => T("Gestern", "Yesterday");
    /// <summary>
    /// Heading for the sentences that HandoffReason returns.
    /// </summary>
    public static string HandoffReasonTitle => T("Grund der KI-Übergabe", "AI handoff reason");

    /// <summary>
    /// AgentPrefix and BotPrefix are short sender prefixes. Agent and Bot further down are the
    /// longer sender names.
    /// </summary>
    public static string AgentPrefix => T("Agent", "Agent");
    /// <summary>
    /// "KI" in German and "AI" in English, matching the short form in AiActive and AiPaused.
    /// </summary>
    public static string BotPrefix => T("KI", "AI");

    /// <summary>
    /// Names no person, unlike VisitorTyping, which takes the visitor's name.
    /// </summary>
    public static string ColleagueTyping => T("Jemand aus dem Team schreibt …", "A teammate is typing …");
    /// <summary>
    /// Same ellipsis style as the other progress texts in this class.
    /// </summary>
    public static string AiTyping => T("KI-Assistent schreibt …", "AI assistant is typing …");
    /// <summary>
    /// PresenceOnline and PresenceOffline are also what VisitorPresence returns for "online" and
    /// "offline".
    /// </summary>
    public static string PresenceOnline => T("Online", "Online");
    /// <summary>
    /// Not returned by VisitorPresence, which shows "idle" visitors with VisitorInBackground
    /// instead.
    /// </summary>
    public static string PresenceIdle => T("Inaktiv", "Idle");
    /// <summary>
    /// Same texts as ConnectionOffline and AvailabilityOffline, each its own literal.
    /// </summary>
    public static string PresenceOffline => T("Offline", "Offline");
    /// <summary>
    /// The name comes first in both languages, e.g. "Anna schreibt …".
    /// </summary>
    public static string VisitorTyping(string name) => F(T("{0} schreibt …", "{0} is typing …"), name);
    /// <summary>
    /// preview is inserted after the colon as given. This method neither shortens nor escapes it.
    /// </summary>
    public static string VisitorTypingPreview(string name, string preview) => F(
        T("{0} schreibt: {1}", "{0} is typing: {1}"), name, preview);
    /// <summary>
    /// text is inserted after the colon unchanged. Any date in it was formatted by the caller.
    /// </summary>
    public static string BookingCard(string text) => F(T("Terminbuchung: {0}", "Booking: {0}"), text);

    /// <summary>
    /// The connection texts run from Connected to Offline. None of them carries a count or a time.
    /// </summary>
    public static string ConnectionConnected => T("Verbunden", "Connected");
    /// <summary>
    /// ConnectionConnecting is for the first attempt and ConnectionReconnecting for later ones;
    /// which one applies is the caller's choice.
    /// </summary>
    public static string ConnectionConnecting => T("Verbinde …", "Connecting …");
    public static string ConnectionReconnecting => T("Verbindung wird wiederhergestellt …", "Reconnecting …");
    /// <summary>
    /// Short status word. ErrorMaintenance is the full sentence for the same state.
    /// </summary>
    public static string ConnectionMaintenance => T("Wartung", "Maintenance");
    /// <summary>
    /// Short status word. RealtimeUnavailable explains it and says that the inbox still refreshes.
    /// </summary>
    public static string ConnectionUnavailable => T("Echtzeit nicht verfügbar", "Realtime unavailable");
    /// <summary>
    /// Same texts as PresenceOffline, but a separate literal.
    /// </summary>
    public static string ConnectionOffline => T("Offline", "Offline");

    /// <summary>
    /// States that the inbox is still refreshed regularly. The interval is not part of the text.
    /// </summary>
    public static string RealtimeUnavailable => T(
        "Die Echtzeitverbindung wird vom Server abgelehnt. Das Postfach wird weiterhin regelmäßig aktualisiert.",
        "The server rejects the realtime connection. The inbox is still refreshed regularly.");

    /// <summary>
    /// Heading for the demo actions. The Demo members that follow are menu labels for simulated
    /// events.
    /// </summary>
    public static string DemoActions => T("Demo-Aktionen", "Demo actions");
    /// <summary>
    /// Label for simulating a visitor message. The text names no visitor.
    /// </summary>
    public static string DemoVisitorMessage => T("Besuchernachricht simulieren", "Simulate visitor message");
    /// <summary>
    /// Label for simulating a new AI handoff.
    /// </summary>
    public static string DemoNewHandoff => T("Neue KI-Übergabe simulieren", "Simulate new AI handoff");
    /// <summary>
    /// The pair with DemoSilentColleagueTakeover: this one with a live event, the next one without.
    /// </summary>
    public static string DemoColleagueTakeover => T("Teammitglied übernimmt das Gespräch", "Teammate takes over the conversation");
    /// <summary>
    /// "No live event" is literal text. What the demo does differently is not part of this class.
    /// </summary>
    public static string DemoSilentColleagueTakeover => T(
        "Teammitglied übernimmt unbemerkt (ohne Live-Ereignis)",
        "Teammate takes over unnoticed (no live event)");
    /// <summary>
    /// Label for a simulated AI reply in the conversation.
    /// </summary>
    public static string DemoAiReply => T("KI antwortet im Gespräch", "AI replies in the conversation");
    /// <summary>
    /// Label for a simulated connection drop.
    /// </summary>
    public static string DemoConnectionDrop => T("Verbindungsabbruch simulieren", "Simulate connection drop");

    // ---- files -------------------------------------------------------------

    public static string AttachFile => T("Datei anhängen", "Attach file");
    /// <summary>
    /// Plural title for the file picker, while AttachFile uses the singular.
    /// </summary>
    public static string FileDialogTitle => T("Dateien anhängen", "Attach files");
    /// <summary>
    /// Title of the save dialog. SaveFileAs is the menu entry that leads to it.
    /// </summary>
    public static string SaveFileDialogTitle => T("Datei speichern", "Save file");
    /// <summary>
    /// Files go only with a reply, not with an internal note. NoteOnlyHint is the badge for that
    /// mode.
    /// </summary>
    public static string AttachOnlyInReplies => T(
        "Dateien können nur mit einer Antwort gesendet werden.",
        "Files can only be sent with a reply.");
    /// <summary>
    /// Drop-target label. DropNotSupported is the text for an item that cannot be taken.
    /// </summary>
    public static string DropFilesHere => T("Dateien hier ablegen", "Drop files here");
    /// <summary>
    /// Upload states in order: waiting, delivering, then failed or done. TeamUploadReady is the
    /// team chat's "ready" word.
    /// </summary>
    public static string UploadWaiting => T("Wartet …", "Waiting …");
    public static string UploadDelivering => T("Wird zugestellt …", "Delivering …");
    /// <summary>
    /// The failure word. RetrySend and RemoveUpload are separate actions.
    /// </summary>
    public static string UploadFailed => T("Hochladen fehlgeschlagen", "Upload failed");
    public static string CancelUpload => T("Hochladen abbrechen", "Cancel upload");
    public static string RemoveUpload => T("Entfernen", "Remove");
    /// <summary>
    /// A workspace-level switch. FileTypeNotAllowed and TooManyFiles are per-file limits.
    /// </summary>
    public static string UploadsDisabled => T(
        "Datei-Uploads sind in diesem Arbeitsbereich deaktiviert.",
        "File uploads are disabled in this workspace.");
    /// <summary>
    /// States a mismatch between the file type and the content. How that is detected is not part of
    /// the text.
    /// </summary>
    public static string FileMimeMismatch => T(
        "Der Dateityp passt nicht zum Inhalt der Datei.",
        "The file type does not match the file's content.");
    /// <summary>
    /// Asks the user to save the dragged item as a file first. No file name is passed in.
    /// </summary>
    public static string DropNotSupported => T(
        "Dieses Element kann nicht als Datei gesendet werden. Speichern Sie es zuerst als Datei.",
        "This item cannot be sent as a file. Please save it as a file first.");
    /// <summary>
    /// Same German word as AttachFile's neighbours; English "Open".
    /// </summary>
    public static string OpenFile => T("Öffnen", "Open");
    /// <summary>
    /// Ends with the ellipsis character, like SaveFileDialogTitle's menu entry in dialog-opening
    /// labels.
    /// </summary>
    public static string SaveFileAs => T("Speichern unter …", "Save as …");
    /// <summary>
    /// The text tells the user to save the file and check it before opening. No file type rule is
    /// part of it.
    /// </summary>
    public static string UnsafeFileWarning => T(
        "Aus Sicherheitsgründen wird diese Datei nicht direkt geöffnet. Speichern Sie sie und prüfen Sie sie vor dem Öffnen.",
        "For safety reasons this file is not opened directly. Save it and check it before opening it.");
    /// <summary>
    /// Download counterpart of UploadFailed, as a full sentence.
    /// </summary>
    public static string DownloadFailed => T(
        "Die Datei konnte nicht geladen werden.",
        "The file could not be downloaded.");
    /// <summary>
    /// Asks for another try. No retry happens through this text.
    /// </summary>
    public static string TransferStalled => T(
        "Die Übertragung ist ins Stocken geraten. Bitte versuchen Sie es erneut.",
        "The transfer stalled. Please try again.");
    /// <summary>
    /// Same text in both languages. Only the number changes, formatted without grouping, e.g. 42
    /// gives "42 %".
    /// </summary>
    public static string UploadProgress(int percent) => F("{0} %", percent);
    /// <summary>
    /// Both templates are identical, so the result is the same in either language. The percent is
    /// plain digits with a space before the sign, e.g. "a.pdf" and 42 give "Upload a.pdf: 42 %".
    /// </summary>
    public static string UploadProgressName(string name, int percent) => F(
        T("Upload {0}: {1} %", "Upload {0}: {1} %"), name, percent);
    /// <summary>
    /// German wraps the name in low-high quotes and English in curly double quotes. The name is
    /// inserted as given.
    /// </summary>
    public static string FileTypeNotAllowed(string name) => F(
        T("„{0}“ kann nicht gesendet werden: Dieser Dateityp ist nicht erlaubt.",
          "“{0}” cannot be sent: this file type is not allowed."),
        name);
    /// <summary>
    /// max is ungrouped and always takes the plural, unlike the count methods that have a singular
    /// arm for 1.
    /// </summary>
    public static string TooManyFiles(int max) => F(
        T("Bitte senden Sie höchstens {0} Dateien auf einmal.",
          "Please send at most {0} files at once."),
        max);
    /// <summary>
    /// Same quote styles as FileTypeNotAllowed around the inserted name.
    /// </summary>
    public static string FileSaved(string name) => F(
        T("„{0}“ wurde gespeichert.", "“{0}” was saved."), name);
    /// <summary>
    /// Same ungrouped HTTP status as ErrorHttp.
    /// </summary>
    public static string StorageRejected(int status) => F(
        T("Der Dateispeicher hat die Übertragung abgelehnt (HTTP {0}).",
          "The file storage rejected the transfer (HTTP {0})."),
        status);

    // ---- notifications -----------------------------------------------------

    public static string NotificationsTitle => T("Benachrichtigungen", "Notifications");
    /// <summary>
    /// Empty state for the notification list. UnreadNotifications gives the counting form.
    /// </summary>
    public static string NotificationsEmpty => T("Keine Benachrichtigungen", "No notifications");
    /// <summary>
    /// Action label only. The count of unread items comes from UnreadNotifications.
    /// </summary>
    public static string MarkAllRead => T("Alle als gelesen markieren", "Mark all as read");
    /// <summary>
    /// Names the two places where handoffs still show up. SettingSystemNotifications is the
    /// matching switch.
    /// </summary>
    public static string WindowsNotificationsOff => T(
        "Windows-Benachrichtigungen sind ausgeschaltet. Neue Übergaben werden nur in der Taskleiste und in der App angezeigt.",
        "Windows notifications are turned off. New handoffs are only shown in the taskbar and in the app.");
    /// <summary>
    /// Link label for the Windows settings. No settings path is part of the text.
    /// </summary>
    public static string OpenWindowsSettings => T("Windows-Einstellungen öffnen", "Open Windows settings");
    /// <summary>
    /// Shown when a notification belongs to a workspace other than the current one.
    /// </summary>
    public static string OtherTenantNotification => T(
        "Diese Benachrichtigung gehört zu einem anderen Arbeitsbereich.",
        "This notification belongs to another workspace.");

    /// <summary>
    /// The toast texts have fixed titles and bodies. None of them takes a visitor name or message
    /// text through this class.
    /// </summary>
    public static string ToastHandoffTitle => T("Neue Übergabe", "New handoff");
    /// <summary>
    /// Body text for the handoff toast. It names no conversation.
    /// </summary>
    public static string ToastHandoffBody => T("Ein Gespräch wartet auf Sie.", "A conversation is waiting for you.");
    /// <summary>
    /// Same texts as AssignedToYou, but a separate member.
    /// </summary>
    public static string ToastAssignedTitle => T("Ihnen zugewiesen", "Assigned to you");
    /// <summary>
    /// Body text for the assignment toast.
    /// </summary>
    public static string ToastAssignedBody => T("Ihnen wurde ein Gespräch zugewiesen.", "A conversation was assigned to you.");
    /// <summary>
    /// Title and body for a new message. SettingShowMessageText is the switch about message text in
    /// notifications.
    /// </summary>
    public static string ToastMessageTitle => T("Neue Nachricht", "New message");
    /// <summary>
    /// A fixed sentence that names no conversation.
    /// </summary>
    public static string ToastMessageBody => T(
        "In einem Ihrer Gespräche gibt es eine neue Nachricht.",
        "There is a new message in one of your conversations.");

    /// <summary>
    /// Only exactly 1 takes the singular. 0 and every other value take the plural, e.g. "0 unread
    /// notifications".
    /// </summary>
    public static string UnreadNotifications(int count) => count switch
    {
        1 => T("1 ungelesene Benachrichtigung", "1 unread notification"),
        _ => F(T("{0} ungelesene Benachrichtigungen", "{0} unread notifications"), count),
    };

    /// <summary>
    /// The three switches here sit under the notification settings. Their values are not part of
    /// this class.
    /// </summary>
    public static string SettingSystemNotifications => T("Windows-Benachrichtigungen anzeigen", "Show Windows notifications");
    /// <summary>
    /// Plain switch label. SoundSetting is a separate, more specific sound label.
    /// </summary>
    public static string SettingSound => T("Ton abspielen", "Play a sound");
    /// <summary>
    /// Switch for message text in notifications. The toast bodies above carry no message text
    /// either way.
    /// </summary>
    public static string SettingShowMessageText => T("Nachrichtentext in Benachrichtigungen anzeigen", "Show message text in notifications");

    // ---- knowledge base ---------------------------------------------------

    public static string KnowledgeBase => T("Wissensdatenbank", "Knowledge base");
    /// <summary>
    /// Placeholder for the knowledge search. KnowledgeHint states the two-character minimum.
    /// </summary>
    public static string KnowledgeSearch => T("In der Wissensdatenbank suchen", "Search the knowledge base");
    /// <summary>
    /// KnowledgeArticles and KnowledgeSnippets label the two result groups.
    /// </summary>
    public static string KnowledgeArticles => T("Artikel", "Articles");
    public static string KnowledgeSnippets => T("Snippets", "Snippets");
    /// <summary>
    /// The two-character minimum is literal text. This class does not check the length of a search
    /// term.
    /// </summary>
    public static string KnowledgeHint => T(
        "Suchen Sie mit mindestens zwei Zeichen. Übernommen wird nur in den Entwurf, gesendet wird nichts.",
        "Search with at least two characters. Only the draft is filled, nothing is sent.");
    /// <summary>
    /// Ends with a period, unlike NoResults further down, which has none. The two are separate
    /// literals.
    /// </summary>
    public static string KnowledgeNoResults => T("Keine Treffer.", "No results.");
    /// <summary>
    /// Inserts into the draft only. The hint above promises that nothing is sent.
    /// </summary>
    public static string KnowledgeInsert => T("In den Entwurf übernehmen", "Insert into the draft");
    /// <summary>
    /// Leads back from one entry to the result list.
    /// </summary>
    public static string KnowledgeBackToResults => T("Zurück zu den Treffern", "Back to the results");
    public static string KnowledgeUntitled => T("(ohne Titel)", "(untitled)");
    /// <summary>
    /// Shown for an entry whose text is empty.
    /// </summary>
    public static string KnowledgeEmpty => T("Dieser Eintrag hat keinen Text.", "This entry has no text.");
    /// <summary>
    /// The raw status is passed through ArticleStatus first, so "draft" reads "Entwurf" in German.
    /// An empty or null status reads "unknown" rather than "()".
    /// </summary>
    public static string KnowledgeNotPublished(string status) => F(
        T("Nicht veröffentlicht ({0}) – kann nicht übernommen werden.", "Not published ({0}) – cannot be inserted."),
        ArticleStatus(status));
    /// <summary>
    /// The "possibly internal" is a warning, not a block. Unlike KnowledgeNotPublished and
    /// KnowledgeInactive, it does not say the text cannot be inserted.
    /// </summary>
    public static string KnowledgeInternal => T(
        "Nicht im Hilfe-Portal sichtbar – möglicherweise intern. Bitte prüfen Sie den Text, bevor Sie ihn senden.",
        "Not visible in the help portal – possibly internal. Please check the text before you send it.");
    /// <summary>
    /// The snippet counterpart of KnowledgeNotPublished, without a status value.
    /// </summary>
    public static string KnowledgeInactive => T(
        "Dieses Snippet ist deaktiviert und kann nicht übernommen werden.",
        "This snippet is inactive and cannot be inserted.");
    /// <summary>
    /// Plan text for the knowledge base. It does not go through ErrorFeatureNotInPlan, which has no
    /// knowledge key.
    /// </summary>
    public static string KnowledgeNotInPlan => T(
        "Die Wissensdatenbank ist in Ihrem Tarif nicht enthalten.",
        "The knowledge base is not included in your plan.");
    /// <summary>
    /// Shown when an entry no longer exists.
    /// </summary>
    public static string KnowledgeGone => T("Dieser Eintrag ist nicht mehr vorhanden.", "This entry no longer exists.");
    /// <summary>
    /// Same texts as PreferencesRateLimited and DictationPaused, each its own member. Rewording one
    /// leaves the others unchanged.
    /// </summary>
    public static string KnowledgePaused => T(
        "Zu viele Anfragen. Bitte versuchen Sie es in einem Moment erneut.",
        "Too many requests. Please try again in a moment.");
    /// <summary>
    /// Warns that the snippet search covers only what was loaded. The number loaded is not part of
    /// the text.
    /// </summary>
    public static string KnowledgeSnippetsIncomplete => T(
        "Es wurden nicht alle Snippets geladen; die Suche darin ist unvollständig.",
        "Not all snippets were loaded; searching them is incomplete.");

    /// <summary>
    /// Heading for the source list. KnowledgeSourceName labels each entry.
    /// </summary>
    public static string KnowledgeSources => T("Quellen", "Sources");
    /// <summary>
    /// label is inserted after the colon as given.
    /// </summary>
    public static string KnowledgeSourceName(string label) => F(
        T("Quelle anzeigen: {0}", "Show source: {0}"), label);
    /// <summary>
    /// Singular heading for a single source, next to the plural KnowledgeSources.
    /// </summary>
    public static string KnowledgeSourceTitle => T("Quelle", "Source");

    /// <summary>How sure the retrieval was.</summary>
    public static string KnowledgeConfidence(string value) => value switch
    {
        "high" => T("hoch", "high"),
        "medium" => T("mittel", "medium"),
        "low" => T("niedrig", "low"),
        _ => value,
    };

    /// <summary>The states an article or a snippet can be in.</summary>
    public static string ArticleStatus(string value) => value switch
    {
        "draft" => T("Entwurf", "draft"),
        "archived" => T("archiviert", "archived"),
        "published" => T("veröffentlicht", "published"),
        "" or null => T("unbekannt", "unknown"),
        _ => value,
    };

    /// <summary>
    /// Demo label that locks or unlocks the knowledge base by plan.
    /// </summary>
    public static string DemoToggleKnowledgeBase => T("Wissensdatenbank laut Tarif sperren/freigeben", "Lock/unlock the knowledge base by plan");

    /// <summary>
    /// Demo label that makes the next save of notification settings fail.
    /// </summary>
    public static string DemoFailPreferencesSave => T("Nächstes Speichern der Benachrichtigungseinstellungen schlägt fehl", "Next save of the notification settings fails");
    /// <summary>
    /// Says the change did not reach the server and asks the user to check it, as opposed to
    /// PreferencesRejected, where the server answered no.
    /// </summary>
    public static string PreferencesNotApplied => T("Die Änderung ist auf dem Server nicht angekommen. Bitte prüfen Sie die Einstellung.", "The change did not reach the server. Please check the setting.");
    /// <summary>
    /// The server's refusal of one setting. PreferencesSaveFailed covers the whole save failing.
    /// </summary>
    public static string PreferencesRejected => T("Die Einstellung wurde nicht angenommen.", "The setting was not accepted.");
    /// <summary>
    /// Asks for another try. Nothing is retried through this text.
    /// </summary>
    public static string PreferencesSaveFailed => T("Die Einstellungen konnten nicht gespeichert werden. Bitte versuchen Sie es erneut.", "The settings could not be saved. Please try again.");

    /// <summary>
    /// Same sentence as KnowledgePaused and DictationPaused.
    /// </summary>
    public static string PreferencesRateLimited => T(
        "Zu viele Anfragen. Bitte versuchen Sie es in einem Moment erneut.",
        "Too many requests. Please try again in a moment.");

    // ---- mute and per-event preferences ------------------------------------

    public static string MuteSection => T("Stummschalten", "Mute");
    /// <summary>
    /// Says that even handoffs are silenced while muted. The duration texts follow below.
    /// </summary>
    public static string MuteHint => T(
        "Solange stummgeschaltet ist, erzeugen auch Übergaben keine Benachrichtigung.",
        "While muted, even handoffs create no notification.");
    /// <summary>
    /// The unmuted state. MutedUntil is the muted counterpart.
    /// </summary>
    public static string NotMuted => T("Benachrichtigungen sind eingeschaltet.", "Notifications are on.");
    /// <summary>
    /// Moment compares the calendar date of until and now in their own offsets. On the same date
    /// only the short time appears, e.g. "Muted until 10:00 PM". On another date the abbreviated
    /// weekday comes first, e.g. "Muted until Mon 10:00 PM". Both parts use the app culture.
    /// </summary>
    public static string MutedUntil(DateTimeOffset until, DateTimeOffset now) => F(
        T("Stumm bis {0}", "Muted until {0}"), Moment(until, now));
    /// <summary>
    /// MuteOneHour and MuteFourHours are literal labels. MuteFor wraps one, e.g.
    /// MuteFor(MuteOneHour) gives "Mute: 1 hour". Nothing here turns them into a time span.
    /// </summary>
    public static string MuteOneHour => T("1 Stunde", "1 hour");
    /// <summary>
    /// The hour count is written into both literals, with German "Stunden" and English "hours".
    /// </summary>
    public static string MuteFourHours => T("4 Stunden", "4 hours");
    /// <summary>
    /// Same Moment rule as MutedUntil: the time alone today, the weekday plus the time on any other
    /// date.
    /// </summary>
    public static string MuteUntil(DateTimeOffset until, DateTimeOffset now) => F(
        T("Bis {0}", "Until {0}"), Moment(until, now));
    /// <summary>
    /// duration is finished text. The method adds only the "Mute:" prefix.
    /// </summary>
    public static string MuteFor(string duration) => F(T("Stummschalten: {0}", "Mute: {0}"), duration);
    /// <summary>
    /// Same texts as TeamUnmute, but a separate member.
    /// </summary>
    public static string Unmute => T("Stummschaltung aufheben", "Unmute");

    /// <summary>A time of day, with the weekday in front when it is not today.</summary>
    private static string Moment(DateTimeOffset value, DateTimeOffset now) =>
        value.Date == now.Date
            ? value.ToString("t", Culture)
            : value.ToString("ddd ", Culture) + value.ToString("t", Culture);

    /// <summary>
    /// Heading over the per-event switches whose names come from NotificationEventName.
    /// </summary>
    public static string EventsSection => T("Benachrichtigen bei", "Notify me about");
    /// <summary>
    /// Says switched-off events appear neither in the bell nor as Windows notifications.
    /// </summary>
    public static string EventsHint => T(
        "Ausgeschaltete Ereignisse erscheinen weder in der Glocke noch als Windows-Benachrichtigung.",
        "Events that are switched off appear neither in the bell nor as Windows notifications.");
    /// <summary>
    /// Text for an event key that NotificationEventName does not list and so shows raw.
    /// </summary>
    public static string EventNotSwitchable => T(
        "Dieses Ereignis kennt die App noch nicht; ändern Sie es im Dashboard.",
        "The app does not know this event yet; change it in the dashboard.");
    /// <summary>
    /// Three states: null means the push setting is unknown, not off.
    /// </summary>
    public static string PushState(bool? on) =>
        on switch
        {
            true => T("Browser-Push: an", "Browser push: on"),
            false => T("Browser-Push: aus", "Browser push: off"),
            null => T("Browser-Push: unbekannt", "Browser push: unknown"),
        };

    /// <summary>
    /// An event key the app does not know is shown as the raw key. EventNotSwitchable covers that
    /// case in the UI text.
    /// </summary>
    public static string NotificationEventName(string name) => name switch
    {
        "conversation.assigned_to_me" => T("Mir zugewiesen oder übergeben", "Assigned or handed over to me"),
        "conversation.handoff_received" => T("Neue Übergabe von der KI", "New handoff from the AI"),
        "conversation.unassigned_in_team_inbox" => T("Nicht zugewiesen im Team-Posteingang", "Unassigned in the team inbox"),
        "message.new_in_my_conversation" => T("Neue Nachricht in meinem Gespräch", "New message in my conversation"),
        "mention.in_note" => T("Erwähnung in einer Notiz", "Mention in a note"),
        "ticket.sla_breach_warning" => T("Ticket: SLA-Frist in Gefahr", "Ticket: SLA deadline at risk"),
        "csat.received" => T("Neue Kundenbewertung", "New customer rating"),
        "team.message" => T("Team-Chat", "Team chat"),
        _ => name,
    };

    // ---- quiet hours -------------------------------------------------------

    public static string QuietSection => T("Ruhezeiten", "Quiet hours");
    /// <summary>
    /// Switch for the quiet hours. The fields below are the times and days.
    /// </summary>
    public static string QuietEnabled => T("Ruhezeiten verwenden", "Use quiet hours");
    /// <summary>
    /// QuietFrom and QuietTo label the two time fields. QuietSameTime applies when they are equal.
    /// </summary>
    public static string QuietFrom => T("Von", "From");
    public static string QuietTo => T("Bis", "To");
    /// <summary>
    /// Label for the day selection. DayName gives the day captions.
    /// </summary>
    public static string QuietDays => T("Tage", "Days");
    /// <summary>
    /// Applies the quiet hours. QuietNoDay, QuietInvalidTime and QuietSameTime are the texts for
    /// rejected input.
    /// </summary>
    public static string QuietApply => T("Ruhezeiten übernehmen", "Apply quiet hours");
    /// <summary>
    /// Says that after midnight the next day's weekday counts, and asks the user to select it too.
    /// The weekday check itself is not done here.
    /// </summary>
    public static string QuietOverMidnight => T(
        "Endet am Folgetag. Nach Mitternacht zählt der Wochentag des Folgetags – wählen Sie ihn mit aus.",
        "Ends the next day. After midnight the next day's weekday counts – select it as well.");
    /// <summary>
    /// At least one day must be chosen.
    /// </summary>
    public static string QuietNoDay => T("Bitte wählen Sie mindestens einen Tag.", "Please select at least one day.");
    /// <summary>
    /// HH:MM and the example 22:00 are literal in both languages. No time is parsed here.
    /// </summary>
    public static string QuietInvalidTime => T("Bitte geben Sie die Zeiten als HH:MM ein, z. B. 22:00.", "Please enter the times as HH:MM, e.g. 22:00.");
    /// <summary>
    /// Shown when start and end are the same.
    /// </summary>
    public static string QuietSameTime => T("Beginn und Ende dürfen nicht gleich sein.", "Start and end must differ.");
    /// <summary>
    /// zone is inserted as given, so any zone identifier appears unchanged.
    /// </summary>
    public static string QuietZone(string zone) => F(T("Zeitzone: {0}", "Time zone: {0}"), zone);
    /// <summary>
    /// The stored zone comes first and the local zone second in both languages, each in that
    /// language's quote style.
    /// </summary>
    public static string QuietUnknownZone(string stored, string local) => F(
        T("Die gespeicherte Zeitzone „{0}“ ist unbekannt. Beim Übernehmen wird „{1}“ gesetzt.",
          "The stored time zone “{0}” is unknown. Applying sets “{1}”."),
        stored, local);
    /// <summary>
    /// The weekday comes from the app culture's calendar names, not from a T pair, e.g. Monday
    /// gives "Mo" or "Mon".
    /// </summary>
    public static string DayName(DayOfWeek day) => Culture.DateTimeFormat.GetAbbreviatedDayName(day);

    /// <summary>
    /// Heading for the sound setting. SoundSetting is the switch label inside it.
    /// </summary>
    public static string SoundSection => T("Ton", "Sound");
    /// <summary>
    /// The account-level sound switch. SettingSound above is a separate, shorter label.
    /// </summary>
    public static string SoundSetting => T("Ton bei Windows-Benachrichtigungen", "Sound with Windows notifications");
    /// <summary>
    /// Tells the user that the sound is now kept in the account and was off on this computer.
    /// SoundTurnOff and SoundKeepOn are the two answers.
    /// </summary>
    public static string SoundMovedHint => T(
        "Der Ton wird jetzt in Ihrem Konto gespeichert. Auf diesem Rechner war er bisher ausgeschaltet.",
        "The sound is now stored in your account. On this computer it was switched off so far.");
    /// <summary>
    /// SoundTurnOff and SoundKeepOn answer SoundMovedHint.
    /// </summary>
    public static string SoundTurnOff => T("Ton ausschalten", "Turn the sound off");
    public static string SoundKeepOn => T("Eingeschaltet lassen", "Keep it on");

    /// <summary>
    /// Heading for settings kept only on this computer, unlike those NotificationSettingsHint
    /// describes.
    /// </summary>
    public static string LocalSection => T("Nur auf diesem Rechner", "Only on this computer");

    // ---- account menu -------------------------------------------------------

    public static string NotificationSettings => T("Benachrichtigungseinstellungen", "Notification settings");
    /// <summary>
    /// Short form of NotificationSettings for narrow places.
    /// </summary>
    public static string NotificationSettingsShort => T("Einstellungen", "Settings");
    /// <summary>
    /// Says the settings apply to the account in this workspace, including the dashboard.
    /// </summary>
    public static string NotificationSettingsHint => T(
        "Diese Einstellungen gelten für Ihr Konto in diesem Arbeitsbereich – auch im Dashboard.",
        "These settings apply to your account in this workspace – in the dashboard too.");
    /// <summary>
    /// Same ellipsis style as the other loading texts.
    /// </summary>
    public static string PreferencesLoading => T("Einstellungen werden geladen …", "Loading settings …");
    /// <summary>
    /// German says "load again" and English "Reload".
    /// </summary>
    public static string PreferencesReload => T("Erneut laden", "Reload");
    /// <summary>
    /// Says that nothing was changed when the settings could not be read.
    /// </summary>
    public static string PreferencesUnreadable => T(
        "Die Einstellungen konnten nicht gelesen werden. Es wurde nichts geändert.",
        "The settings could not be read. Nothing was changed.");
    /// <summary>
    /// Label next to the value that Availability returns.
    /// </summary>
    public static string AvailabilityLabel => T("Verfügbarkeit", "Availability");
    /// <summary>
    /// AvailabilityOnline, AvailabilityBusy and AvailabilityOffline are the only values
    /// Availability can return, so AvailabilityHint always quotes one of them.
    /// </summary>
    public static string AvailabilityOnline => T("Online", "Online");
    public static string AvailabilityBusy => T("Beschäftigt", "Busy");
    public static string AvailabilityOffline => T("Offline", "Offline");

    /// <summary>
    /// Everything other than "busy" and "offline", including null and unknown values, is shown as
    /// Online.
    /// </summary>
    public static string Availability(string status) => status switch
    {
        "busy" => AvailabilityBusy,
        "offline" => AvailabilityOffline,
        _ => AvailabilityOnline,
    };

    /// <summary>
    /// The status goes through Availability, so an unknown status is described as Online.
    /// </summary>
    public static string AvailabilityHint(string status) => F(
        T("Sie sind als „{0}“ markiert. Übergaben können Sie trotzdem erreichen.",
          "You are marked as “{0}”. Handoffs may still reach you."),
        Availability(status));

    // ---- canned responses ---------------------------------------------------

    public static string CannedResponses => T("Textbausteine", "Canned responses");
    /// <summary>
    /// Placeholder for the canned-response search. CannedEmpty is its empty state.
    /// </summary>
    public static string CannedSearch => T("Textbaustein suchen", "Search canned responses");
    /// <summary>
    /// Has no period, while some other empty texts in this class end with one.
    /// </summary>
    public static string CannedEmpty => T("Keine Textbausteine gefunden", "No canned responses found");
    /// <summary>
    /// Heading for suggested canned responses, separate from the search results.
    /// </summary>
    public static string CannedSuggestions => T("Textbaustein-Vorschläge", "Canned response suggestions");

    // ---- team chat ----------------------------------------------------------

    public static string TeamSearch => T("Kanäle durchsuchen", "Search channels");
    /// <summary>
    /// TeamSectionGroups and TeamSectionDirect head the two channel groups.
    /// </summary>
    public static string TeamSectionGroups => T("Gruppen", "Groups");
    public static string TeamSectionDirect => T("Direkt", "Direct");
    /// <summary>
    /// TeamEmptyHint and TeamEmptyNoDirectHint are two explanations for an empty list. The caller
    /// picks one.
    /// </summary>
    public static string TeamEmpty => T("Noch keine Kanäle", "No channels yet");
    /// <summary>
    /// Points to direct messages as the way to start.
    /// </summary>
    public static string TeamEmptyHint => T(
        "Schreiben Sie jemandem aus Ihrem Team eine Direktnachricht.",
        "Send someone on your team a direct message.");
    /// <summary>
    /// The hint without a direct-message suggestion.
    /// </summary>
    public static string TeamEmptyNoDirectHint => T(
        "Kanäle, in die Sie aufgenommen werden, erscheinen hier.",
        "Channels you are added to appear here.");
    /// <summary>
    /// Shown when a search matches no channel, as opposed to having no channels at all.
    /// </summary>
    public static string TeamNoMatchHint => T(
        "Kein Kanal passt zu Ihrer Suche.",
        "No channel matches your search.");
    /// <summary>
    /// TeamLoadMore pages the channel list and TeamLoadOlder pages messages within a channel.
    /// </summary>
    public static string TeamLoadMore => T("Weitere Kanäle laden", "Load more channels");
    public static string TeamLoadOlder => T("Ältere Nachrichten laden", "Load older messages");
    /// <summary>
    /// TeamSelect and TeamSelectHint are the empty state of the message pane.
    /// </summary>
    public static string TeamSelect => T("Wählen Sie einen Kanal aus", "Select a channel");
    /// <summary>
    /// German matches NoConversationSelectedHint word for word; English adds "The".
    /// </summary>
    public static string TeamSelectHint => T("Die Nachrichten erscheinen hier.", "The messages will appear here.");
    /// <summary>
    /// Shown for a channel with no messages yet.
    /// </summary>
    public static string TeamNoMessages => T(
        "In diesem Kanal gibt es noch keine Nachrichten.",
        "There are no messages in this channel yet.");
    /// <summary>
    /// Starts a new direct message. TeamDirectSearch and TeamNoPeople belong to the same picker.
    /// </summary>
    public static string TeamNewDirect => T("Neue Direktnachricht", "New direct message");
    public static string TeamDirectSearch => T("Teammitglied suchen", "Search team members");
    public static string TeamNoPeople => T("Keine Teammitglieder gefunden", "No team members found");
    public static string TeamUnknownPerson => T("Unbekannte Person", "Unknown person");
    public static string TeamUnnamedChannel => T("Kanal ohne Namen", "Unnamed channel");
    /// <summary>
    /// The same words that TeamDeleteQuestion quotes as the note left in the channel. Rewording one
    /// means rewording the other.
    /// </summary>
    public static string TeamMessageRemoved => T("Nachricht gelöscht", "Message deleted");
    /// <summary>
    /// Lowercase in both languages.
    /// </summary>
    public static string TeamEdited => T("bearbeitet", "edited");
    /// <summary>
    /// Marks a team message that refers to a customer conversation. TeamOpenConversation opens it.
    /// </summary>
    public static string TeamConversationReference => T(
        "Bezieht sich auf ein Kundengespräch", "Refers to a customer conversation");
    /// <summary>
    /// Singular only for 1. The plural count is not grouped, unlike the team member and unread
    /// counts.
    /// </summary>
    public static string TeamAttachments(int count) => count switch
    {
        1 => T("1 Anhang", "1 attachment"),
        _ => F(T("{0} Anhänge", "{0} attachments"), count),
    };
    /// <summary>
    /// channel is inserted as given. A null name becomes empty under string.Format.
    /// </summary>
    public static string TeamComposerPlaceholder(string channel) => F(
        T("Nachricht an {0}", "Message to {0}"), channel);
    /// <summary>
    /// TeamSend and TeamSaveEdit carry the Enter hint in both languages.
    /// </summary>
    public static string TeamSend => T("Nachricht senden (Enter)", "Send message (Enter)");
    public static string TeamMute => T("Stummschalten", "Mute");
    public static string TeamUnmute => T("Stummschaltung aufheben", "Unmute");
    /// <summary>
    /// TeamMuted and TeamArchived are lowercase tags, unlike the sentence-form TeamArchivedHint.
    /// </summary>
    public static string TeamMuted => T("stumm", "muted");
    public static string TeamArchived => T("archiviert", "archived");
    /// <summary>
    /// Read-only because the channel is archived. ErrorChannelArchived is the text for a send that
    /// was refused for this reason.
    /// </summary>
    public static string TeamArchivedHint => T(
        "Dieser Kanal ist archiviert – Sie können die Nachrichten nur lesen.",
        "This channel is archived – you can only read its messages.");
    /// <summary>
    /// Calls the seat "Lite", while ErrorLiteSeat and ReadOnlySeat call it read-only.
    /// </summary>
    public static string TeamLiteHint => T(
        "Mit einem Lite-Platz können Sie im Team-Chat nur lesen.",
        "With a lite seat you can only read the team chat.");
    /// <summary>
    /// Shown when the user is no longer a member of the channel.
    /// </summary>
    public static string TeamNotMemberAnymore => T(
        "Sie sind nicht mehr Mitglied dieses Kanals.",
        "You are no longer a member of this channel.");
    /// <summary>
    /// Lowercase phrase meant to follow a sender name.
    /// </summary>
    public static string TeamMentionsYou => T("erwähnt Sie", "mentions you");
    /// <summary>
    /// German "Gelesen" is also ReadByVisitor's German text; English says "Seen" here and "Read"
    /// there.
    /// </summary>
    public static string TeamSeen => T("Gelesen", "Seen");
    /// <summary>
    /// Team-chat toast title and body. Like the other toasts, they name no sender and quote no
    /// text.
    /// </summary>
    public static string ToastTeamMessageTitle => T("Neue Team-Nachricht", "New team message");
    /// <summary>
    /// A fixed sentence with no message content.
    /// </summary>
    public static string ToastTeamMessageBody => T(
        "Im Team-Chat gibt es eine neue Nachricht für Sie.",
        "There is a new message for you in the team chat.");
    /// <summary>
    /// Mention toast texts, again without a name.
    /// </summary>
    public static string ToastTeamMentionTitle => T("Sie wurden erwähnt", "You were mentioned");
    /// <summary>
    /// Names no person; "someone" in English.
    /// </summary>
    public static string ToastTeamMentionBody => T(
        "Jemand hat Sie im Team-Chat erwähnt.",
        "Someone mentioned you in the team chat.");
    /// <summary>
    /// DemoTeamDirectMessage and DemoTeamMention simulate the two events that the team-chat toasts
    /// announce.
    /// </summary>
    public static string DemoTeamDirectMessage => T(
        "Teammitglied schreibt mir im Team-Chat",
        "A teammate writes to me in the team chat");
    public static string DemoTeamMention => T(
        "Teammitglied erwähnt mich im Team-Chat",
        "A teammate mentions me in the team chat");
    /// <summary>
    /// Only exactly 1 is singular. N0 groups thousands per language, e.g. 1500 gives "1.500
    /// Mitglieder" or "1,500 members".
    /// </summary>
    public static string TeamMembers(int count) => count switch
    {
        1 => T("1 Mitglied", "1 member"),
        _ => F(T("{0:N0} Mitglieder", "{0:N0} members"), count),
    };
    /// <summary>
    /// Same plural rule as TeamMembers: singular only for exactly 1, grouped digits otherwise.
    /// </summary>
    public static string TeamUnreadRow(int count) => count switch
    {
        1 => T("1 ungelesene Nachricht", "1 unread message"),
        _ => F(T("{0:N0} ungelesene Nachrichten", "{0:N0} unread messages"), count),
    };
    /// <summary>
    /// "is &gt; 0" rejects both null and zero, so an unknown count and a zero count both show just
    /// the section name.
    /// </summary>
    public static string TeamRailToolTip(int? unread) => unread is > 0
        ? F(T("Team: {0:N0} ungelesen", "Team: {0:N0} unread"), unread.Value)
        : SectionTeam;
    /// <summary>
    /// Shown when a send to an archived channel is refused, past tense, unlike TeamArchivedHint.
    /// </summary>
    public static string ErrorChannelArchived => T(
        "Der Kanal wurde archiviert. Nachrichten können nicht mehr gesendet werden.",
        "The channel was archived. Messages can no longer be sent.");
    /// <summary>
    /// Channel-specific permission text. ErrorPermission is the general one.
    /// </summary>
    public static string ErrorTeamForbidden => T(
        "Das ist in diesem Kanal nicht erlaubt.", "This is not allowed in this channel.");
    /// <summary>
    /// Shown when the referenced customer conversation is from another workspace.
    /// </summary>
    public static string ErrorInvalidConversation => T(
        "Das Kundengespräch gehört nicht zu diesem Arbeitsbereich.",
        "The customer conversation does not belong to this workspace.");
    /// <summary>
    /// The 15-minute edit window is literal text. Nothing here computes it.
    /// </summary>
    public static string ErrorMessageNotEditable => T(
        "Diese Nachricht lässt sich nicht mehr ändern. Bearbeiten geht nur in den ersten 15 Minuten.",
        "This message can no longer be changed. Messages can only be edited during the first 15 minutes.");
    /// <summary>
    /// Label for the actions menu of one message.
    /// </summary>
    public static string TeamMessageActions => T("Aktionen für diese Nachricht", "Actions for this message");
    /// <summary>
    /// TeamEditMessage and TeamDeleteMessage are the menu entries. ErrorMessageNotEditable limits
    /// the first.
    /// </summary>
    public static string TeamEditMessage => T("Bearbeiten", "Edit");
    public static string TeamDeleteMessage => T("Löschen", "Delete");
    /// <summary>
    /// Enter and Esc are named literally in both languages.
    /// </summary>
    public static string TeamEditingHint => T(
        "Sie bearbeiten eine Nachricht. Enter speichert, Esc bricht ab.",
        "You are editing a message. Enter saves, Esc cancels.");
    /// <summary>
    /// Carries the same Enter hint as TeamSend.
    /// </summary>
    public static string TeamSaveEdit => T("Änderung speichern (Enter)", "Save change (Enter)");
    /// <summary>
    /// Quotes the TeamMessageRemoved wording in each language's quote style.
    /// </summary>
    public static string TeamDeleteQuestion => T(
        "Möchten Sie diese Nachricht löschen? Im Kanal bleibt der Hinweis „Nachricht gelöscht“.",
        "Do you want to delete this message? The channel keeps the note “Message deleted”.");
    /// <summary>
    /// Heading for the mention suggestions.
    /// </summary>
    public static string TeamMentionSuggestions => T("Personen zum Erwähnen", "People to mention");
    /// <summary>
    /// TeamShareButton through TeamShareSend belong to sharing into the team chat. TeamShared
    /// confirms it.
    /// </summary>
    public static string TeamShareButton => T("Im Team-Chat teilen", "Share in team chat");
    public static string TeamShareChannels => T("Kanal wählen", "Choose a channel");
    public static string TeamShareNote => T("Nachricht dazu (optional)", "Message to go with it (optional)");
    public static string TeamShareSend => T("Teilen", "Share");
    /// <summary>
    /// Shown when no channel accepts the user's messages.
    /// </summary>
    public static string TeamShareEmpty => T(
        "Es gibt keinen Kanal, in dem Sie schreiben können.",
        "There is no channel you can write in.");
    /// <summary>
    /// channel is inserted after the colon as given.
    /// </summary>
    public static string TeamShared(string channel) => F(
        T("Im Team-Chat geteilt: {0}", "Shared in the team chat: {0}"), channel);
    /// <summary>
    /// Opens the conversation that TeamConversationReference points to.
    /// </summary>
    public static string TeamOpenConversation => T("Kundengespräch öffnen", "Open customer conversation");
    /// <summary>
    /// Team-chat upload state, next to the UploadWaiting and UploadDelivering texts.
    /// </summary>
    public static string TeamUploadReady => T("Bereit", "Ready");
    /// <summary>
    /// TeamNewGroup to TeamCreateGroup form the new-channel dialog. Members are optional, as the
    /// label says.
    /// </summary>
    public static string TeamNewGroup => T("Neuer Kanal", "New channel");
    public static string TeamGroupName => T("Name des Kanals", "Channel name");
    public static string TeamGroupMembers => T("Mitglieder auswählen (optional)", "Choose members (optional)");
    public static string TeamCreateGroup => T("Kanal anlegen", "Create channel");
    /// <summary>
    /// Heading of the channel details. TeamManageHint explains who may change them.
    /// </summary>
    public static string TeamDetails => T("Kanaldetails", "Channel details");
    public static string TeamRename => T("Umbenennen", "Rename");
    public static string TeamArchive => T("Archivieren", "Archive");
    public static string TeamRestore => T("Wiederherstellen", "Restore");
    public static string TeamAddMembers => T("Mitglieder hinzufügen", "Add members");
    /// <summary>
    /// TeamOwner and TeamYouOwner share the word for owner. TeamYouOwner joins it with a middle
    /// dot.
    /// </summary>
    public static string TeamOwner => T("Besitzer", "Owner");
    /// <summary>
    /// Same texts as You further down, each its own member.
    /// </summary>
    public static string TeamYou => T("Sie", "You");
    public static string TeamYouOwner => T("Sie · Besitzer", "You · Owner");
    /// <summary>
    /// TeamLeave and TeamLeaveQuestion are the leave action and its confirmation.
    /// </summary>
    public static string TeamLeave => T("Kanal verlassen", "Leave channel");
    /// <summary>
    /// TeamRemoveMember and TeamAddMember put the name first in German and last in English.
    /// </summary>
    public static string TeamRemoveMember(string name) => F(T("{0} entfernen", "Remove {0}"), name);
    public static string TeamAddMember(string name) => F(T("{0} hinzufügen", "Add {0}"), name);
    /// <summary>
    /// The channel name sits in each language's quotes. The text also says the channel leaves the
    /// user's list.
    /// </summary>
    public static string TeamLeaveQuestion(string channel) => F(
        T("Möchten Sie „{0}“ verlassen? Der Kanal verschwindet dann aus Ihrer Liste.",
          "Do you want to leave “{0}”? The channel then disappears from your list."),
        channel);
    /// <summary>
    /// Names renaming, archiving and member management as owner-only.
    /// </summary>
    public static string TeamManageHint => T(
        "Nur Besitzer können den Kanal umbenennen, archivieren und Mitglieder verwalten.",
        "Only owners can rename or archive the channel and manage its members.");
    public static string TeamUnnamedFile => T("Datei ohne Namen", "Unnamed file");
    /// <summary>
    /// Shown for a file that is no longer available.
    /// </summary>
    public static string FileUnavailable => T(
        "Die Datei ist nicht mehr verfügbar.", "The file is no longer available.");
    /// <summary>
    /// The 20 MB limit is literal text in both languages and in ErrorFileTooLarge.
    /// </summary>
    public static string TeamFileTooLarge(string name) => F(
        T("„{0}“ ist größer als 20 MB. Im Team-Chat sind höchstens 20 MB je Datei möglich.",
          "“{0}” is larger than 20 MB. The team chat takes at most 20 MB per file."),
        name);
    /// <summary>
    /// The 20 MB is literal here as in TeamFileTooLarge. No size is checked in this class.
    /// </summary>
    public static string ErrorFileTooLarge => T(
        "Eine Datei ist größer als 20 MB und wurde nicht gesendet.",
        "A file is larger than 20 MB and was not sent.");
    /// <summary>
    /// Asks the user to remove the file and attach it again.
    /// </summary>
    public static string ErrorInvalidAttachment => T(
        "Eine angehängte Datei ist nicht mehr verfügbar. Bitte entfernen Sie sie und hängen Sie sie neu an.",
        "An attached file is no longer available. Please remove it and attach it again.");

    // ---- translation --------------------------------------------------------

    public static string TranslationButton => T("Übersetzung", "Translation");
    /// <summary>
    /// TranslationButton and TranslationAuto are the menu labels. TranslationStateOn and
    /// TranslationStateOff give the state.
    /// </summary>
    public static string TranslationAuto => T("Automatisch übersetzen", "Translate automatically");
    /// <summary>
    /// TranslationStateOn and TranslationStateOff are the first part of TranslationToolTip.
    /// </summary>
    public static string TranslationStateOn => T("Übersetzung an", "Translation on");
    public static string TranslationStateOff => T("Übersetzung aus", "Translation off");

    /// <summary>
    /// A null or empty detected language shows only the on/off state. Otherwise the state and the
    /// detected language are joined with a middle dot.
    /// </summary>
    public static string TranslationToolTip(bool on, string? detected) =>
        string.IsNullOrEmpty(detected)
            ? (on ? TranslationStateOn : TranslationStateOff)
            : F("{0} · {1}", on ? TranslationStateOn : TranslationStateOff, DetectedLanguage(detected));

    /// <summary>Which language the visitor wrote in.</summary>
    public static string DetectedLanguage(string name) => F(
        T("Erkannte Sprache: {0}", "Detected language: {0}"), name);

    /// <summary>
    /// The state before any language was detected. DetectedLanguage fills in a name once there is
    /// one.
    /// </summary>
    public static string LanguageNotDetected => T(
        "Erkannte Sprache: noch keine", "Detected language: none yet");

    /// <summary>
    /// name is inserted as given. LanguageName is one way to get such a name.
    /// </summary>
    public static string PreferredLanguage(string name) => F(
        T("Bevorzugte Sprache: {0}", "Preferred language: {0}"), name);

    /// <summary>
    /// RedetectLanguage and TranslateNow are separate actions in the translation menu.
    /// </summary>
    public static string RedetectLanguage => T("Sprache neu erkennen", "Detect the language again");
    /// <summary>
    /// Translates the history. TranslatedMessages reports the result.
    /// </summary>
    public static string TranslateNow => T("Verlauf jetzt übersetzen", "Translate the history now");

    /// <summary>
    /// Shown when the history translation is asked for while translation is off.
    /// </summary>
    public static string TranslateNowOnlyWhenOn => T(
        "Schalten Sie die Übersetzung ein, um den Verlauf zu übersetzen.",
        "Switch translation on to translate the history.");

    /// <summary>
    /// The arm order matters. 0 and 1 must come before "{ }", which matches any non-null count.
    /// Null means the server gave no count, so a sentence without a number is shown.
    /// </summary>
    public static string TranslatedMessages(int? count) => count switch
    {
        0 => T("Es gab keine Nachricht zu übersetzen.", "There was no message to translate."),
        1 => T("1 Nachricht übersetzt.", "1 message translated."),
        { } => F(T("{0} Nachrichten übersetzt.", "{0} messages translated."), count),
        null => T("Der Verlauf wurde übersetzt.", "The history was translated."),
    };

    /// <summary>
    /// Says the translation is probably still running and the history will reload soon.
    /// </summary>
    public static string TranslateNowStillRunning => T(
        "Die Übersetzung läuft vermutlich noch. Der Verlauf wird gleich neu geladen.",
        "The translation is probably still running. The history will reload in a moment.");

    /// <summary>
    /// Plan text for translating the history. It does not go through ErrorFeatureNotInPlan.
    /// </summary>
    public static string TranslateNowNotInPlan => T(
        "Das nachträgliche Übersetzen ist in Ihrem Tarif nicht enthalten.",
        "Translating the history is not included in your plan.");

    /// <summary>
    /// Tag for a translated message. TranslatedFrom adds the source language.
    /// </summary>
    public static string Translated => T("Übersetzt", "Translated");

    /// <summary>
    /// language is inserted as given.
    /// </summary>
    public static string TranslatedFrom(string language) => F(
        T("Übersetzt aus: {0}", "Translated from: {0}"), language);

    /// <summary>
    /// TranslationShowingOriginal is a state tag, while ShowOriginal and ShowTranslation are the
    /// toggle actions.
    /// </summary>
    public static string TranslationShowingOriginal => T("Original", "Original");
    public static string ShowOriginal => T("Original anzeigen", "Show original");
    public static string ShowTranslation => T("Übersetzung anzeigen", "Show translation");
    /// <summary>
    /// Per-message failure tag. VisitorTranslationFailed is about the visitor's side.
    /// </summary>
    public static string TranslationFailed => T("Übersetzung fehlgeschlagen", "Translation failed");

    /// <summary>
    /// The failure for the text meant for the visitor.
    /// </summary>
    public static string VisitorTranslationFailed => T(
        "Die Übersetzung für den Besucher ist fehlgeschlagen.",
        "The translation for the visitor failed.");

    /// <summary>
    /// ErrorTranslationUnavailable, ErrorFetchFailed and ErrorUpdateFailed are three separate
    /// translation errors.
    /// </summary>
    public static string ErrorTranslationUnavailable => T(
        "Die Übersetzung ist gerade nicht verfügbar.",
        "Translation is not available right now.");

    /// <summary>
    /// Shown when the history could not be fetched for translation.
    /// </summary>
    public static string ErrorFetchFailed => T(
        "Der Verlauf konnte für die Übersetzung nicht geladen werden.",
        "The history could not be loaded for the translation.");

    /// <summary>
    /// A general "change not saved" text with no subject, so it fits more than one setting.
    /// </summary>
    public static string ErrorUpdateFailed => T(
        "Die Änderung konnte nicht gespeichert werden.",
        "The change could not be saved.");

    /// <summary>
    /// The German uses the female form of visitor, the English a neutral "A visitor".
    /// </summary>
    public static string DemoFrenchVisitor => T(
        "Besucherin schreibt auf Französisch", "A visitor writes in French");
    /// <summary>
    /// The failing variant of DemoFrenchVisitor.
    /// </summary>
    public static string DemoFrenchVisitorFails => T(
        "Besucherin schreibt auf Französisch (Übersetzung schlägt fehl)",
        "A visitor writes in French (translation fails)");

    /// <summary>
    /// Demo label that locks or unlocks history translation by plan.
    /// </summary>
    public static string DemoToggleTranslateNow => T(
        "Verlauf übersetzen laut Tarif sperren/freigeben", "Lock/unlock translating the history by plan");

    // ---- reactions ----------------------------------------------------------

    public static string React => T("Reagieren", "React");
    /// <summary>
    /// Reminds the agent that reactions are visible to the visitor.
    /// </summary>
    public static string ReactHint => T(
        "Reagieren – für den Besucher sichtbar", "React – visible to the visitor");
    /// <summary>
    /// Appended as the third part of ReactionChip when the reaction is the user's own.
    /// </summary>
    public static string ReactionYours => T("Ihre Reaktion", "Your reaction");
    /// <summary>
    /// German matches TeamSeen; English says "Read".
    /// </summary>
    public static string ReadByVisitor => T("Gelesen", "Read");

    /// <summary>
    /// Plan text for reactions.
    /// </summary>
    public static string ReactionsNotInPlan => T(
        "Reaktionen sind in Ihrem Tarif nicht enthalten.",
        "Reactions are not included in your plan.");

    /// <summary>
    /// DemoVisitorReaction and DemoVisitorRead simulate the visitor side of reactions and read
    /// receipts.
    /// </summary>
    public static string DemoVisitorReaction => T(
        "Besucher reagiert auf die letzte Antwort",
        "The visitor reacts to the latest reply");
    /// <summary>
    /// Plural in both languages: the visitors read the replies.
    /// </summary>
    public static string DemoVisitorRead => T(
        "Besucher lesen die Antworten", "The visitors read the replies");
    /// <summary>
    /// Demo label that locks or unlocks reactions by plan.
    /// </summary>
    public static string DemoToggleReactions => T(
        "Reaktionen laut Tarif sperren/freigeben", "Lock/unlock reactions by plan");

    /// <summary>The six reactions, in the fixed order of the set.</summary>
    public static string ReactionName(string key) => key switch
    {
        "thumbsup" => T("Daumen hoch", "Thumbs up"),
        "heart" => T("Herz", "Heart"),
        "laugh" => T("Lachen", "Laugh"),
        "wow" => T("Staunen", "Wow"),
        "sad" => T("Traurig", "Sad"),
        "clap" => T("Applaus", "Clap"),
        _ => key,
    };

    /// <summary>
    /// Built by interpolation rather than F, so the count uses the thread culture. For an int that
    /// makes no difference. Example: "Heart, 3, Your reaction". The commas keep the chip readable
    /// for screen readers.
    /// </summary>
    public static string ReactionChip(string key, int count, bool mine) => mine
        ? $"{ReactionName(key)}, {count}, {ReactionYours}"
        : $"{ReactionName(key)}, {count}";

    /// <summary>
    /// A language's name in the app's language; an unknown code is returned
    /// as it is.
    ///
    /// DisplayName follows the current UI culture, so that is switched to the
    /// app's culture for the duration of one call.
    /// </summary>
    public static string LanguageName(string code)
    {
        // Declared outside the try, so the looked-up culture is still in scope after the catch.
        CultureInfo culture;
        try
        {
            // predefinedOnly keeps the lookup to cultures the system knows, so an unknown code
            // throws here rather than producing a made-up culture. The catch turns that into the
            // code itself, e.g. "xx" is shown as "xx".
            culture = CultureInfo.GetCultureInfo(code, predefinedOnly: true);
        }
        catch (CultureNotFoundException)
        {
            // Returning here skips the UI-culture switch below, so an unknown code never touches
            // CurrentUICulture.
            return code;
        }

        // DisplayName is worded in CurrentUICulture, not in the culture being named. The app
        // culture is set for just this read, so "fr" becomes "Französisch" in German and "French"
        // in English.
        var before = CultureInfo.CurrentUICulture;
        // Culture returns a cached read-only instance, so this assignment does not build a new
        // culture. The switch lasts until the finally below.
        CultureInfo.CurrentUICulture = Culture;
        // The try starts after the assignment, so the finally restores only a switch that has
        // actually happened.
        try
        {
            // The exact words, including any region part for codes such as "fr-CA", come from the
            // runtime's culture data, not from this class.
            return culture.DisplayName;
        }
        finally
        {
            // The finally restores the caller's UI culture even if DisplayName throws.
            // CurrentUICulture belongs to the current thread or async flow, so other threads never
            // see the switch.
            CultureInfo.CurrentUICulture = before;
        }
    }

    // ---- tickets ------------------------------------------------------------

    public static string TicketsTitle => T("Tickets", "Tickets");

    /// <summary>
    /// Only a positive open count gets the detailed text. Null or zero falls back to the plain
    /// section name. The suffix is added only for a positive assigned count. For example, open 5
    /// and assigned 2 gives "Tickets: 5 open, 2 of them assigned to you". When exactly one ticket
    /// is open and it is the user's, the count is dropped: "Tickets: 1 open, assigned to you".
    /// </summary>
    public static string TicketsRailToolTip(int? open, int? assignedToMe) => open is > 0
        ? F(T("Tickets: {0:N0} offen", "Tickets: {0:N0} open"), open.Value)
            + (assignedToMe is > 0
                ? (open == 1 && assignedToMe == 1
                    ? T(", Ihnen zugewiesen", ", assigned to you")
                    : F(T(", {0:N0} davon Ihnen zugewiesen", ", {0:N0} of them assigned to you"), assignedToMe.Value))
                : "")
        : SectionTickets;

    public static string TicketWithoutSubject => T("Ohne Betreff", "Without a subject");

    /// <summary>
    /// TicketsEmpty and TicketsEmptyHint are the empty ticket list.
    /// </summary>
    public static string TicketsEmpty => T("Keine Tickets", "No tickets");

    /// <summary>
    /// Said only when nothing is filtered. The search cases follow below.
    /// </summary>
    public static string TicketsEmptyHint => T(
        "Neue Tickets erscheinen hier.",
        "New tickets appear here.");

    /// <summary>
    /// The search covers loaded tickets only. TicketsNoMatchMoreHint is the variant for when more
    /// can be loaded.
    /// </summary>
    public static string TicketsNoMatchHint => T(
        "Kein geladenes Ticket passt zu Ihrer Suche.",
        "No loaded ticket matches your search.");

    /// <summary>
    /// Adds the advice to load more, because the search covers only loaded tickets.
    /// </summary>
    public static string TicketsNoMatchMoreHint => T(
        "Kein geladenes Ticket passt zu Ihrer Suche. Laden Sie weitere Tickets, um mehr zu durchsuchen.",
        "No loaded ticket matches your search. Load more tickets to search further.");

    /// <summary>
    /// The placeholder already says the search covers only loaded tickets.
    /// </summary>
    public static string TicketsSearch => T(
        "In geladenen Tickets suchen",
        "Search the loaded tickets");

    /// <summary>
    /// Tooltip form of the same limit the placeholder names.
    /// </summary>
    public static string TicketsSearchHint => T(
        "Die Suche durchsucht nur die bereits geladenen Tickets – laden Sie bei Bedarf weitere.",
        "The search only covers the tickets loaded so far – load more if you need to.");

    /// <summary>
    /// Ticket paging label, worded apart from LoadMore and TeamLoadMore.
    /// </summary>
    public static string TicketsLoadMore => T("Weitere laden", "Load more");

    /// <summary>
    /// TicketSelect and TicketSelectHint are the empty detail pane.
    /// </summary>
    public static string TicketSelect => T("Wählen Sie ein Ticket aus", "Select a ticket");

    public static string TicketSelectHint => T(
        "Die Details erscheinen hier.",
        "The details will appear here.");

    /// <summary>
    /// German "Verlauf" and English "History" head the comment list.
    /// </summary>
    public static string TicketComments => T("Verlauf", "History");

    /// <summary>
    /// Ends with a period, like some other empty states here.
    /// </summary>
    public static string TicketNoComments => T("Noch keine Einträge.", "No entries yet.");

    /// <summary>
    /// Tag for internal ticket entries.
    /// </summary>
    public static string TicketInternalBadge => T("Intern", "Internal");

    /// <summary>
    /// TicketReply and TicketInternalNote are the two entry modes. Their texts match ModeReply and
    /// ModeNote.
    /// </summary>
    public static string TicketReply => T("Antwort", "Reply");
    public static string TicketInternalNote => T("Interne Notiz", "Internal note");

    /// <summary>
    /// Placeholder for a reply to the customer.
    /// </summary>
    public static string TicketReplyPlaceholder => T(
        "Antwort an den Kunden", "Reply to the customer");
    /// <summary>
    /// Says "team" rather than "agents", unlike NotePlaceholder for conversations.
    /// </summary>
    public static string TicketInternalPlaceholder => T(
        "Interne Notiz – nur für das Team sichtbar",
        "Internal note – visible to the team only");

    /// <summary>
    /// TicketAddComment and TicketResolve are the two ticket actions. TicketResolveQuestion
    /// confirms the second.
    /// </summary>
    public static string TicketAddComment => T("Eintrag hinzufügen", "Add entry");
    public static string TicketResolve => T("Lösen", "Resolve");
    /// <summary>
    /// The confirmation for TicketResolve.
    /// </summary>
    public static string TicketResolveQuestion => T(
        "Dieses Ticket als gelöst markieren?",
        "Mark this ticket as resolved?");

    /// <summary>
    /// Standalone label. TicketHeaderDetails writes the same words into its sentence as its own
    /// literal.
    /// </summary>
    public static string TicketRequester => T("Anfrage von", "Request from");

    /// <summary>
    /// The dot-joined details the ticket header shows, as a single string so
    /// each language can order them.
    /// </summary>
    public static string TicketHeaderDetails(string time, string requester) => F(
        T("{0} · Anfrage von {1}", "{0} · Request from {1}"),
        time, requester);

    /// <summary>
    /// Heading for the ticket description.
    /// </summary>
    public static string TicketDescription => T("Beschreibung", "Description");

    // ---- conversation.assist: the copilot -----------------------------------

    public static string Copilot => T("Copilot", "Copilot");
    /// <summary>
    /// SidePanelShow and SidePanelHide are the two directions of one toggle. SidePanelClose adds
    /// the Esc hint.
    /// </summary>
    public static string SidePanelShow => T("Seitenleiste einblenden", "Show side panel");
    public static string SidePanelHide => T("Seitenleiste ausblenden", "Hide side panel");
    public static string SidePanelClose => T("Schließen (Esc)", "Close (Esc)");
    /// <summary>
    /// SidePanelDetails to DetailsTranslation head the side panel's sections.
    /// </summary>
    public static string SidePanelDetails => T("Details", "Details");
    public static string DetailsContact => T("Kontakt", "Contact");
    public static string DetailsSession => T("Sitzung", "Session");
    public static string DetailsTranslation => T("Übersetzung", "Translation");
    /// <summary>
    /// A promise in words only. Nothing in this class sends anything.
    /// </summary>
    public static string CopilotNeverSends => T(
        "Vorschläge werden nie automatisch gesendet.",
        "Suggestions are never sent automatically.");
    /// <summary>
    /// CopilotSuggest to CopilotImprove name the four copilot actions. Each has a matching title
    /// below.
    /// </summary>
    public static string CopilotSuggest => T("Antwort vorschlagen", "Suggest a reply");
    public static string CopilotSummarize => T("Zusammenfassen", "Summarize");
    public static string CopilotSentiment => T("Stimmung analysieren", "Analyze mood");
    public static string CopilotImprove => T("Entwurf verbessern", "Improve the draft");
    /// <summary>
    /// German "Übernehmen" is also TakeOver's German text. English says "Use it".
    /// </summary>
    public static string CopilotApply => T("Übernehmen", "Use it");
    /// <summary>
    /// CopilotCopy and CopilotCopied are the copy action and its confirmation.
    /// </summary>
    public static string CopilotCopy => T("Kopieren", "Copy");
    /// <summary>
    /// Drops the result without using it.
    /// </summary>
    public static string CopilotDismiss => T("Verwerfen", "Discard");
    /// <summary>
    /// Same ellipsis style as the other progress texts.
    /// </summary>
    public static string CopilotThinking => T("Der Copilot denkt nach …", "The copilot is thinking …");
    /// <summary>
    /// Shown before any action has run.
    /// </summary>
    public static string CopilotEmpty => T("Noch kein Ergebnis – wählen Sie oben eine Aktion.", "No result yet – pick an action above.");
    /// <summary>
    /// The four titles match the four actions. CopilotImprovedTitleFor adds a tone to the last one.
    /// </summary>
    public static string CopilotSuggestionTitle => T("Antwortvorschlag", "Suggested reply");
    public static string CopilotSummaryTitle => T("Zusammenfassung", "Summary");
    public static string CopilotSentimentTitle => T("Stimmung des Besuchers", "The visitor's mood");
    /// <summary>
    /// Also the fallback of CopilotImprovedTitleFor for an unknown tone.
    /// </summary>
    public static string CopilotImprovedTitle => T("Verbesserter Entwurf", "Improved draft");
    /// <summary>
    /// Confirms the copy.
    /// </summary>
    public static string CopilotCopied => T("In die Zwischenablage kopiert.", "Copied to the clipboard.");
    /// <summary>
    /// A result can be used only in reply mode. CopilotOnlyInReply is the text for note mode.
    /// </summary>
    public static string CopilotOnlyInReply => T(
        "Vorschläge lassen sich nur im Antwortmodus übernehmen.",
        "Suggestions can only be used in reply mode.");
    /// <summary>
    /// The limit is formatted without N0, so it reads "10000" in both languages, while
    /// CopilotImproveTooLong groups its limit.
    /// </summary>
    public static string CopilotTrimmed => F(
        T("Der Text wurde auf {0} Zeichen gekürzt.", "The text was shortened to {0} characters."),
        BelvoLorApi.MaxMessageLength);
    /// <summary>
    /// Copilot switched off for one conversation, as opposed to the workspace-level
    /// CopilotBlockedAiNotConfigured.
    /// </summary>
    public static string CopilotOffForConversation => T(
        "Der Copilot ist für dieses Gespräch abgeschaltet.",
        "The copilot is switched off for this conversation.");
    /// <summary>
    /// N0 turns 5000 into "5.000" in German and "5,000" in English.
    /// </summary>
    public static string CopilotImproveTooLong => F(
        T("„Entwurf verbessern“ nimmt höchstens {0:N0} Zeichen an – kürzen Sie den Entwurf.",
          "“Improve the draft” takes at most {0:N0} characters – please shorten the draft."),
        BelvoLorApi.MaxImproveDraftLength);

    /// <summary>
    /// CopilotToneMenu and the three tone labels feed CopilotImprovedTitleFor's keys "formal",
    /// "friendly" and "concise".
    /// </summary>
    public static string CopilotToneMenu => T("Ton wählen", "Choose a tone");
    /// <summary>
    /// Comparatives in both languages, read as "more formal than the draft".
    /// </summary>
    public static string CopilotToneFormal => T("Förmlicher", "More formal");
    public static string CopilotToneFriendly => T("Freundlicher", "Friendlier");
    public static string CopilotToneConcise => T("Knapper", "More concise");

    /// <summary>
    /// Unknown tones fall back to the plain improved-draft title.
    /// </summary>
    public static string CopilotImprovedTitleFor(string tone) => tone switch
    {
        "formal" => T("Verbesserter Entwurf (förmlicher)", "Improved draft (more formal)"),
        "friendly" => T("Verbesserter Entwurf (freundlicher)", "Improved draft (friendlier)"),
        "concise" => T("Verbesserter Entwurf (knapper)", "Improved draft (more concise)"),
        _ => CopilotImprovedTitle,
    };
    /// <summary>
    /// The AI is not set up or switched off in the workspace.
    /// </summary>
    public static string CopilotBlockedAiNotConfigured => T(
        "Die KI ist in diesem Arbeitsbereich nicht eingerichtet oder ausgeschaltet.",
        "The AI is not set up or switched off in this workspace.");
    /// <summary>
    /// Names plan or quota together. ErrorAiQuota is the quota-only text.
    /// </summary>
    public static string CopilotBlockedByPlan => T(
        "Der Copilot steht in diesem Arbeitsbereich gerade nicht zur Verfügung (Tarif oder Kontingent).",
        "The copilot is not available in this workspace right now (plan or quota).");
    /// <summary>
    /// Workspace-level quota text.
    /// </summary>
    public static string ErrorAiQuota => T(
        "Das KI-Kontingent dieses Arbeitsbereichs ist aufgebraucht.",
        "The AI quota of this workspace is used up.");
    /// <summary>
    /// Shown when the copilot returned an empty result.
    /// </summary>
    public static string CopilotNoResult => T(
        "Der Copilot hat nichts zurückgegeben.",
        "The copilot returned nothing.");

    /// <summary>The visitor's mood, in words.</summary>
    public static string SentimentLabel(string label) => label switch
    {
        "positive" => T("positiv", "positive"),
        "neutral" => T("neutral", "neutral"),
        "negative" => T("negativ", "negative"),
        "unknown" => T("nicht erkennbar", "not recognizable"),
        _ => label ?? string.Empty,
    };

    // ---- conversation.transfer: hand-off / reopen ---------------------------

    public static string TransferDialogTitle => T("Gespräch übergeben", "Hand over conversation");
    /// <summary>
    /// The menu's accessible name lists its two entries literally, with AssignToMe and AssignOther
    /// worded in lowercase.
    /// </summary>
    public static string AssignMenu => T("Weitere Zuweisungen: Mir zuweisen, Nur zuweisen", "More assignments: assign to me, assign only");
    /// <summary>
    /// Label before the chosen target. TransferChangeTarget changes it.
    /// </summary>
    public static string TransferTo => T("An", "To");
    public static string TransferChangeTarget => T("Ändern", "Change");
    /// <summary>
    /// The note goes in as an internal note. AssignOtherNeedsNoNote adds that "assign only" keeps
    /// no note.
    /// </summary>
    public static string TransferNoteHelp => T("Wird als interne Notiz gespeichert.", "Saved as an internal note.");
    /// <summary>
    /// Confirm button for "assign only". TransferConfirm is the hand-over button.
    /// </summary>
    public static string AssignOtherConfirm => T("Zuweisen", "Assign");
    /// <summary>
    /// Label for the overflow menu.
    /// </summary>
    public static string MoreActions => T("Weitere Aktionen", "More actions");

    /// <summary>
    /// priority is inserted as given, so the caller passes the text from Priority, not the raw key.
    /// </summary>
    public static string PriorityMenu(string priority) => F(
        T("Priorität: {0}", "Priority: {0}"), priority);

    /// <summary>
    /// Same texts as TeamDirectSearch, but a separate member.
    /// </summary>
    public static string TransferSearch => T("Teammitglied suchen", "Search team members");
    /// <summary>
    /// Empty state of the person list.
    /// </summary>
    public static string TransferEmpty => T("Keine verfügbaren Teammitglieder", "No available team members");
    /// <summary>
    /// Confirm button for handing over.
    /// </summary>
    public static string TransferConfirm => T("Übergeben", "Hand over");

    /// <summary>
    /// Question that opens the choice between handing over and only assigning.
    /// </summary>
    public static string TransferPersonQuestion(string name) => F(
        T("Wie möchten Sie das Gespräch an {0} weitergeben?", "How do you want to pass the conversation to {0}?"), name);
    /// <summary>
    /// AssignOther and AssignOtherExplanation name the quiet variant, in which the visitor notices
    /// nothing.
    /// </summary>
    public static string AssignOther => T("Nur zuweisen", "Assign only");
    /// <summary>
    /// name comes first in both languages after the "Assign:" prefix.
    /// </summary>
    public static string AssignOtherExplanation(string name) => F(
        T("Zuweisen: {0} wird zuständig, der Besucher merkt nichts.", "Assign: {0} becomes responsible, the visitor notices nothing."), name);
    /// <summary>
    /// The hand-over explanation: the visitor learns that someone else takes over.
    /// </summary>
    public static string TransferExplanation => T(
        "Übergeben: Der Besucher erfährt, dass jemand anderes übernimmt.", "Hand over: the visitor learns that someone else takes over.");
    /// <summary>
    /// Says a note is kept only when handing over.
    /// </summary>
    public static string AssignOtherNeedsNoNote => T(
        "Eine Notiz wird nur beim Übergeben gespeichert.", "A note is only kept when you hand over.");
    /// <summary>
    /// name is inserted as given.
    /// </summary>
    public static string AssignOtherAlreadyResponsible(string name) => F(
        T("{0} ist bereits zuständig.", "{0} is already responsible."), name);
    /// <summary>
    /// The assignee cannot take conversations because of a lite seat. ErrorLiteSeat is about the
    /// user's own seat.
    /// </summary>
    public static string ErrorAssigneeLiteSeat => T(
        "Diese Person hat einen Lite-Platz und kann keine Gespräche übernehmen.",
        "This person has a lite seat and cannot take conversations.");
    /// <summary>
    /// ErrorConversationNotClosed and ErrorConversationClosed are the two state conflicts of reopen
    /// and transfer.
    /// </summary>
    public static string ErrorConversationNotClosed => T(
        "Das Gespräch ist bereits wieder offen.", "The conversation is already open again.");
    /// <summary>
    /// Asks the user to reopen first, pointing to Reopen by meaning.
    /// </summary>
    public static string ErrorConversationClosed => T(
        "Das Gespräch ist geschlossen. Öffnen Sie es zuerst wieder.", "The conversation is closed. Reopen it first.");
    /// <summary>
    /// Asks the user to choose someone else.
    /// </summary>
    public static string ErrorUserNotInTenant => T(
        "Diese Person ist kein aktives Mitglied mehr. Wählen Sie bitte jemand anderen.",
        "This person is no longer an active member. Please choose someone else.");
    /// <summary>
    /// The limit appears in the text itself, matching the counter in TransferNoteCounter.
    /// </summary>
    public static string ErrorNoteTooLong => T(
        "Die Notiz ist zu lang (höchstens 2.000 Zeichen).", "The note is too long (2,000 characters at most).");
    /// <summary>
    /// The chosen department no longer exists.
    /// </summary>
    public static string ErrorInvalidDepartment => T(
        "Diese Abteilung gibt es nicht mehr.", "This department no longer exists.");
    /// <summary>
    /// The department has nobody available, and the text offers a person or another department.
    /// </summary>
    public static string ErrorDepartmentNoAgents => T(
        "In dieser Abteilung ist gerade niemand verfügbar. Wählen Sie eine Person oder eine andere Abteilung.",
        "Nobody in this department is available right now. Choose a person or another department.");
    /// <summary>
    /// TransferPeople and TransferDepartments label the two tabs of the target picker.
    /// </summary>
    public static string TransferPeople => T("Personen", "People");
    public static string TransferDepartments => T("Abteilungen", "Departments");
    /// <summary>
    /// German names both genders of colleague, English a neutral "your colleague".
    /// </summary>
    public static string TransferNote => T(
        "Notiz für die Kollegin oder den Kollegen (intern, optional)",
        "Note for your colleague (internal, optional)");
    /// <summary>
    /// The limit is written into each text with that language's separator. The typed length is
    /// ungrouped, so 1500 reads "1500 / 2,000".
    /// </summary>
    public static string TransferNoteCounter(int length) => F(
        T("{0} / 2.000", "{0} / 2,000"), length);
    /// <summary>
    /// Short form without the limit. ErrorNoteTooLong carries the number.
    /// </summary>
    public static string TransferNoteTooLong => T("Die Notiz ist zu lang.", "The note is too long.");

    /// <summary>
    /// The department name sits inside the sentence in both languages. The text says the department
    /// picks an available person.
    /// </summary>
    public static string TransferDepartmentQuestion(string name) => F(
        T("Gespräch an die Abteilung {0} übergeben? Die Abteilung wählt eine verfügbare Person.", "Hand the conversation over to the {0} department? The department picks an available person."), name);
    /// <summary>
    /// Singular only for 1. No thousands grouping here, so 1500 reads "1500 members".
    /// </summary>
    public static string DepartmentMembers(int count) => count switch
    {
        1 => T("1 Mitglied", "1 member"),
        _ => F(T("{0} Mitglieder", "{0} members"), count),
    };
    /// <summary>
    /// Singular only for 1, and 0 reads "0 open conversations".
    /// </summary>
    public static string OpenConversations(int count) => count switch
    {
        1 => T("1 offenes Gespräch", "1 open conversation"),
        _ => F(T("{0} offene Gespräche", "{0} open conversations"), count),
    };
    /// <summary>
    /// Unknown presence values are shown raw, and null becomes empty.
    /// </summary>
    public static string PresenceText(string presence) => presence switch
    {
        "online" => T("online", "online"),
        "away" => T("abwesend", "away"),
        "busy" => T("beschäftigt", "busy"),
        "offline" => T("offline", "offline"),
        _ => presence ?? string.Empty,
    };
    /// <summary>
    /// ConversationTransferred and ConversationReopened confirm the transfer and reopen actions.
    /// </summary>
    public static string ConversationTransferred => T(
        "Das Gespräch wurde übergeben.", "The conversation was handed over.");
    public static string ConversationReopened => T(
        "Das Gespräch wurde wieder geöffnet.", "The conversation was reopened.");
    /// <summary>
    /// Toast for a conversation handed over to the user. The body names the product literally.
    /// </summary>
    public static string ToastTransferredTitle => T(
        "Ein Gespräch wurde an Sie übergeben", "A conversation was handed over to you");
    /// <summary>
    /// A fixed body with no conversation details.
    /// </summary>
    public static string ToastTransferredBody => T(
        "Öffnen Sie das Gespräch in BelvoLor.", "Open the conversation in BelvoLor.");
    /// <summary>
    /// DemoColleagueTransfer and DemoSilentColleagueTransfer differ only in the live event, like
    /// the takeover pair above.
    /// </summary>
    public static string DemoColleagueTransfer => T(
        "Teammitglied übergibt mir ein Gespräch", "Teammate hands a conversation over to me");
    public static string DemoSilentColleagueTransfer => T(
        "Teammitglied übergibt mir ein Gespräch (ohne Live-Ereignis)",
        "Teammate hands a conversation over to me (no live event)");
    /// <summary>
    /// Demo label that locks or unlocks departments by plan.
    /// </summary>
    public static string DemoToggleDepartments => T(
        "Abteilungen laut Tarif sperren/freigeben", "Lock/unlock departments by plan");

    /// <summary>
    /// The five-second delay is literal text. No timer is set here.
    /// </summary>
    public static string DemoHandoffLater => T(
        "Übergabe in 5 Sekunden (Fenster in den Hintergrund legen)",
        "Handoff in 5 seconds (move the window to the background)");
    /// <summary>
    /// Same five seconds, without a live event, so only the counter changes.
    /// </summary>
    public static string DemoSilentHandoffLater => T(
        "Übergabe in 5 Sekunden – ohne Live-Ereignis (nur Zähler)",
        "Handoff in 5 seconds – without a live event (counter only)");
    /// <summary>
    /// The demo file labels run from a plain file to a name that contains a path.
    /// </summary>
    public static string DemoVisitorFile => T("Besucher sendet Datei", "Visitor sends a file");
    public static string DemoVisitorImage => T("Besucher sendet Bild", "Visitor sends an image");
    /// <summary>
    /// Label for a simulated executable file.
    /// </summary>
    public static string DemoVisitorExecutable => T(
        "Besucher sendet ausführbare Datei", "Visitor sends an executable file");
    /// <summary>
    /// Label for a simulated file name with a path in it.
    /// </summary>
    public static string DemoVisitorPathName => T(
        "Besucher sendet Datei mit Pfad im Namen", "Visitor sends a file with a path in its name");
    /// <summary>
    /// Demo label that makes the next upload fail.
    /// </summary>
    public static string DemoFailNextUpload => T("Nächster Upload schlägt fehl", "Next upload fails");
    /// <summary>
    /// Demo label that turns uploads on or off.
    /// </summary>
    public static string DemoToggleUploads => T(
        "Datei-Uploads ein-/ausschalten", "Turn file uploads on/off");

    /// <summary>
    /// Demo label that locks or unlocks the copilot by plan.
    /// </summary>
    public static string DemoToggleCopilot => T(
        "Copilot laut Tarif sperren/freigeben", "Lock/unlock the copilot by plan");
    /// <summary>
    /// Demo label for a colleague assigning a conversation to the user.
    /// </summary>
    public static string DemoColleagueAssigns => T(
        "Teammitglied weist mir ein Gespräch zu", "A teammate assigns a conversation to me");
    /// <summary>
    /// The demo switch for the case in CopilotBlockedAiNotConfigured.
    /// </summary>
    public static string DemoToggleAiNotConfigured => T(
        "KI nicht eingerichtet (an/aus)", "AI not set up (on/off)");
    /// <summary>
    /// The demo switch for the case in CopilotOffForConversation.
    /// </summary>
    public static string DemoToggleCopilotConversation => T(
        "Copilot für dieses Gespräch ein-/ausschalten",
        "Turn the copilot on/off for this conversation");
    /// <summary>
    /// Demo labels for the plan keys that ErrorFeatureNotInPlan lists as "team_chat" and "tickets".
    /// </summary>
    public static string DemoToggleTeamChat => T(
        "Team-Chat laut Tarif sperren/freigeben",
        "Lock/unlock the team chat by plan");
    /// <summary>
    /// Demo label that locks or unlocks tickets by plan.
    /// </summary>
    public static string DemoToggleTickets => T(
        "Tickets laut Tarif sperren/freigeben",
        "Lock/unlock tickets by plan");
    /// <summary>
    /// Demo label that takes away or grants the ticket permission.
    /// </summary>
    public static string DemoToggleTicketWrites => T(
        "Ticket-Berechtigung entziehen/geben",
        "Take away/grant the ticket permission");

    // ---- navigation and small shared bits ------------------------------

    public static string SectionConversations => T("Gespräche", "Conversations");
    /// <summary>
    /// Unlike the other rail tooltips, the count here cannot be null. Zero and negative counts show
    /// the section name.
    /// </summary>
    public static string ConversationsRailToolTip(int unread) => unread > 0
        ? F(T("Gespräche: {0:N0} ungelesen", "Conversations: {0:N0} unread"), unread)
        : SectionConversations;
    /// <summary>
    /// SectionTickets, SectionTeam and SectionVisitors are also the fallbacks of their rail
    /// tooltips when the count is not positive.
    /// </summary>
    public static string SectionTickets => T("Tickets", "Tickets");
    /// <summary>
    /// Fallback of TeamRailToolTip.
    /// </summary>
    public static string SectionTeam => T("Team", "Team");
    /// <summary>
    /// Section name for contacts. It has no rail tooltip with a count.
    /// </summary>
    public static string SectionContacts => T("Kontakte", "Contacts");
    /// <summary>
    /// Names the two fields the search covers. German writes "E-Mail" and English "e-mail".
    /// </summary>
    public static string ContactsSearch => T("Name oder E-Mail suchen", "Search by name or e-mail");
    /// <summary>
    /// ContactsSortNewest and ContactsSortScore are the two sort options under ContactsSort.
    /// </summary>
    public static string ContactsSortNewest => T("Neueste zuerst", "Newest first");
    public static string ContactsSortScore => T("Nach Score", "By score");
    public static string ContactsSort => T("Sortierung", "Sort order");
    /// <summary>
    /// ContactsEmpty is for no contacts at all and ContactsNoMatch for a search with no hits.
    /// </summary>
    public static string ContactsEmpty => T("Noch keine Kontakte", "No contacts yet");
    public static string ContactsEmptyHint => T("Neue Kontakte erscheinen hier.", "New contacts appear here.");
    public static string ContactsNoMatch => T("Keine Kontakte gefunden", "No contacts found");
    /// <summary>
    /// Hint for a search with no hits.
    /// </summary>
    public static string ContactsNoMatchHint => T(
        "Prüfen Sie die Schreibweise oder suchen Sie nach einem anderen Begriff.",
        "Check the spelling or search for a different term.");
    /// <summary>
    /// Empty state of the contact detail pane.
    /// </summary>
    public static string ContactSelect => T("Wählen Sie einen Kontakt aus", "Select a contact");
    /// <summary>
    /// time is preformatted text, and the phrase is lowercase in both languages, so it reads as a
    /// continuation of a header.
    /// </summary>
    public static string ContactHeaderActivity(string time) => F(
        T("letzte Aktivität {0}", "last activity {0}"), time);
    /// <summary>
    /// Shown when the contact no longer exists.
    /// </summary>
    public static string ContactGone => T(
        "Dieser Kontakt existiert nicht mehr.", "This contact no longer exists.");
    /// <summary>
    /// ContactEmail to ContactIndustry are field labels. The values are not formatted here.
    /// </summary>
    public static string ContactEmail => T("E-Mail", "E-mail");
    public static string ContactPhone => T("Telefon", "Phone");
    public static string ContactCompany => T("Firma", "Company");
    public static string ContactWebsite => T("Website", "Website");
    public static string ContactIndustry => T("Branche", "Industry");
    /// <summary>
    /// Label next to the value from ContactType.
    /// </summary>
    public static string ContactTypeLabel => T("Typ", "Type");
    public static string ContactTags => T("Tags", "Tags");
    /// <summary>
    /// ContactCardData and ContactCardClassification head the contact card's two groups.
    /// </summary>
    public static string ContactCardData => T("Kontaktdaten", "Contact details");
    public static string ContactCardClassification => T("Einordnung", "Classification");
    /// <summary>
    /// Label for the notes field.
    /// </summary>
    public static string ContactNotes => T("Notizen", "Notes");
    /// <summary>
    /// ContactScore, ContactLastActivity and ContactCreated label values the caller formats.
    /// </summary>
    public static string ContactScore => T("Score", "Score");
    public static string ContactLastActivity => T("Letzte Aktivität", "Last activity");
    public static string ContactCreated => T("Angelegt", "Created");
    /// <summary>
    /// ShowMore and ShowLess are the two states of one expander.
    /// </summary>
    public static string ShowMore => T("Mehr anzeigen", "Show more");
    public static string ShowLess => T("Weniger anzeigen", "Show less");
    /// <summary>
    /// Heading for the visitor's conversations. ContactNoConversations is its empty state.
    /// </summary>
    public static string ContactConversations => T("Gespräche des Besuchers", "The visitor's conversations");
    public static string ConversationWithoutSubject => T("Gespräch ohne Betreff", "Conversation without subject");
    public static string ContactNoConversations => T("Keine Gespräche gefunden.", "No conversations found.");
    /// <summary>
    /// Shown when the contact has no linked visitor, as opposed to ContactNone, where the visitor
    /// has no contact.
    /// </summary>
    public static string ContactNoVisitor => T(
        "Dieser Kontakt ist mit keinem Besucher verknüpft.",
        "This contact is not linked to a visitor.");
    /// <summary>
    /// ContactCard and ContactCardHint label the contact-and-session card and its tooltip.
    /// </summary>
    public static string ContactCard => T("Kontakt und Sitzung", "Contact and session");
    public static string ContactCardHint => T(
        "Kontakt und Sitzung des Besuchers anzeigen",
        "Show the visitor's contact and session");
    /// <summary>
    /// Shown when the visitor has no contact.
    /// </summary>
    public static string ContactNone => T(
        "Zu diesem Besucher gibt es keinen Kontakt.",
        "There is no contact for this visitor.");
    /// <summary>
    /// Opens the contact in the contacts section.
    /// </summary>
    public static string ContactOpenInArea => T("Im Bereich Kontakte öffnen", "Open in contacts");

    /// <summary>
    /// ContactName to ContactDelete label the edit form and its actions.
    /// </summary>
    public static string ContactName => T("Name", "Name");
    public static string ContactEdit => T("Bearbeiten", "Edit");
    public static string ContactSave => T("Speichern", "Save");
    public static string ContactDelete => T("Löschen", "Delete");
    /// <summary>
    /// Says the contact goes to the trash and can be restored in the dashboard. ContactUndo is
    /// offered after ContactDeleted.
    /// </summary>
    public static string ContactDeleteQuestion => T(
        "Kontakt löschen? Er kommt in den Papierkorb und lässt sich im Dashboard wiederherstellen.",
        "Delete the contact? It goes to the trash and can be restored in the dashboard.");
    /// <summary>
    /// ContactDeleted and ContactUndo are shown together after a delete.
    /// </summary>
    public static string ContactDeleted => T("Der Kontakt wurde gelöscht.", "The contact was deleted.");
    public static string ContactUndo => T("Rückgängig", "Undo");
    /// <summary>
    /// Action label for creating a contact.
    /// </summary>
    public static string ContactCreate => T("Kontakt anlegen", "Create contact");

    /// <summary>
    /// ContactEmailRequired is the only field-specific text here. ContactFieldInvalid and
    /// ContactInvalid are general.
    /// </summary>
    public static string ContactEmailRequired => T(
        "Bitte geben Sie eine E-Mail-Adresse ein.", "Please enter an e-mail address.");
    /// <summary>
    /// ContactFieldInvalid is for a single field and ContactInvalid for the whole form.
    /// </summary>
    public static string ContactFieldInvalid => T("Bitte prüfen Sie diese Angabe.", "Please check this entry.");
    public static string ContactInvalid => T("Bitte prüfen Sie Ihre Eingaben.", "Please check your entries.");
    /// <summary>
    /// The visitor belongs to another workspace.
    /// </summary>
    public static string ErrorInvalidVisitor => T(
        "Der Besucher gehört nicht zu diesem Arbeitsbereich.", "The visitor does not belong to this workspace.");

    /// <summary>
    /// ContactTagAdd, ContactTagsHint and ContactTagRemove belong to the tag editor.
    /// </summary>
    public static string ContactTagAdd => T("Tag hinzufügen", "Add tag");
    /// <summary>
    /// Enter and the comma are named literally as the keys that add a tag.
    /// </summary>
    public static string ContactTagsHint => T("Enter oder Komma fügt hinzu.", "Enter or a comma adds it.");
    /// <summary>
    /// tag is inserted as given, with no quotes around it in either language.
    /// </summary>
    public static string ContactTagRemove(string tag) => F(T("Tag {0} entfernen", "Remove tag {0}"), tag);
    /// <summary>
    /// The tags cannot be changed here because they contain values the app cannot show.
    /// </summary>
    public static string ContactTagsLocked => T(
        "Die Tags lassen sich hier nicht ändern, weil sie Werte enthalten, die die App nicht anzeigen kann.",
        "The tags cannot be changed here because they contain values the app cannot show.");

    // ---- visitors: who is on the website right now -------------------------

    public static string SectionVisitors => T("Besucher", "Visitors");
    /// <summary>
    /// Null or zero means nobody is counted, and the tooltip falls back to the section name.
    /// </summary>
    public static string VisitorsRailToolTip(int? count) => count is > 0
        ? F(T("Besucher: {0:N0} aktiv auf der Website", "Visitors: {0:N0} active on the website"), count.Value)
        : SectionVisitors;
    public static string VisitorAnonymous => T("Anonymer Besucher", "Anonymous visitor");
    /// <summary>
    /// Also what VisitorPresence returns for "background" and "idle".
    /// </summary>
    public static string VisitorInBackground => T("Im Hintergrund", "In the background");
    /// <summary>
    /// VisitorReturning and VisitorNew are the two visit tags.
    /// </summary>
    public static string VisitorReturning => T("Wiederkehrend", "Returning");
    public static string VisitorNew => T("Neu", "New");
    /// <summary>
    /// Singular only for 1. Larger counts get thousands separators in the app culture.
    /// </summary>
    public static string VisitorPageCount(int count) => count switch
    {
        1 => T("1 Seite", "1 page"),
        _ => F(T("{0:N0} Seiten", "{0:N0} pages"), count),
    };
    /// <summary>
    /// time is preformatted text, lowercase in both languages.
    /// </summary>
    public static string VisitorSince(string time) => F(T("seit {0}", "since {0}"), time);
    /// <summary>
    /// Status tag for a visitor in a conversation.
    /// </summary>
    public static string VisitorInConversation => T("Im Gespräch", "In a conversation");
    /// <summary>
    /// Empty state of the visitor list.
    /// </summary>
    public static string VisitorsEmpty => T("Gerade ist niemand auf der Website", "Nobody is on the website right now");
    /// <summary>
    /// The 30-second refresh is literal text. No timer is set in this class.
    /// </summary>
    public static string VisitorsEmptyHint => T(
        "Die Liste aktualisiert sich alle 30 Sekunden, solange sie angezeigt wird.",
        "The list refreshes every 30 seconds while it is shown.");
    /// <summary>
    /// Empty state of the visitor detail pane.
    /// </summary>
    public static string VisitorSelect => T("Wählen Sie einen Besucher aus", "Select a visitor");
    /// <summary>
    /// Says only anonymous details are shown without tracking consent.
    /// </summary>
    public static string VisitorNoConsent => T(
        "Keine Tracking-Einwilligung – nur anonyme Angaben.",
        "No tracking consent – anonymous details only.");
    /// <summary>
    /// VisitorLeft is for a visitor who left the site and VisitorUnknown for one that no longer
    /// exists.
    /// </summary>
    public static string VisitorLeft => T("Nicht mehr auf der Website.", "No longer on the website.");
    public static string VisitorUnknown => T("Diesen Besucher gibt es nicht mehr.", "This visitor no longer exists.");
    /// <summary>
    /// time is preformatted text, like VisitorSince.
    /// </summary>
    public static string VisitorsAsOf(string time) => F(T("Stand {0}", "As of {0}"), time);
    /// <summary>
    /// VisitorCurrentPage to VisitorFields label detail fields whose values the caller formats.
    /// </summary>
    public static string VisitorCurrentPage => T("Aktuelle Seite", "Current page");
    public static string VisitorPages => T("Besuchte Seiten", "Pages visited");
    public static string VisitorSource => T("Herkunft", "Source");
    public static string VisitorCountry => T("Land", "Country");
    public static string VisitorLanguage => T("Sprache", "Language");
    public static string VisitorDevice => T("Gerät", "Device");
    public static string VisitorBrowser => T("Browser", "Browser");
    public static string VisitorSystem => T("System", "System");
    /// <summary>
    /// Heading for earlier visits. VisitorNoSessions is its empty state.
    /// </summary>
    public static string VisitorEarlierVisits => T("Frühere Besuche", "Earlier visits");
    /// <summary>
    /// Label for custom fields.
    /// </summary>
    public static string VisitorFields => T("Eigene Felder", "Custom fields");
    /// <summary>
    /// Opens the visitor's conversation.
    /// </summary>
    public static string VisitorOpenConversation => T("Gespräch öffnen", "Open conversation");
    /// <summary>
    /// Copies the address of a page.
    /// </summary>
    public static string VisitorCopyAddress => T("Adresse kopieren", "Copy address");
    /// <summary>
    /// VisitorCurrentSession and VisitorLastSession name the two session cases. VisitorShowSession
    /// opens one.
    /// </summary>
    public static string VisitorCurrentSession => T("Aktuelle Sitzung", "Current session");
    public static string VisitorLastSession => T("Letzte Sitzung", "Last session");
    public static string VisitorShowSession => T("Sitzung anzeigen", "Show session");
    /// <summary>
    /// Ends with a period.
    /// </summary>
    public static string VisitorNoSessions => T("Keine Sitzungen bekannt.", "No sessions known.");
    /// <summary>
    /// N0 groups thousands, so 1500 gives "1.500 Min." in German and "1,500 min" in English. The
    /// unit is abbreviated with a period only in German.
    /// </summary>
    public static string VisitorMinutes(int minutes) => F(T("{0:N0} Min.", "{0:N0} min"), minutes);
    /// <summary>
    /// The null arm must come before the discard. Without it, null would be returned from a method
    /// whose result is bound as text.
    /// </summary>
    public static string VisitorDeviceName(string device) => device switch
    {
        "desktop" => T("Computer", "Computer"),
        "mobile" => T("Smartphone", "Smartphone"),
        "tablet" => T("Tablet", "Tablet"),
        null => string.Empty,
        _ => device,
    };
    /// <summary>
    /// "background" and "idle" share one label. Null becomes empty, and unknown values are shown
    /// raw.
    /// </summary>
    public static string VisitorPresence(string presence) => presence switch
    {
        "online" => PresenceOnline,
        "background" or "idle" => VisitorInBackground,
        "offline" => PresenceOffline,
        null => string.Empty,
        _ => presence,
    };
    /// <summary>
    /// VisitorStart to VisitorStartSend form the dialog for starting a conversation.
    /// </summary>
    public static string VisitorStart => T("Ansprechen", "Start a conversation");
    /// <summary>
    /// Placeholder for the first message.
    /// </summary>
    public static string VisitorStartPlaceholder => T("Nachricht an den Besucher", "Message to the visitor");
    /// <summary>
    /// Says the visitor sees the message in the widget.
    /// </summary>
    public static string VisitorStartVisible => T(
        "Der Besucher sieht diese Nachricht im Widget.",
        "The visitor sees this message in the widget.");
    /// <summary>
    /// Says an open conversation is continued and assigned to the user if nobody is responsible.
    /// </summary>
    public static string VisitorStartContinues => T(
        "Hat der Besucher schon ein offenes Gespräch, wird es fortgesetzt und Ihnen zugewiesen, falls niemand zuständig ist.",
        "If the visitor already has an open conversation, it is continued and assigned to you if nobody is responsible.");
    /// <summary>
    /// Send button of the dialog, without a key hint.
    /// </summary>
    public static string VisitorStartSend => T("Nachricht senden", "Send message");
    /// <summary>
    /// Shown when the visitor is no longer on the website.
    /// </summary>
    public static string VisitorStartOffline => T(
        "Der Besucher ist gerade nicht auf der Website.",
        "The visitor is not on the website right now.");
    /// <summary>
    /// VisitorMessageRequired is for an empty message and VisitorMessageInvalid for a rejected one.
    /// </summary>
    public static string VisitorMessageRequired => T("Bitte geben Sie eine Nachricht ein.", "Please enter a message.");
    public static string VisitorMessageInvalid => T("Bitte prüfen Sie die Nachricht.", "Please check the message.");
    /// <summary>
    /// Shown when the visitor has no matching widget.
    /// </summary>
    public static string VisitorNoWidget => T(
        "Für diesen Besucher gibt es kein passendes Widget.",
        "There is no matching widget for this visitor.");
    /// <summary>
    /// Confirms that the message was sent.
    /// </summary>
    public static string VisitorStartSent => T("Die Nachricht wurde gesendet.", "The message was sent.");
    /// <summary>
    /// Demo switches for the refusal and no-widget cases of starting a conversation.
    /// </summary>
    public static string DemoToggleStartForbidden => T(
        "Besucher ansprechen ohne Recht (ein/aus)", "Starting conversations without permission (on/off)");
    /// <summary>
    /// The demo case for VisitorNoWidget.
    /// </summary>
    public static string DemoToggleNoWidget => T(
        "Kein Widget zum Ansprechen (ein/aus)", "No widget for starting conversations (on/off)");
    /// <summary>
    /// The visitor's name is part of both literals, not a format argument, so it cannot vary per
    /// call.
    /// </summary>
    public static string DemoVisitorArrives => T(
        "Besucherin kommt auf die Website (Lisa Vogel)", "A visitor comes to the website (Lisa Vogel)");
    /// <summary>
    /// Same fixed name as DemoVisitorArrives, for the leaving event.
    /// </summary>
    public static string DemoVisitorLeaves => T(
        "Besucherin verlässt die Website (Lisa Vogel)", "A visitor leaves the website (Lisa Vogel)");

    // ---- demo: deleting a contact ------------------------------------------

    public static string DemoToggleContactDelete => T(
        "Kontakte löschen ohne Recht (ein/aus)", "Deleting contacts without permission (on/off)");

    // ---- dictation: speaking instead of typing ------------------------------

    public static string DictationStart => T("Diktieren", "Dictate");

    /// <summary>The button's tooltip shows the language the microphone is
    /// listening to.</summary>
    public static string DictationToolTip(string language) => F(
        T("Diktieren ({0}) – der Text landet im Entwurf, gesendet wird nichts.",
          "Dictate ({0}) – the text goes into the draft, nothing is sent."),
        language);

    /// <summary>
    /// Label of the language picker. DictationLanguageOption gives its entries.
    /// </summary>
    public static string DictationLanguage => T("Diktiersprache", "Dictation language");

    /// <summary>
    /// The language name comes from LanguageName, so an unknown code appears as the raw code with
    /// the visitor suffix.
    /// </summary>
    public static string DictationLanguageOption(string code, bool visitor) => visitor
        ? F(T("{0} (Besucher)", "{0} (visitor)"), LanguageName(code))
        : LanguageName(code);

    /// <summary>Minutes and seconds of the elapsed recording, as a clock.</summary>
    public static string DictationRecording(TimeSpan elapsed) => F(
        T("Aufnahme {0}", "Recording {0}"), Clock(elapsed));

    /// <summary>
    /// Clock truncates TotalMinutes and pads seconds to two digits. 90 seconds gives "1:30", and
    /// more than an hour keeps counting minutes: 3725 seconds gives "62:05".
    /// </summary>
    public static string DictationRemaining(TimeSpan left) => F(
        T("Aufnahme – noch {0}", "Recording – {0} left"), Clock(left));

    /// <summary>
    /// Shown while the recording is being recognized.
    /// </summary>
    public static string DictationRecognizing => T("Wird erkannt …", "Recognizing …");
    /// <summary>
    /// DictationFinish and DictationCancel end a recording. DictationRetry, DictationUndo and
    /// DictationDismiss act on the result.
    /// </summary>
    public static string DictationFinish => T("Fertig", "Done");
    /// <summary>
    /// Same texts as Cancel, but a separate member.
    /// </summary>
    public static string DictationCancel => T("Abbrechen", "Cancel");
    /// <summary>
    /// Same texts as Retry, but a separate member.
    /// </summary>
    public static string DictationRetry => T("Erneut versuchen", "Try again");
    /// <summary>
    /// Same texts as ContactUndo, but a separate member.
    /// </summary>
    public static string DictationUndo => T("Rückgängig", "Undo");
    /// <summary>
    /// German says "close the notice"; ClosedUndoDismiss has the same German text.
    /// </summary>
    public static string DictationDismiss => T("Hinweis schließen", "Close the notice");
    /// <summary>
    /// Link label for the microphone settings. DictationAccessDenied spells out the settings path.
    /// </summary>
    public static string DictationOpenSettings => T("Mikrofon-Einstellungen öffnen", "Open microphone settings");

    /// <summary>
    /// Asks the user to check the dictation before sending.
    /// </summary>
    public static string DictationInserted => T(
        "Das Diktat steht im Entwurf. Bitte prüfen Sie es vor dem Senden.",
        "The dictation is in the draft. Please check it before sending.");

    /// <summary>
    /// Same ungrouped 10000 as CopilotTrimmed.
    /// </summary>
    public static string DictationTrimmed => F(
        T("Das Diktat steht im Entwurf, gekürzt auf {0} Zeichen.",
          "The dictation is in the draft, shortened to {0} characters."),
        BelvoLorApi.MaxMessageLength);

    // These name what happened on this computer.

    public static string DictationTooShort => T(
        "Die Aufnahme war zu kurz. Bitte sprechen Sie mindestens eine Sekunde.",
        "The recording was too short. Please speak for at least one second.");
    /// <summary>
    /// The microphone gives no sound. DictationNoDevice covers no microphone at all.
    /// </summary>
    public static string DictationSilent => T(
        "Das Mikrofon liefert keinen Ton. Bitte prüfen Sie das Mikrofon und versuchen Sie es erneut.",
        "The microphone delivers no sound. Please check the microphone and try again.");
    /// <summary>
    /// Shown when no microphone is found.
    /// </summary>
    public static string DictationNoDevice => T(
        "Kein Mikrofon gefunden.", "No microphone found.");
    /// <summary>
    /// The settings path is literal text in each language, with the "&gt;" separators written out.
    /// </summary>
    public static string DictationAccessDenied => T(
        "Kein Zugriff auf das Mikrofon. Erlauben Sie ihn unter Windows-Einstellungen > Datenschutz und Sicherheit > Mikrofon, auch für Desktop-Apps.",
        "No access to the microphone. Allow it in Windows Settings > Privacy & security > Microphone, including desktop apps.");
    /// <summary>
    /// The microphone was disconnected during recording.
    /// </summary>
    public static string DictationDeviceLost => T(
        "Das Mikrofon wurde während der Aufnahme getrennt.",
        "The microphone was disconnected during the recording.");
    /// <summary>
    /// The microphone could not be started.
    /// </summary>
    public static string DictationMicrophoneFailed => T(
        "Das Mikrofon ließ sich nicht starten.", "The microphone could not be started.");

    // ---- dictation: the server's reasons, translated -------------------------

    public static string DictationUnintelligible => T(
        "Es wurde nichts verstanden. Bitte sprechen Sie deutlich und versuchen Sie es erneut.",
        "Nothing was understood. Please speak clearly and try again.");
    /// <summary>
    /// DictationUnintelligible is for nothing understood, while DictationFailed is for a
    /// recognition error.
    /// </summary>
    public static string DictationFailed => T(
        "Die Erkennung ist fehlgeschlagen. Bitte versuchen Sie es erneut.",
        "The recognition failed. Please try again.");
    /// <summary>
    /// Recognition took too long.
    /// </summary>
    public static string DictationTimeout => T(
        "Die Erkennung dauert zu lange. Bitte versuchen Sie es erneut.",
        "The recognition takes too long. Please try again.");
    /// <summary>
    /// Says the recording is kept after a connection failure.
    /// </summary>
    public static string DictationOffline => T(
        "Keine Verbindung. Die Aufnahme bleibt erhalten, bitte versuchen Sie es erneut.",
        "No connection. The recording is kept, please try again.");
    /// <summary>
    /// Asks the user to wait a moment before trying again.
    /// </summary>
    public static string DictationRateLimited => T(
        "Zu viele Diktate in kurzer Zeit. Bitte warten Sie einen Moment und versuchen Sie es dann erneut.",
        "Too many dictations in a short time. Please wait a moment and then try again.");
    /// <summary>
    /// Dictation cannot be reached right now.
    /// </summary>
    public static string DictationBusy => T(
        "Das Diktat ist gerade nicht erreichbar. Bitte versuchen Sie es gleich erneut.",
        "Dictation cannot be reached right now. Please try again shortly.");
    /// <summary>
    /// The two-minute maximum is literal text, not computed here.
    /// </summary>
    public static string DictationTooLong => T(
        "Die Aufnahme war zu lang (höchstens 2 Minuten).",
        "The recording was too long (2 minutes at most).");
    /// <summary>
    /// DictationTooLarge and DictationBadAudio name a too-large and an unreadable recording.
    /// </summary>
    public static string DictationTooLarge => T("Die Aufnahme ist zu groß.", "The recording is too large.");
    public static string DictationBadAudio => T(
        "Die Aufnahme konnte nicht gelesen werden.",
        "The recording could not be read.");
    /// <summary>
    /// Plan text for dictation.
    /// </summary>
    public static string DictationNotInPlan => T(
        "Diktat ist in Ihrem Tarif nicht enthalten.",
        "Dictation is not included in your plan.");
    /// <summary>
    /// Names a monthly quota literally.
    /// </summary>
    public static string DictationQuota => T(
        "Das Diktat-Kontingent dieses Monats ist aufgebraucht.",
        "This month's dictation quota is used up.");
    /// <summary>
    /// Dictation is not set up in the workspace. DictationOffByPolicy is the organisation-level
    /// case.
    /// </summary>
    public static string DictationUnavailable => T(
        "Diktat ist in diesem Arbeitsbereich nicht eingerichtet.",
        "Dictation is not set up in this workspace.");
    /// <summary>
    /// The user may not dictate in this workspace.
    /// </summary>
    public static string DictationNotAllowed => T(
        "Sie dürfen in diesem Arbeitsbereich nicht diktieren.",
        "You may not dictate in this workspace.");
    /// <summary>
    /// Says the recording was discarded because the conversation is gone.
    /// </summary>
    public static string DictationGone => T(
        "Das Gespräch ist nicht mehr verfügbar. Die Aufnahme wurde verworfen.",
        "The conversation is no longer available. The recording was discarded.");
    /// <summary>
    /// Same texts as KnowledgePaused and PreferencesRateLimited.
    /// </summary>
    public static string DictationPaused => T(
        "Zu viele Anfragen. Bitte versuchen Sie es in einem Moment erneut.",
        "Too many requests. Please try again in a moment.");

    /// <summary>
    /// Heading of the dictation demo submenu.
    /// </summary>
    public static string DemoDictationMenu => T("Diktat", "Dictation");

    /// <summary>
    /// Demo switches for the plan, quota and not-set-up cases of dictation.
    /// </summary>
    public static string DemoDictationNotInPlan => T(
        "Diktat laut Tarif sperren/freigeben", "Lock/unlock dictation by plan");
    public static string DemoDictationQuota => T(
        "Diktat-Kontingent aufgebraucht (ein/aus)", "Dictation quota used up (on/off)");
    public static string DemoDictationUnavailable => T(
        "Diktat nicht eingerichtet (ein/aus)", "Dictation not set up (on/off)");
    /// <summary>
    /// Demo label that makes the next recognition fail.
    /// </summary>
    public static string DemoDictationFailed => T(
        "Nächste Erkennung schlägt fehl", "Next recognition fails");
    /// <summary>
    /// Demo switch for the "nothing understood" case.
    /// </summary>
    public static string DemoDictationUnintelligible => T(
        "Diktat: nichts verstanden (ein/aus)", "Dictation: nothing understood (on/off)");
    /// <summary>
    /// DemoNoMicrophone and DemoMicrophoneDenied apply to the next recording only.
    /// </summary>
    public static string DemoNoMicrophone => T(
        "Nächste Aufnahme: kein Mikrofon", "Next recording: no microphone");
    public static string DemoMicrophoneDenied => T(
        "Nächste Aufnahme: Zugriff verweigert", "Next recording: access denied");
    /// <summary>
    /// Demo switch to use the real microphone.
    /// </summary>
    public static string DemoRealMicrophone => T(
        "Echtes Mikrofon verwenden (ein/aus)", "Use the real microphone (on/off)");

    /// <summary>Elapsed time as a clock, minutes and two-digit seconds.</summary>
    private static string Clock(TimeSpan value) => F("{0}:{1:00}", (int)value.TotalMinutes, value.Seconds);

    /// <summary>
    /// Null becomes empty, and unknown types are shown as they are.
    /// </summary>
    public static string ContactType(string type) => type switch
    {
        "visitor" => T("Besucher", "Visitor"),
        "contact" => T("Kontakt", "Contact"),
        "lead" => T("Lead", "Lead"),
        "customer" => T("Kunde", "Customer"),
        null => string.Empty,
        _ => type,
    };

    // ---- shell ---------------------------------------------------------

    public static string Refresh => T("Aktualisieren", "Refresh");
    /// <summary>
    /// Menu label for signing out.
    /// </summary>
    public static string SignOut => T("Abmelden", "Sign out");
    /// <summary>
    /// Names the product literally, unlike AboutProduct, which is a separate constant.
    /// </summary>
    public static string AboutTitle => T("Über BelvoLor", "About BelvoLor");
    /// <summary>
    /// The middle dot joins the menu label and the update note in both languages.
    /// </summary>
    public static string AboutMenuUpdate => T(
        "Über BelvoLor · Update verfügbar", "About BelvoLor · Update available");
    /// <summary>
    /// The name comes first in both languages, followed by a comma and the update note.
    /// </summary>
    public static string AboutAvatarUpdate(string name) =>
        F(T("{0}, Update verfügbar", "{0}, update available"), name);
    /// <summary>
    /// Not translated: the product name is the same in both languages.
    /// </summary>
    public static string AboutProduct => "BelvoLor";
    /// <summary>
    /// The version string is inserted as given, without number formatting.
    /// </summary>
    public static string AboutVersion(string version) => F(T("Version {0}", "Version {0}"), version);
    /// <summary>
    /// Not translated, and it never depends on the language.
    /// </summary>
    public static string AboutCopyright => "© Dratanor Interactive GmbH";
    /// <summary>
    /// Updates exist only in the installed app.
    /// </summary>
    public static string AboutNotInstalled => T(
        "Updates gibt es nur in der installierten App.",
        "Updates are only available in the installed app.");
    /// <summary>
    /// Same ellipsis style as the other progress texts.
    /// </summary>
    public static string AboutChecking => T("Suche nach Updates …", "Checking for updates …");
    /// <summary>
    /// Another literal use of the product name.
    /// </summary>
    public static string AboutUpToDate => T("BelvoLor ist auf dem neuesten Stand.", "BelvoLor is up to date.");

    /// <summary>
    /// Ends with the ellipsis character because it opens a save dialog.
    /// </summary>
    public static string DiagnosticsSave => T(
        "Diagnosepaket speichern …", "Save diagnostics package …");

    /// <summary>
    /// The file list is inserted as given, so the caller decides its separators and language.
    /// </summary>
    public static string DiagnosticsContains(string files) => F(
        T("Nur inhaltsfreie Angaben für den Support: {0}",
          "Content-free data for support only: {0}"),
        files);

    /// <summary>
    /// DiagnosticsSaved and DiagnosticsFailed report how the save ended.
    /// </summary>
    public static string DiagnosticsSaved => T(
        "Das Diagnosepaket wurde gespeichert.", "The diagnostics package was saved.");

    /// <summary>The file name the Save dialog proposes.</summary>
    public static string DiagnosticsFileName(DateTime now) => F(
        "BelvoLor-{0}-{1:yyyyMMdd-HHmm}.zip",
        T("Diagnose", "Diagnostics"), now);

    /// <summary>
    /// The failing save of the diagnostics package.
    /// </summary>
    public static string DiagnosticsFailed => T(
        "Das Diagnosepaket konnte nicht gespeichert werden.",
        "The diagnostics package could not be saved.");
    /// <summary>
    /// version is inserted as given, like AboutVersion.
    /// </summary>
    public static string AboutUpdateAvailable(string version) =>
        F(T("Version {0} ist verfügbar.", "Version {0} is available."), version);
    /// <summary>
    /// The German text puts a space before the percent sign and the English text does not, e.g. "…
    /// 42 %" against "… 42%".
    /// </summary>
    public static string AboutDownloading(int percent) =>
        F(T("Update wird geladen … {0} %", "Downloading the update … {0}%"), percent);
    /// <summary>
    /// Restart text for the update.
    /// </summary>
    public static string AboutRestarting => T("BelvoLor wird neu gestartet …", "Restarting BelvoLor …");
    /// <summary>
    /// Demo variant that only says the installed app would restart now.
    /// </summary>
    public static string AboutDemoInstalled => T(
        "Demo: Die installierte App würde jetzt neu starten.",
        "Demo: the installed app would restart now.");
    /// <summary>
    /// The update is not validly signed and is not installed. The text asks the user to inform IT
    /// or support.
    /// </summary>
    public static string AboutUntrusted => T(
        "Das angebotene Update ist nicht gültig signiert und wird nicht installiert. Bitte informieren Sie Ihre IT oder den Support.",
        "The offered update is not validly signed and will not be installed. Please inform your IT or support.");
    /// <summary>
    /// Asks the user to try again later.
    /// </summary>
    public static string AboutCheckFailed => T(
        "Die Update-Prüfung ist fehlgeschlagen. Bitte versuchen Sie es später erneut.",
        "The update check failed. Please try again later.");
    /// <summary>
    /// The variant of AboutUpdateAvailable for updates distributed by IT.
    /// </summary>
    public static string AboutUpdateAvailableByIt(string version) => F(
        T("Version {0} ist verfügbar. Ihre IT-Abteilung verteilt die neue Version.",
          "Version {0} is available. Your IT department distributes the new version."),
        version);
    /// <summary>
    /// AboutUpdatesManaged and ManagedByOrganisation name the same organisational control, as a
    /// sentence and as a short tag.
    /// </summary>
    public static string AboutUpdatesManaged => T(
        "Updates werden von Ihrer Organisation verwaltet.",
        "Updates are managed by your organisation.");
    /// <summary>
    /// Short tag for organisation-managed settings.
    /// </summary>
    public static string ManagedByOrganisation => T(
        "Von Ihrer Organisation verwaltet",
        "Managed by your organisation");
    /// <summary>
    /// Dictation off by organisation policy, as opposed to DictationUnavailable.
    /// </summary>
    public static string DictationOffByPolicy => T(
        "Das Diktat ist von Ihrer Organisation abgeschaltet.",
        "Dictation is switched off by your organisation.");

    /// <summary>
    /// AboutCheck and AboutInstall are the two update buttons.
    /// </summary>
    public static string AboutCheck => T("Nach Updates suchen", "Check for updates");
    public static string AboutInstall => T("Herunterladen und neu starten", "Download and restart");
    /// <summary>
    /// "Once a week" is literal text. No interval is set here.
    /// </summary>
    public static string AboutCheckOnStart => T("Automatisch nach Updates suchen (einmal pro Woche)", "Check for updates automatically (once a week)");

    /// <summary>
    /// Label for the third-party licences.
    /// </summary>
    public static string AboutNotices => T("Drittanbieter-Lizenzen", "Third-party licences");

    /// <summary>
    /// Accessible name for the update progress.
    /// </summary>
    public static string AboutProgress => T("Fortschritt des Updates", "Update progress");

    /// <summary>
    /// Demo switch that offers an update.
    /// </summary>
    public static string DemoToggleUpdate => T("Update bereitstellen (ein/aus)", "Offer an update (on/off)");
    /// <summary>
    /// Same texts as CloseConversation, but a separate member.
    /// </summary>
    public static string Close => T("Schließen", "Close");
    /// <summary>
    /// Plain search word. SearchShortcut adds the key hint.
    /// </summary>
    public static string Search => T("Suchen", "Search");
    /// <summary>
    /// The key name changes with the language: "Strg" in German and "Ctrl" in English.
    /// </summary>
    public static string SearchShortcut => T("Suchen (Strg+K)", "Search (Ctrl+K)");

    /// <summary>
    /// ConnectionLostTitle and ConnectionLostRetrying are two sentences of one banner. ReconnectNow
    /// is its action.
    /// </summary>
    public static string ConnectionLostTitle => T("Verbindung unterbrochen.", "Connection lost.");
    public static string ConnectionLostRetrying => T("Neuer Versuch läuft.", "Trying again.");
    /// <summary>
    /// Action for connecting right away.
    /// </summary>
    public static string ReconnectNow => T("Jetzt verbinden", "Connect now");
    /// <summary>
    /// German and English each put the word Online in their own quote style.
    /// </summary>
    public static string SetOnline => T("Auf „Online“ setzen", "Set to “Online”");
    /// <summary>
    /// The key hints R, N, E and A are the same letters in both languages.
    /// </summary>
    public static string ModeReplyTip => T("Antwort (R)", "Reply (R)");
    public static string ModeNoteTip => T("Interne Notiz (N)", "Internal note (N)");
    public static string CloseConversationTip => T("Schließen (E)", "Close (E)");
    public static string AssignToMeTip => T("Mir zuweisen (A)", "Assign to me (A)");
    /// <summary>
    /// ClosedUndoText is the message after a close, and ClosedUndoDismiss closes the notice.
    /// </summary>
    public static string ClosedUndoText => T("Gespräch geschlossen.", "Conversation closed.");
    public static string ClosedUndoDismiss => T("Hinweis schließen", "Dismiss");
    /// <summary>
    /// No period, unlike KnowledgeNoResults.
    /// </summary>
    public static string NoResults => T("Keine Treffer", "No results");
    /// <summary>
    /// NoConversationSelected and NoConversationSelectedHint are the empty conversation pane.
    /// </summary>
    public static string NoConversationSelected => T("Wählen Sie ein Gespräch aus", "Select a conversation");
    public static string NoConversationSelectedHint => T("Die Nachrichten erscheinen hier.", "Messages will appear here.");
    /// <summary>
    /// Read-only seat for conversations. ReadOnlySeatTickets is the ticket variant.
    /// </summary>
    public static string ReadOnlySeat => T(
        "Nur-Lese-Platz: Sie können Gespräche ansehen, aber nicht antworten.",
        "Read-only seat: you can view conversations but not reply.");
    /// <summary>
    /// Ticket version of ReadOnlySeat.
    /// </summary>
    public static string ReadOnlySeatTickets => T(
        "Nur-Lese-Platz: Sie können Tickets ansehen, aber nicht bearbeiten.",
        "Read-only seat: you can view tickets but not change them.");
    /// <summary>
    /// The shortcut keys are named per language: "Umschalt" is the German name of Shift.
    /// </summary>
    public static string ComposerHint => T(
        "Enter zum Senden · Umschalt+Enter für neue Zeile · „/“ für Textbausteine",
        "Enter to send · Shift+Enter for a new line · “/” for canned responses");
    /// <summary>
    /// Same texts as TeamYou, but a separate member.
    /// </summary>
    public static string You => T("Sie", "You");
    /// <summary>
    /// The sender names for message lists. AgentPrefix and BotPrefix are their short forms.
    /// </summary>
    public static string Visitor => T("Besucher", "Visitor");
    public static string Agent => T("Agent", "Agent");
    /// <summary>
    /// German "KI-Assistent", English "AI assistant", matching AiTyping.
    /// </summary>
    public static string Bot => T("KI-Assistent", "AI assistant");
    public static string SystemSender => T("System", "System");
    /// <summary>
    /// AgentTakeover and AiResumed are the system lines for handing a conversation to an agent and
    /// back.
    /// </summary>
    public static string AgentTakeover => T("Ein Agent hat das Gespräch übernommen.", "An agent has taken over the conversation.");
    /// <summary>
    /// Past tense of ResumeAi.
    /// </summary>
    public static string AiResumed => T("Das Gespräch wurde an die KI zurückgegeben.", "The conversation was handed back to the AI.");

    /// <summary>
    /// Keys outside this list are shown raw, and null becomes empty.
    /// </summary>
    public static string HandoffKey(string key) => key switch
    {
        "handoff_checking" => T("Es wird nach verfügbaren Mitarbeitenden gesucht …", "Looking for an available agent …"),
        "handoff_connected" => T("Eine Person aus dem Support ist jetzt verbunden.", "A support agent is now connected."),
        "handoff_no_agents_choice" => T(
            "Niemand ist verfügbar – der Besucher wurde gefragt, wie es weitergehen soll.",
            "Nobody is available – the visitor was asked how to proceed."),
        "handoff_visitor_continue_ai" => T("Der Besucher setzt das Gespräch mit der KI fort.", "The visitor continues with the AI."),
        "handoff_timeout" => T("Die Übergabe an einen Menschen ist abgelaufen.", "The handoff to a human has timed out."),
        _ => key ?? string.Empty,
    };

    /// <summary>
    /// Two server reasons share one sentence. Unknown reasons are shown raw.
    /// </summary>
    public static string HandoffReason(string reason) => reason switch
    {
        "ai_intent" => T("Die KI hat den Wunsch nach einem Menschen erkannt.", "The AI recognized a request for a human."),
        "visitor_request" or "human_requested" => T("Der Besucher hat ausdrücklich nach einem Menschen gefragt.", "The visitor explicitly asked for a human."),
        "low_confidence" => T("Die KI war sich ihrer Antwort nicht sicher.", "The AI was unsure about its answer."),
        "billing_dispute" => T("Es geht um eine strittige Rechnung.", "A disputed invoice."),
        "refund_overdue" => T("Eine Rückerstattung ist überfällig.", "A refund is overdue."),
        "complaint" => T("Der Besucher hat sich beschwert.", "The visitor complained."),
        _ => reason ?? string.Empty,
    };

    /// <summary>
    /// Taken from the Windows display language when the class is first used,
    /// and changed only by <see cref="SetLanguage"/>, so every string stays cheap.
    /// </summary>
    public static bool IsGerman { get; private set; } =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

    /// <summary>
    /// Reads IsGerman on every call and caches nothing, so after SetLanguage each property returns
    /// the new language the next time it is read. Values a caller has already read keep the old
    /// language until they are read again.
    /// </summary>
    private static string T(string german, string english) => IsGerman ? german : english;

    /// <summary>
    /// Formats with the app's Culture rather than the thread culture. So "{0:N0}" with 1234 gives
    /// "1.234" in German and "1,234" in English, whatever the machine's regional settings are. The
    /// arguments are boxed into the params array.
    /// </summary>
    private static string F(string format, params object[] args) => string.Format(Culture, format, args);
}
