/*
 * The launcher's texts in Italian and English (UserSettings.Languages). T formats a text of the
 * current language; the indexer lets XAML bind labels, and SetLanguage raises PropertyChanged so
 * that bound labels and the view models' texts follow a change at once. A key missing in English
 * falls back to Italian, and an unknown key shows itself.
 */
using System.ComponentModel;
using System.Globalization;
using RalleDex.Launcher.Core.Configuration;

namespace RalleDex.Launcher.Desktop;

/// <summary>
/// Only the shared Instance is used here. The texts table is static and the current language lives
/// on that instance, so every binding and every call to T reads the same language.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// XAML binds labels through this instance's indexer, and MainViewModel subscribes to its
    /// PropertyChanged to re-raise its own localized properties.
    /// </summary>
    public static Loc Instance { get; } = new();

    // Per chiave: [italiano, inglese], nell'ordine di UserSettings.Languages.
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        ["AuthProvider"] = ["Accesso: {0}", "Sign-in: {0}"],
        ["Cancelled"] = ["Aggiornamento annullato", "Update cancelled"],
        ["GameClosed"] = ["Gioco chiuso", "Game closed"],
        ["GameClosedCode"] = ["Gioco chiuso con codice {0}", "Game closed with code {0}"],
        ["GameStarted"] = ["Gioco avviato", "Game started"],
        ["InstallNeeded"] = ["Gioco da installare {0}", "Game to install {0}"],
        ["InvalidNumber"] = ["Il limite di download deve essere un numero intero", "The download limit must be a whole number"],
        ["LauncherUpdateAsk"] = ["È disponibile il launcher {0}. Aggiornarlo ora?", "Launcher {0} is available. Update now?"],
        ["LoggedInAs"] = ["Connesso come {0}", "Signed in as {0}"],
        ["NewsEmpty"] = ["Nessuna notizia", "No news"],
        ["NewsLoading"] = ["Caricamento notizie…", "Loading news…"],
        ["NewsUnavailable"] = ["Notizie non disponibili", "News unavailable"],
        ["NotInstalled"] = ["non installato", "not installed"],
        ["NotLoggedIn"] = ["Non hai effettuato l'accesso", "You are not signed in"],
        ["NotLoggedInShort"] = ["Ospite", "Guest"],
        ["PhaseChecking"] = ["Controllo", "Checking"],
        ["PhaseVerifying"] = ["Verifica dei file", "Verifying files"],
        ["PhaseDownloading"] = ["Download", "Downloading"],
        ["PhaseApplying"] = ["Installazione", "Installing"],
        ["PhaseDone"] = ["Completato", "Done"],
        ["Play"] = ["GIOCA", "PLAY"],
        ["PlayInstall"] = ["INSTALLA", "INSTALL"],
        ["PlayRunning"] = ["IN GIOCO", "PLAYING"],
        ["PlayUpdate"] = ["AGGIORNA", "UPDATE"],
        ["PlayWait"] = ["ATTENDI…", "WAIT…"],
        ["PlayersOnline"] = ["{0} giocatori online", "{0} players online"],
        ["ProgressSize"] = ["{0} di {1} · mancano {2}", "{0} of {1} · {2} left"],
        ["RepairDone"] = ["Riparazione completata: {0} file sistemati", "Repair done: {0} files fixed"],
        ["RepairNeeded"] = ["{0} file da riparare ({1})", "{0} files to repair ({1})"],
        ["RepairNothing"] = ["Riparazione completata: nessun file da sistemare", "Repair done: nothing to fix"],
        ["ServerUnknown"] = ["Stato del server sconosciuto", "Server status unknown"],
        ["ServerOnline"] = ["Server online", "Server online"],
        ["ServerOffline"] = ["Server offline", "Server offline"],
        ["ServerMaintenance"] = ["Server in manutenzione", "Server under maintenance"],
        ["SessionExpires"] = ["scade il {0}", "expires {0}"],
        ["SettingsSaved"] = ["Impostazioni salvate", "Settings saved"],
        ["TrustedDevice"] = ["Questo PC è fidato fino al {0}", "This PC is trusted until {0}"],
        ["TwoFactorMustEnroll"] = ["Due fattori obbligatori: attivali", "Two factors required: turn them on"],
        ["TwoFactorOff"] = ["Due fattori non attivi", "Two factors off"],
        ["TwoFactorOn"] = ["Due fattori attivi", "Two factors on"],
        ["TwoFactorOnRequired"] = ["Due fattori attivi (obbligatori)", "Two factors on (required)"],
        ["UnexpectedError"] = ["Errore inatteso: {0}", "Unexpected error: {0}"],
        ["UpToDate"] = ["Gioco aggiornato", "Game up to date"],
        ["UpdateAvailable"] = ["Versione {0} disponibile ({1})", "Version {0} available ({1})"],
        ["UpdateChecking"] = ["Controllo aggiornamenti…", "Checking for updates…"],
        ["UpdateDone"] = ["Gioco aggiornato alla versione {0}", "Game updated to version {0}"],
        ["UpdateError"] = ["Controllo aggiornamenti non riuscito", "Update check failed"],
        ["UpdateMandatory"] = ["Aggiornamento obbligatorio alla {0} ({1})", "Mandatory update to {0} ({1})"],
        ["UpdateUnknown"] = ["Stato degli aggiornamenti sconosciuto", "Update status unknown"],
        ["UpdateWorking"] = ["Aggiornamento in corso…", "Updating…"],
        ["UpdatesDisabled"] = ["Aggiornamenti disattivati", "Updates disabled"],
        // Etichette delle viste.
        ["NavHome"] = ["Home", "Home"],
        ["NavAccount"] = ["Account", "Account"],
        ["NavSettings"] = ["Impostazioni", "Settings"],
        ["Website"] = ["Sito web", "Website"],
        ["Dismiss"] = ["Chiudi", "Dismiss"],
        ["HeadingGame"] = ["Gioco", "Game"],
        ["HeadingServer"] = ["Server", "Server"],
        ["HeadingNews"] = ["Notizie", "News"],
        ["HeadingAccount"] = ["Account", "Account"],
        ["HeadingTwoFactor"] = ["Due fattori", "Two factors"],
        ["HeadingSettings"] = ["Impostazioni", "Settings"],
        ["InstalledVersion"] = ["Versione installata:", "Installed version:"],
        ["ClientVersion"] = ["Client:", "Client:"],
        ["Cancel"] = ["Annulla", "Cancel"],
        ["CheckUpdates"] = ["Controlla aggiornamenti", "Check for updates"],
        ["Refresh"] = ["Aggiorna", "Refresh"],
        ["ReadMore"] = ["Leggi tutto", "Read more"],
        ["Username"] = ["Nome utente", "Username"],
        ["Password"] = ["Password", "Password"],
        ["Code"] = ["Codice dei due fattori (o di recupero)", "Two-factor code (or recovery code)"],
        ["Remember"] = ["Ricordami su questo PC", "Remember me on this PC"],
        ["Login"] = ["Accedi", "Sign in"],
        ["Register"] = ["Non hai un account? Registrati", "No account? Register"],
        ["Logout"] = ["Esci", "Sign out"],
        ["EnrollNotice"] = ["Il tuo account deve attivare i due fattori prima di giocare", "Your account must turn on two factors before playing"],
        ["StartTwoFactor"] = ["Attiva i due fattori", "Turn on two factors"],
        ["Secret"] = ["Segreto da inserire nell'app del telefono", "Secret for the phone app"],
        ["OtpUri"] = ["Oppure questo indirizzo (otpauth)", "Or this address (otpauth)"],
        ["TwoFactorCode"] = ["Codice a sei cifre dell'app", "Six-digit code from the app"],
        ["ConfirmTwoFactor"] = ["Conferma", "Confirm"],
        ["NewRecoveryCodes"] = ["Nuovi codici di recupero", "New recovery codes"],
        ["DisableTwoFactor"] = ["Disattiva i due fattori", "Turn off two factors"],
        ["RecoveryCodes"] = ["Codici di recupero: conservali, valgono una volta sola", "Recovery codes: keep them, each works once"],
        ["ForgetDevices"] = ["Dimentica i PC fidati", "Forget trusted PCs"],
        ["GameDirectory"] = ["Cartella del gioco", "Game folder"],
        ["Browse"] = ["Sfoglia…", "Browse…"],
        ["AutoCheckUpdates"] = ["Controlla gli aggiornamenti all'avvio", "Check for updates at start"],
        ["LaunchAfterUpdate"] = ["Avvia il gioco dopo l'aggiornamento", "Start the game after updating"],
        ["MinimizeOnLaunch"] = ["Riduci a icona il launcher all'avvio del gioco", "Minimise the launcher when the game starts"],
        ["CloseOnLaunch"] = ["Chiudi il launcher all'avvio del gioco", "Close the launcher when the game starts"],
        ["Language"] = ["Lingua", "Language"],
        ["DownloadLimit"] = ["Limite di download in KB/s (0 = nessun limite)", "Download limit in KB/s (0 = none)"],
        ["Save"] = ["Salva", "Save"],
        ["Reset"] = ["Annulla le modifiche", "Revert changes"],
        ["Repair"] = ["Ripara il gioco", "Repair the game"],
        ["OpenLogs"] = ["Apri la cartella dei log", "Open the log folder"],
        ["SettingsPath"] = ["File delle impostazioni:", "Settings file:"],
    };

    /// <summary>
    /// This event is raised only by SetLanguage, always with an empty property name.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// It starts at the first entry of UserSettings.Languages, which is the Italian column at index
    /// 0. InitializeAsync later switches it to the saved language.
    /// </summary>
    public string Language { get; private set; } = UserSettings.Languages[0];

    /// <summary>
    /// The indexer is read-only; only SetLanguage changes which column it returns.
    /// </summary>
    public string this[string key]
    {
        get
        {
            // The lookup uses the dictionary's default comparer and is case-sensitive, so "play"
            // does not match "Play" and is returned as the text "play".
            if (!Texts.TryGetValue(key, out var texts)) return key;
            // The position of the language in UserSettings.Languages selects the column. A name
            // not in that list gives -1.
            var index = Array.IndexOf(UserSettings.Languages, Language);
            // For "GameStarted" with the language at index 1, this returns "Game started". With
            // -1, or an index past the end of an entry's array, it returns element 0, the Italian
            // text.
            return index >= 0 && index < texts.Length ? texts[index] : texts[0];
        }
    }

    /// <summary>
    /// Any string is accepted without a check. A name outside UserSettings.Languages makes every
    /// lookup return the Italian texts, and the event fires even when the language is unchanged.
    /// </summary>
    public void SetLanguage(string language)
    {
        // The setter is private, so this method is the only way to change the language, which
        // keeps Language and the raised notification in step.
        Language = language;
        // Un nome vuoto aggiorna tutti i binding, anche quelli dell'indicizzatore.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Numbers and dates are formatted with the thread's current culture, not the chosen launcher
    /// language. T("PlayersOnline", 42) gives "42 players online" in English. Each placeholder
    /// needs an argument, so T("UpdateAvailable") with no arguments makes string.Format throw
    /// FormatException.
    /// </summary>
    public static string T(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, Instance[key], args);
}
