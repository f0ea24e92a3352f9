/*
 * Backs the Settings window by reading and writing launcher settings through the composition. No
 * copy is kept: each getter reloads the settings, and each setter saves a changed copy through
 * Save, which then raises a change for every property. Texts are looked up through the loc
 * function on each read, so a Raise(null) after a language switch re-reads them all. Account state
 * comes from Auth and trust state from Catalog. Message holds the latest refusal or failure text
 * shown to the user.
 */
using System.Runtime.CompilerServices;
using HLauncher.Core;
using HLauncher.Core.Auth;

namespace HLauncher.App.ViewModels;

/// <summary>The Settings window. Every toggle writes the file at once.</summary>
public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Download limits in MB/s; 0 means no limit and is stored as a null rate.
    /// </summary>
    public static readonly IReadOnlyList<int> SpeedChoicesMbps = [0, 1, 5, 10];

    readonly Composition composition;
    readonly Func<Loc> loc;
    readonly Action languageChanged;
    string _message;

    public SettingsViewModel(Composition c, Func<Loc> loc, Action languageChanged)
    {
        composition = c;
        this.loc = loc;
        this.languageChanged = languageChanged;
        _message = "";
    }

    /// <summary>
    /// Load runs on every access, so each read sees what Settings.Load returns at that moment.
    /// </summary>
    LauncherSettings S => composition.Settings.Load();
    /// <summary>
    /// Calls loc on each use, so texts follow whichever language is current.
    /// </summary>
    Loc L => loc();

    /// <summary>A refusal to show.</summary>
    public string Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    public int LanguageIndex
    {
        // IndexOf gives -1 for a stored language not in Supported; Max turns that into 0, the
        // first language.
        get => Math.Max(0, Languages.Supported.ToList().IndexOf(S.Language));
        set
        {
            // Re-selecting the current language or passing an out-of-range index saves nothing and
            // skips the callback.
            if (value == LanguageIndex || value < 0 || value >= Languages.Supported.Count) return;
            Save(S with { Language = Languages.Supported[value] });
            languageChanged();
            // Raised again after languageChanged has run, so texts re-read once that callback has
            // done its work.
            Raise(null);
        }
    }

    public string TitleText => L["settings.title"];
    public string LanguageText => L["settings.language"];
    public string LibraryText => L["settings.library"];
    public string LibraryHintText => L["settings.libraryHint"];
    public string ChooseText => L["settings.libraryChoose"];
    public string SpeedText => L["settings.speed"];
    public string LoggingText => L["settings.logging"];
    public string CrashText => L["settings.crash"];
    public string CrashHintText => L["settings.crashHint"];
    public string SignInText => L["account.signIn"];
    public string SignOutText => L["account.signOut"];
    public string ResetTrustText => L["settings.resetTrust"];
    public string CloseText => L["btn.close"];

    public string GeneralText => L["settings.general"];
    public string DownloadsText => L["settings.downloads"];
    public string PrivacyText => L["settings.privacy"];
    public string AccountTitleText => L["settings.account"];
    public string LoggingHintText => L["settings.loggingHint"];
    public string TrayText => L["settings.tray"];
    public string TrayHintText => L["settings.trayHint"];
    public string AboutText => L["settings.about"];
    public string SiteText => L["settings.site"];
    public string TermsText => L["signin.termsLink"];
    public string SupportHintText => L["settings.supportHint"];
    /// <summary>Per-language support mail.</summary>
    public string SupportMail => CentralUrls.SupportMail(S.Language);

    public void OpenSite() => composition.Platform.OpenUri("https://launcher.example/");
    public void OpenTerms() => composition.Platform.OpenUri(SignInViewModel.TermsUrl);
    public void OpenSupport() => composition.Platform.OpenUri(CentralUrls.SupportPage(S.Language));
    public string ReportText => L["settings.report"];
    /// <summary>
    /// Puts Composition.Version into the card.version text.
    /// </summary>
    public string VersionText => L.Format("card.version", Composition.Version);

    public bool KeepInTray
    {
        get => S.KeepInTray;
        set => Save(S with { KeepInTray = value });
    }

    /// <summary>The one library root. Until chosen, the Games folder.</summary>
    public string LibraryRoot => S.LibraryRoot ?? composition.Paths.Games;

    public void ChooseLibrary(string folder)
    {
        // Problem returns null for an acceptable folder; otherwise its text goes into Message and
        // nothing is saved.
        string? refusal = LibraryRoots.Problem(folder, composition.Platform, composition.Paths);
        if (refusal != null)
        {
            Message = L.Format("settings.libraryRefused", refusal);
            return;
        }
        Save(S with { LibraryRoot = folder });
        Message = "";
        Raise(nameof(LibraryRoot));
    }

    /// <summary>Index into SpeedLabels. 0 stores as null.</summary>
    public int SpeedIndex
    {
        get
        {
            // A null rate reads as 0; bytes are divided down to whole MB, e.g. 5242880 gives 5,
            // which is index 2.
            int mb = (int)((S.BytesPerSecond ?? 0) / (1024 * 1024));
            int index = SpeedChoicesMbps.ToList().IndexOf(mb);
            // A stored rate not among the choices, e.g. 3 MB/s, shows as index 0, no limit.
            return index < 0 ? 0 : index;
        }
        set
        {
            // Out-of-range indexes are clamped, e.g. -1 picks 0 and 9 picks 10 MB/s.
            int mb = SpeedChoicesMbps[Math.Clamp(value, 0, SpeedChoicesMbps.Count - 1)];
            // The cast to long comes before the multiply; 10 MB/s stores as 10485760 bytes per
            // second.
            Save(S with { BytesPerSecond = mb == 0 ? null : (long)mb * 1024 * 1024 });
        }
    }

    /// <summary>
    /// Labels are rebuilt in the current language on each read, in the same order as
    /// SpeedChoicesMbps, so SpeedIndex addresses both lists.
    /// </summary>
    public IReadOnlyList<string> SpeedLabels =>
        [.. SpeedChoicesMbps.Select(m => m == 0 ? L["settings.speedNone"] : $"{m} MB/s")];

    public bool Logging
    {
        get => S.Logging;
        set => Save(S with { Logging = value });
    }

    public bool CrashReports
    {
        get => S.SendCrashReports;
        set => Save(S with { SendCrashReports = value });
    }

    /// <summary>
    /// Shows only whether Auth holds a stored session.
    /// </summary>
    public bool SignedIn => composition.Auth.HasStoredSession;

    public string AccountText => SignedIn ? L["account.signedIn"] : L["account.signedOut"];

    /// <summary>The session changed elsewhere (the sign-in card, the main window).</summary>
    public void AccountChanged() { Raise(nameof(SignedIn)); Raise(nameof(AccountText)); }

    public bool HasTrustProblem => composition.Catalog.TrustProblem != null;

    /// <summary>Re-reads every value; the trust problem changes with each catalogue refresh.</summary>
    public void Refresh() => Raise(null);

    public async Task SignInAsync()
    {
        // A null token result counts as failure and sets the failed text; success clears Message.
        var tokens = await composition.Auth.SignInAsync(CancellationToken.None);
        Message = tokens == null ? L["status.signInFailed"] : "";
        Raise(nameof(SignedIn));
        Raise(nameof(AccountText));
    }

    public async Task SignOutAsync()
    {
        // False from SignOutAsync sets the failure text; true clears Message.
        bool ok = await composition.Auth.SignOutAsync(CancellationToken.None);
        Message = ok ? "" : L["status.signOutFailed"];
        Raise(nameof(SignedIn));
        Raise(nameof(AccountText));
    }

    public void ResetTrust()
    {
        composition.Catalog.ResetTrust();
        // Only HasTrustProblem is raised; Refresh re-reads everything.
        Raise(nameof(HasTrustProblem));
    }

    /// <summary>
    /// Every setting change goes through here, and exceptions from Settings.Save are not caught.
    /// </summary>
    void Save(LauncherSettings s)
    {
        composition.Settings.Save(s);
        // A null name tells bindings that every property changed, so all values re-read the new
        // settings.
        Raise(null);
    }
}
