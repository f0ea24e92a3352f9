using System.Runtime.CompilerServices;
using HLauncher.Core;
using HLauncher.Core.Auth;

namespace HLauncher.App.ViewModels;

/// <summary>The sign-in window's state: one card, Login/Register tabs, a busy flag, and what to say.</summary>
public sealed class SignInViewModel : ViewModelBase
{
    public const string ForgotUrl = "https://account.launcher.example/reset-password";
    public const string TermsUrl = "https://launcher.example/legal/terms.tr.html";
    const int MinPasswordLength = 8;

    readonly Composition composition;
    readonly Func<Loc> loc;
    readonly Func<Task> signedIn;

    bool _registering;
    bool _busy;
    string _error;
    string _notice;
    string _login;

    public SignInViewModel(Composition c, Func<Loc> loc, Func<Task> signedIn)
    {
        composition = c;
        this.loc = loc;
        this.signedIn = signedIn;
        _error = "";
        _notice = "";
        _login = "";
        Username = "";
        Email = "";
        Remember = true;
    }

    Loc L => loc();

    /// <summary>True on the Register tab, false on Login.</summary>
    public bool Registering
    {
        get => _registering;
        set
        {
            // Only a real tab change clears the error and relabels the button.
            if (Set(ref _registering, value))
            {
                Error = "";
                Raise(nameof(SubmitText));
                Raise(nameof(LoginTabSelected));
            }
        }
    }

    /// <summary>The Login tab's Checked binding.</summary>
    public bool LoginTabSelected => !Registering;

    /// <summary>True while a request is in flight.</summary>
    public bool Busy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) { Raise(nameof(SubmitText)); Raise(nameof(Idle)); } }
    }

    public bool Idle => !Busy;

    /// <summary>The last refusal in plain words. Changing Registering clears it.</summary>
    public string Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => Error.Length > 0;

    /// <summary>Outcomes worth telling without being an error, for example please log in after registering.</summary>
    public string Notice
    {
        get => _notice;
        private set { if (Set(ref _notice, value)) Raise(nameof(HasNotice)); }
    }

    public bool HasNotice => Notice.Length > 0;

    /// <summary>Username or email.</summary>
    public string Login
    {
        get => _login;
        set => Set(ref _login, value);
    }

    public string Username { get; set; }
    public string Email { get; set; }

    /// <summary>A checkbox on the Register tab.</summary>
    public bool AcceptTerms { get; set; }

    public bool Remember { get; set; }

    public string RememberText => L["signin.remember"];

    public string TitleText => L["signin.title"];
    public string TabLoginText => L["signin.tabLogin"];
    public string TabRegisterText => L["signin.tabRegister"];
    public string LoginText => L["signin.login"];
    public string PasswordText => L["signin.password"];
    public string Password2Text => L["signin.password2"];
    public string UsernameText => L["signin.username"];
    public string EmailText => L["signin.email"];
    public string TermsText => L["signin.terms"];
    public string TermsLinkText => L["signin.termsLink"];
    public string ForgotText => L["signin.forgot"];
    public string SubmitText => Busy ? L["signin.busy"] : Registering ? L["signin.submitRegister"] : L["signin.submitLogin"];

    public void LanguageChanged() => Raise(null);

    public void OpenForgot() => composition.Platform.OpenUri(ForgotUrl);
    public void OpenTerms() => composition.Platform.OpenUri(TermsUrl);

    /// <summary>Submit. Busy guards the rest, so a second press while a request is in flight does nothing.</summary>
    public async Task SubmitAsync(string password, string password2)
    {
        // Busy is set before the first await, so a second press on the UI thread returns here.
        if (Busy) return;
        Error = "";
        Notice = "";
        // Checks run only for registering; login goes straight to the server.
        if (Registering)
        {
            string? problem = Problem(password, password2);
            if (problem != null) { Error = problem; return; }
        }
        // The finally clears Busy even if the request throws, so the form never stays locked.
        Busy = true;
        try
        {
            if (Registering) await RegisterAsync(password);
            else await SignInAsync(Login, password);
        }
        finally { Busy = false; }
    }

    /// <summary>Client-side checks the server would refuse anyway, said before it can be refused.</summary>
    string? Problem(string password, string password2)
    {
        // Order decides which single message shows: length first, then mismatch, then terms.
        if (password.Length < MinPasswordLength) return L["signin.short"];
        if (password != password2) return L["signin.mismatch"];
        if (!AcceptTerms) return L["signin.needTerms"];
        return null;
    }

    /// <summary>
    /// Overwrite the file's answer with the box, once the login worked.
    /// Failing to save is only a log line, the login still worked.
    /// </summary>
    void KeepRemember()
    {
        var s = composition.Settings.Load();
        // No write when the file already agrees with the box.
        if (s.RememberSession == Remember) return;
        try { composition.Settings.Save(s with { RememberSession = Remember }); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { composition.Log.Warn("settings.remember.failed", e); }
    }

    async Task SignInAsync(string login, string password)
    {
        var tokens = await composition.Auth.SignInWithPasswordAsync(login, password, CancellationToken.None);
        if (tokens != null)
        {
            KeepRemember();
            // Remember is saved before the callback so whatever runs next reads the new choice.
            await signedIn();
            return;
        }
        // LastProblem and RetryAfterSeconds are read right after the failed call they describe.
        Error = AuthText(composition.Auth.LastProblem, composition.Auth.RetryAfterSeconds);
    }

    async Task RegisterAsync(string password)
    {
        switch (await composition.Auth.RegisterAsync(Username, Email, password, CancellationToken.None))
        {
            case RegisterOutcome.Ok:
                KeepRemember();
                await signedIn();
                return;
            case RegisterOutcome.CreatedThenLoginFailed:
                // The account exists either way, so show Login instead of leaving the form up on a
                // question whose answer is now yes.
                Login = Email;
                Registering = false;
                Notice = L["signin.createdNoLogin"];
                return;
            case RegisterOutcome.EmailTaken:
                // The email is already registered, so the form switches to Login with it filled
                // in.
                Login = Email;
                Registering = false;
                Error = L["signin.emailTaken"];
                return;
            case RegisterOutcome.UsernameTaken:
                Error = L["signin.usernameTaken"];
                return;
            case RegisterOutcome.Limited:
                Error = L["signin.limited"];
                return;
            case RegisterOutcome.NeedsAppAttestation:
                // This case cannot finish in-app; the web page takes over and it is told as a
                // notice, not an error.
                composition.Platform.OpenUri("https://account.launcher.example/register");
                Notice = L["signin.registerOnWeb"];
                return;
            case RegisterOutcome.Unreachable:
                Error = L["signin.unreachable"];
                return;
            default:
                // A server message wins over the generic text when there is one.
                Error = composition.Auth.LastMessage ?? L["signin.invalid"];
                return;
        }
    }

    string AuthText(AuthProblem problem, int retryAfterSeconds) => problem switch
    {
        AuthProblem.InvalidCredentials => L["signin.wrong"],
        AuthProblem.Locked => L.Format("signin.locked", Math.Max(1, (retryAfterSeconds + 59) / 60)),
        AuthProblem.Limited => L["signin.limited"],
        AuthProblem.Unreachable => L["signin.unreachable"],
        _ => L["signin.refused"],
    };
}
