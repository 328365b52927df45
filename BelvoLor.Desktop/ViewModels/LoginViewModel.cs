/*
 * Drives a sign-in screen through the restoring, email, code, password, two-factor and deletion
 * steps. InitializeAsync first tries a silent token restore, and ContinueAsync checks that the
 * account exists before sending an email code. Every network action goes through RunAsync, which
 * sets IsBusy and turns exceptions into error text; Handle then moves a LoginResult into the
 * signed-in, two-factor or deletion outcome. A single one-second DispatcherTimer serves both the
 * resend countdown and the two-factor deadline, and it stops itself once neither needs it.
 */
using System.Net;
using System.Net.Mail;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels;

/// <summary>Login flow: email → code (passwordless) or email → password (optional), with a
/// two-factor step and an account-scheduled-for-deletion step.</summary>
public partial class LoginViewModel : ViewModelBase, IDisposable
{
    /// <summary>Cooldown before the confirmation code can be requested again.</summary>
    private static readonly TimeSpan ResendDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The pending two-factor token counts as usable for this long, measured locally from the
    /// moment Handle receives it.
    /// </summary>
    private static readonly TimeSpan TwoFactorLifetime = TimeSpan.FromMinutes(5);

    private readonly AuthSession _session;
    private readonly IAppSettingsStore _settings;
    private readonly IUrlLauncher _urlLauncher;
    /// <summary>
    /// Started by StartResendCountdown and by the two-factor branch of Handle; stopped in
    /// OnTimerTick, on sign-in and in Dispose.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Set only by a TwoFactorRequired result and cleared by BackToEmail; OnTimerTick and
    /// SubmitTwoFactorAsync treat null as no pending two-factor step.
    /// </summary>
    private string? _pendingToken;
    private DateTimeOffset _twoFactorDeadline;
    /// <summary>
    /// Starts at the default value, so before any code is sent the remaining time is negative and
    /// ResendSeconds computes to 0.
    /// </summary>
    private DateTimeOffset _resendAvailableAt;

    public LoginViewModel(AuthSession session, IAppSettingsStore settings, IUrlLauncher urlLauncher, AppConfiguration configuration, string? notice)
    {
        _session = session;
        _settings = settings;
        _urlLauncher = urlLauncher;

        IsDemo = configuration.IsDemo;
        // Prefills the last email that signed in; in demo mode with nothing stored, it uses the
        // demo account address instead.
        Email = settings.Settings.LastEmail ?? (IsDemo ? "agent@demo.example" : string.Empty);
        InfoMessage = notice;

        // Ticks once per second but is not started here; ticks run on the UI dispatcher, so the
        // tick handler may set bound properties directly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => OnTimerTick();
    }

    /// <summary>Raised once the user is signed in; carries no user after a silent restore.</summary>
    public event EventHandler<UserInfo?>? SignedIn;

    public bool IsDemo { get; }

    public string DemoHint =>
        L.DemoHint("agent@demo.example", "123456", "demo1234",
            "2fa@demo.example", "loeschung@demo.example");

    /// <summary>
    /// Changing the step raises change notifications for every Is…Step flag and for both headings,
    /// so the view switches panels from this one property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRestoringStep), nameof(IsEmailStep), nameof(IsCodeStep), nameof(IsPasswordStep), nameof(IsTwoFactorStep), nameof(IsDeletionStep), nameof(Heading), nameof(Subheading))]
    public partial LoginStep Step { get; private set; } = LoginStep.Email;

    public bool IsRestoringStep => Step == LoginStep.Restoring;

    public bool IsEmailStep => Step == LoginStep.Email;

    public bool IsCodeStep => Step == LoginStep.Code;

    public bool IsPasswordStep => Step == LoginStep.Password;

    public bool IsTwoFactorStep => Step == LoginStep.TwoFactor;

    public bool IsDeletionStep => Step == LoginStep.Deletion;

    public string Heading => Step switch
    {
        LoginStep.TwoFactor => L.TwoFactorTitle,
        LoginStep.Deletion => L.DeletionTitle,
        _ => L.SignInTitle
    };

    public string Subheading => Step switch
    {
        LoginStep.TwoFactor => L.TwoFactorSubtitle,
        LoginStep.Deletion => string.Empty,
        _ => L.SignInSubtitle
    };

    [ObservableProperty]
    public partial string Email { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Code { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Password { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string TwoFactorCode { get; set; } = string.Empty;

    /// <summary>Stay signed in on this device — passed along when completing the two-factor step.</summary>
    [ObservableProperty]
    public partial bool TrustDevice { get; set; }

    [ObservableProperty]
    public partial bool HasPassword { get; private set; }

    /// <summary>
    /// Re-evaluates the guarded commands whenever busy state flips; UsePassword, Back, OpenWebApp
    /// and OpenErrorLink have no guard and stay enabled during a request.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand), nameof(SubmitCodeCommand), nameof(SubmitPasswordCommand), nameof(SubmitTwoFactorCommand), nameof(ResendCodeCommand), nameof(UseCodeCommand), nameof(RetryRestoreCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; private set; }

    /// <summary>Text of the action link of the current error.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorLink))]
    public partial string? ErrorLinkText { get; private set; }

    /// <summary>Target of <see cref="ErrorLinkText"/> — opened via the URL launcher.</summary>
    [ObservableProperty]
    public partial Uri? ErrorLink { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfo))]
    public partial string? InfoMessage { get; private set; }

    /// <summary>True after the silent restore attempt failed with an error and may be retried.</summary>
    [ObservableProperty]
    public partial bool CanRetryRestore { get; private set; }

    /// <summary>Seconds until a new code may be requested; zero when the action is available.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResendText))]
    [NotifyCanExecuteChangedFor(nameof(ResendCodeCommand))]
    public partial int ResendSeconds { get; private set; }

    [ObservableProperty]
    public partial string? TwoFactorRemainingText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string? DeletionText { get; private set; } = string.Empty;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// Link text is non-null only when ShowError(Exception) received a link, so the link is never
    /// shown without a target.
    /// </summary>
    public bool HasErrorLink => ErrorLinkText is not null;

    public bool HasInfo => !string.IsNullOrEmpty(InfoMessage);

    /// <summary>
    /// Shows a countdown while ResendSeconds is positive and the plain resend label once it reaches
    /// zero.
    /// </summary>
    public string ResendText => ResendSeconds > 0 ? L.ResendIn(ResendSeconds) : L.ResendCode;

    /// <summary>Tries the silent token restore; falls back to the email step when nothing is restored.</summary>
    public async Task InitializeAsync()
    {
        // The preferred tenant is copied into the session before the restore, so a restored
        // session can use it.
        Step = LoginStep.Restoring;
        CanRetryRestore = false;
        ErrorMessage = null;
        _session.PreferredTenantId = _settings.Settings.PreferredTenantId;

        bool restored;
        try
        {
            restored = await _session.TryRestoreAsync();
        }
        catch (Exception ex)
        {
            // A thrown restore error leaves the user on the email step with the error shown and
            // retry enabled; a plain false result reaches the email step without an error.
            Step = LoginStep.Email;
            ShowError(ex);
            CanRetryRestore = true;
            return;
        }

        if (restored)
        {
            // The null user marks a silent restore, so subscribers cannot take user details from
            // this event in that case.
            SignedIn?.Invoke(this, null);
            return;
        }

        Step = LoginStep.Email;
    }

    /// <summary>Shows an informational note (for example the session-expired hint).</summary>
    public void ShowNotice(string notice)
    {
        InfoMessage = notice;
        // A notice that arrives while the restore is still showing switches to the email step so
        // the note is visible.
        if (Step == LoginStep.Restoring)
            Step = LoginStep.Email;
    }

    public void Dispose() => _timer.Stop();

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ContinueAsync()
    {
        var email = Email.Trim();
        // The email is validated locally before any network call, so malformed input never reaches
        // the server.
        if (!MailAddress.TryCreate(email, out _))
        {
            ShowError(L.EmailInvalid);
            return;
        }

        await RunAsync(async () =>
        {
            var login = await _session.CheckLoginAsync(email);
            // For an unknown account the flow stops here and no code is sent.
            if (!login.Exists)
            {
                ShowError(L.AccountNotFound);
                return;
            }

            HasPassword = login.HasPassword;

            // A code is sent even when the account has a password; the password step is reached
            // only through UsePassword.
            await SendCodeAsync(email);
        });
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task SubmitCodeAsync()
    {
        var code = Code.Trim();
        // Only the length is checked after trimming; a six-character code is sent to the server as
        // it is.
        if (code.Length != 6)
        {
            ShowError(L.CodeLengthInvalid);
            return;
        }

        await RunAsync(async () =>
        {
            var result = await _session.SignInWithEmailCodeAsync(Email.Trim(), code);
            Handle(result);
        }, unauthorizedMessage: L.CodeWrong);
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task SubmitPasswordAsync()
    {
        // The password is not trimmed, and only an empty value is rejected locally.
        if (Password.Length == 0)
        {
            ShowError(L.PasswordRequired);
            return;
        }

        await RunAsync(async () =>
        {
            var result = await _session.SignInWithPasswordAsync(Email.Trim(), Password, _settings.Settings.DeviceId);
            Handle(result);
        }, unauthorizedMessage: L.PasswordWrong);
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task SubmitTwoFactorAsync()
    {
        // Expiry is checked before the request; a submit five or more minutes after the token
        // arrived returns to the email step instead.
        if (_pendingToken is null || DateTimeOffset.UtcNow >= _twoFactorDeadline)
        {
            BackToEmail(L.TwoFactorExpired);
            return;
        }

        var code = TwoFactorCode.Trim();
        if (code.Length == 0)
        {
            ShowError(L.TwoFactorRequired);
            return;
        }

        await RunAsync(async () =>
        {
            var result = await _session.CompleteTwoFactorAsync(_pendingToken, code, _settings.Settings.DeviceId, TrustDevice);
            Handle(result);
        }, unauthorizedMessage: L.TwoFactorWrong);
    }

    [RelayCommand(CanExecute = nameof(CanResend))]
    private Task ResendCodeAsync() => RunAsync(() => SendCodeAsync(Email.Trim()));

    /// <summary>From the member password step to the code.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task UseCodeAsync() => RunAsync(() => SendCodeAsync(Email.Trim()));

    [RelayCommand]
    private void UsePassword()
    {
        ClearMessages();
        // The password field is cleared on every entry to the password step.
        Password = string.Empty;
        Step = LoginStep.Password;
    }

    [RelayCommand]
    private void Back() => BackToEmail();

    /// <summary>
    /// Reruns the whole restore, including resetting the step and the error.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task RetryRestoreAsync() => InitializeAsync();

    [RelayCommand]
    private void OpenWebApp() => _urlLauncher.Open(AppConfiguration.WebAppUrl);

    [RelayCommand]
    private void OpenErrorLink()
    {
        if (ErrorLink is not null)
            _urlLauncher.Open(ErrorLink);
    }

    private bool IsIdle() => !IsBusy;

    private bool CanResend() => !IsBusy && ResendSeconds == 0;

    private async Task SendCodeAsync(string email)
    {
        var result = await _session.StartEmailLoginAsync(email, L.LanguageCode);
        Code = string.Empty;
        Step = LoginStep.Code;
        // ExpiresIn is divided by 60 with integer division and floored at 1: 600 gives 10, and 59
        // gives 1 rather than 0.
        InfoMessage = L.CodeSent(email, Math.Max(1, result.ExpiresIn / 60));
        StartResendCountdown(ResendDelay);
    }

    private void Handle(LoginResult result)
    {
        switch (result)
        {
            case LoginResult.SignedIn signedIn:
                var email = Email.Trim();
                var settings = _settings.Settings;
                // When a different account signs in (ignoring case), the stored preferred tenant
                // is dropped so the previous account's tenant is not applied.
                if (!string.Equals(settings.LastEmail, email, StringComparison.OrdinalIgnoreCase))
                    settings.PreferredTenantId = null;
                settings.LastEmail = email;
                // Settings are saved before SignedIn fires, so handlers see the updated last email
                // and tenant.
                _settings.Save();

                _session.PreferredTenantId = settings.PreferredTenantId;
                _timer.Stop();
                Password = string.Empty;
                SignedIn?.Invoke(this, signedIn.User);
                break;

            case LoginResult.TwoFactorRequired tfa:
                _pendingToken = tfa.PendingToken;
                // The deadline is fixed here; OnTimerTick and SubmitTwoFactorAsync both compare
                // against it.
                _twoFactorDeadline = DateTimeOffset.UtcNow + TwoFactorLifetime;
                TwoFactorCode = string.Empty;
                ClearMessages();
                Step = LoginStep.TwoFactor;
                // Calling the tick at once fills the remaining-time text before the first timer
                // tick arrives.
                OnTimerTick();
                _timer.Start();
                break;

            case LoginResult.DeletionScheduled scheduled:
                // The server date is shown as a short local date in the UI culture, or a dash when
                // none is given.
                var deletionDate = scheduled.ScheduledDeleteAt?.ToLocalTime().ToString("d", L.Culture) ?? "–";
                DeletionText = L.DeletionText(deletionDate);
                ClearMessages();
                Step = LoginStep.Deletion;
                break;
        }
    }

    private async Task RunAsync(Func<Task> action, string? unauthorizedMessage = null)
    {
        // Errors are cleared at the start, but the info message stays, so a notice such as "code
        // sent" remains during the request.
        IsBusy = true;
        ErrorMessage = null;
        ErrorLinkText = null;
        try
        {
            await action();
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized && unauthorizedMessage is not null)
        {
            ShowError(unauthorizedMessage);
        }
        catch (Exception ex)
        {
            ShowError(ex);
            // A server retry hint restarts the resend cooldown; for example, 60 seconds disables
            // resend and counts down from 60.
            if (ex is ApiException { RetryAfter: { } retryAfter })
                StartResendCountdown(retryAfter);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BackToEmail(string? error = null)
    {
        // Clearing the token makes the next tick skip the two-factor branch, so the timer can
        // stop.
        _pendingToken = null;
        ClearMessages();
        if (error is not null)
            ShowError(error);
        Step = LoginStep.Email;
    }

    private void StartResendCountdown(TimeSpan delay)
    {
        // Each call replaces the previous deadline rather than extending it.
        _resendAvailableAt = DateTimeOffset.UtcNow + delay;
        OnTimerTick();
        _timer.Start();
    }

    private void OnTimerTick()
    {
        var now = DateTimeOffset.UtcNow;
        // Rounds up so the label never shows 0 early; 29.2 seconds left shows 30, and a past
        // deadline clamps to 0.
        ResendSeconds = Math.Max(0, (int)Math.Ceiling((_resendAvailableAt - now).TotalSeconds));

        var waitingForTwoFactor = Step == LoginStep.TwoFactor && _pendingToken is not null;
        if (waitingForTwoFactor)
        {
            var remaining = _twoFactorDeadline - now;
            if (remaining <= TimeSpan.Zero)
            {
                // Expiry is also detected here, so the screen leaves the two-factor step on its
                // own without a submit.
                BackToEmail(L.TwoFactorExpired);
                waitingForTwoFactor = false;
            }
            else
            {
                // Formatted as minutes and two-digit seconds, for example 4:59.
                TwoFactorRemainingText = L.TwoFactorRemaining(remaining.ToString(@"m\:ss", L.Culture));
            }
        }

        // The timer keeps running while either countdown is active and stops once both are done.
        if (ResendSeconds == 0 && !waitingForTwoFactor)
            _timer.Stop();
    }

    private void ShowError(Exception exception)
    {
        var userError = ApiErrorText.Describe(exception);
        ErrorMessage = userError.Message;
        // The link text is kept only when a link exists, which keeps HasErrorLink consistent with
        // ErrorLink.
        ErrorLinkText = userError.Link is null ? null : userError.LinkText;
        ErrorLink = userError.Link;
    }

    private void ShowError(string message)
    {
        ErrorMessage = message;
        ErrorLinkText = null;
        ErrorLink = null;
    }

    private void ClearMessages()
    {
        ErrorMessage = null;
        ErrorLinkText = null;
        // Unlike RunAsync, this also clears the info message; ErrorLink is left set but stays
        // hidden because HasErrorLink depends on the text.
        InfoMessage = null;
    }
}
