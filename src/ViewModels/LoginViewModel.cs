/*
 * Drives a sign-in screen against an IAuthService. On start it asks whether a first administrator
 * must be created, then leads the user through bootstrap, password sign-in and a second step that
 * may ask for an authenticator code, a new password, or both. Each server call sets IsBusy, marks
 * the service as being checked, runs under a timeout linked to a lifetime token, and turns
 * failures into status text through LoginFailurePolicy. Connection failures and timeouts start a
 * background monitor that polls until the service answers, and every path that marks the service
 * available stops it. Property setters raise change notifications and re-query the commands whose
 * predicates read them, and Dispose cancels pending work and releases the QR bitmap.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using QRCoder;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ViewModels;

/// <summary>
/// Holds the state of one sign-in flow. The stage flags IsBootstrapMode, IsPasswordStage and
/// IsTotpEnrollmentMode together decide which command can run.
/// </summary>
public sealed class LoginViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IAuthService _auth;
    private string _email = "";
    private string _otpCode = "";
    private string _password = "";
    private string _newPassword = "";
    private string _confirmPassword = "";
    private string _status;
    private bool _isBusy;
    /// <summary>
    /// Starts true so the view shows a checking state before InitializeAsync has run, or for good
    /// when the auth service is disabled.
    /// </summary>
    private bool _isCheckingService = true;
    private bool _isServiceUnavailable;
    private bool _isServiceAvailable;
    private bool _isAuthenticated;
    private bool _isBootstrapMode;
    /// <summary>
    /// Starts in the password stage, so CanLogin can become true as soon as Email and Password are
    /// filled.
    /// </summary>
    private bool _isPasswordStage = true;
    private bool _isTotpEnrollmentMode;
    private bool _requiresPasswordReset;
    /// <summary>
    /// Has no public setter; it changes only through SetRequiresTotp, which also re-queries
    /// VerifyTotpCommand.
    /// </summary>
    private bool _requiresTotp;
    private string _adminEmail = "";
    private string _adminDisplayName;
    private string _bootstrapToken = "";
    private string _totpSetupSecret;
    private Bitmap _totpSetupQr;
    private string _totpSetupUri;
    private string _bootstrapTemporaryPassword;

    /// <summary>
    /// Every operation token is linked to this source. The `when` filters in the catch blocks check
    /// it to tell a closing window apart from a timeout.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Non-null while a monitor loop is running, which lets StartServiceMonitor refuse to start a
    /// second one; MarkServiceAvailable and Dispose cancel it and set it back to null.
    /// </summary>
    private CancellationTokenSource _serviceMonitorCts;
    /// <summary>
    /// Bounds each sign-in and bootstrap call, including both server calls in AttemptLoginAsync,
    /// which share one token.
    /// </summary>
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(15);

    public event PropertyChangedEventHandler PropertyChanged;

    public LoginViewModel(IAuthService auth)
    {
        _auth = auth;
        // Each predicate reads properties whose setters call RaiseCanExecuteChanged on that
        // command, so the buttons follow the form state.
        LoginCommand = new AsyncRelayCommand(AttemptLoginAsync, CanLogin, HandleUnexpectedFailure);
        BootstrapCommand = new AsyncRelayCommand(BootstrapAdminAsync, CanBootstrap, HandleUnexpectedFailure);
        // Has no predicate; ContinueToLogin does nothing unless a bootstrap temporary password is
        // showing.
        ContinueToLoginCommand = new RelayCommand(ContinueToLogin, null);
        // Drops a pending second step and returns to the password stage; it is disabled while a
        // call is in flight.
        BackToLoginCommand = new RelayCommand(() =>
        {
            Password = "";
            ResetChallengeState();
            Status = string.Empty;
        }, () => !IsBusy);
        VerifyTotpCommand = new AsyncRelayCommand(CompleteTotpChallengeAsync, CanCompleteTotp, HandleUnexpectedFailure);
    }

    public AsyncRelayCommand LoginCommand { get; }
    public AsyncRelayCommand BootstrapCommand { get; }
    public RelayCommand ContinueToLoginCommand { get; }
    public RelayCommand BackToLoginCommand { get; }
    public AsyncRelayCommand VerifyTotpCommand { get; }

    public string Email
    {
        get => _email;
        set
        {
            if (_email == value)
            {
                return;
            }

            _email = value;
            OnChanged();
            // CanLogin needs a non-blank Email, so LoginCommand is re-queried on each change.
            LoginCommand.RaiseCanExecuteChanged();
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (_password == value)
            {
                return;
            }

            _password = value;
            OnChanged();
            LoginCommand.RaiseCanExecuteChanged();
        }
    }

    public string OtpCode
    {
        get => _otpCode;
        set
        {
            if (_otpCode == value)
            {
                return;
            }

            _otpCode = value;
            OnChanged();
            // CanCompleteTotp needs a code when TOTP is required, so each keystroke re-queries the
            // verify command.
            VerifyTotpCommand.RaiseCanExecuteChanged();
        }
    }

    public string NewPassword
    {
        get => _newPassword;
        set
        {
            if (_newPassword == value)
            {
                return;
            }

            _newPassword = value;
            OnChanged();
            // CanCompleteTotp checks both length and match against ConfirmPassword, so both
            // setters re-query the verify command.
            VerifyTotpCommand.RaiseCanExecuteChanged();
        }
    }

    public string ConfirmPassword
    {
        get => _confirmPassword;
        set
        {
            if (_confirmPassword == value)
            {
                return;
            }

            _confirmPassword = value;
            OnChanged();
            VerifyTotpCommand.RaiseCanExecuteChanged();
        }
    }

    public string Status
    {
        get => _status;
        private set
        {
            if (_status == value)
            {
                return;
            }

            _status = value;
            OnChanged();
        }
    }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set
        {
            if (_isAuthenticated == value)
            {
                return;
            }

            _isAuthenticated = value;
            OnChanged();
        }
    }

    public bool IsServiceUnavailable
    {
        get => _isServiceUnavailable;
        private set
        {
            if (_isServiceUnavailable == value)
            {
                return;
            }

            _isServiceUnavailable = value;
            OnChanged();
        }
    }

    public bool IsServiceAvailable
    {
        get => _isServiceAvailable;
        private set
        {
            if (_isServiceAvailable == value)
            {
                return;
            }

            _isServiceAvailable = value;
            OnChanged();
        }
    }

    public bool IsCheckingService
    {
        get => _isCheckingService;
        private set
        {
            if (_isCheckingService == value)
            {
                return;
            }

            _isCheckingService = value;
            OnChanged();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value)
            {
                return;
            }

            _isBusy = value;
            OnChanged();
            // Every command except ContinueToLoginCommand tests IsBusy, so all five are re-queried
            // when it flips.
            LoginCommand.RaiseCanExecuteChanged();
            BootstrapCommand.RaiseCanExecuteChanged();
            ContinueToLoginCommand.RaiseCanExecuteChanged();
            BackToLoginCommand.RaiseCanExecuteChanged();
            VerifyTotpCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsBootstrapMode
    {
        get => _isBootstrapMode;
        private set
        {
            if (_isBootstrapMode == value)
            {
                return;
            }

            _isBootstrapMode = value;
            OnChanged();
            LoginCommand.RaiseCanExecuteChanged();
            BootstrapCommand.RaiseCanExecuteChanged();
            // ContinueToLogin has no predicate, so this re-query does not change whether it can
            // run.
            ContinueToLoginCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsPasswordStage
    {
        get => _isPasswordStage;
        private set
        {
            if (_isPasswordStage == value)
            {
                return;
            }

            _isPasswordStage = value;
            OnChanged();
            LoginCommand.RaiseCanExecuteChanged();
            // The password and challenge stages exclude each other, so both LoginCommand and
            // VerifyTotpCommand depend on this flag.
            VerifyTotpCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsTotpEnrollmentMode
    {
        get => _isTotpEnrollmentMode;
        private set
        {
            if (_isTotpEnrollmentMode == value)
            {
                return;
            }

            _isTotpEnrollmentMode = value;
            OnChanged();
            ContinueToLoginCommand.RaiseCanExecuteChanged();
            VerifyTotpCommand.RaiseCanExecuteChanged();
        }
    }

    public bool RequiresPasswordReset
    {
        get => _requiresPasswordReset;
        private set
        {
            if (_requiresPasswordReset == value)
            {
                return;
            }

            _requiresPasswordReset = value;
            OnChanged();
            VerifyTotpCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Read-only for binding; the backing field is changed only by SetRequiresTotp.
    /// </summary>
    public bool RequiresTotp => _requiresTotp;

    public string AdminEmail
    {
        get => _adminEmail;
        set
        {
            var normalized = value?.Trim() ?? "";
            if (_adminEmail == normalized)
            {
                return;
            }

            _adminEmail = normalized;
            OnChanged();
            BootstrapCommand.RaiseCanExecuteChanged();
        }
    }

    public string AdminDisplayName
    {
        get => _adminDisplayName;
        set
        {
            if (_adminDisplayName == value)
            {
                return;
            }

            _adminDisplayName = value;
            OnChanged();
        }
    }

    public string BootstrapToken
    {
        get => _bootstrapToken;
        set
        {
            if (_bootstrapToken == value)
            {
                return;
            }

            // A null value is stored as "".
            _bootstrapToken = value ?? "";
            OnChanged();
        }
    }

    public string TotpSetupSecret
    {
        get => _totpSetupSecret;
        private set
        {
            if (_totpSetupSecret == value)
            {
                return;
            }

            _totpSetupSecret = value;
            OnChanged();
            // HasTotpSetupSecret is derived from this value, so its change is raised by hand.
            OnChanged(nameof(HasTotpSetupSecret));
            BootstrapCommand.RaiseCanExecuteChanged();
            ContinueToLoginCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasTotpSetupSecret => !string.IsNullOrWhiteSpace(TotpSetupSecret);

    public bool HasBootstrapPassword => !string.IsNullOrWhiteSpace(BootstrapTemporaryPassword);

    public Bitmap TotpSetupQr
    {
        get => _totpSetupQr;
        private set
        {
            // The view model owns the bitmap: the old one is disposed when a new value or null is
            // set. The reference check keeps a bitmap from being disposed when it is assigned
            // again.
            if (ReferenceEquals(_totpSetupQr, value)) return;
            _totpSetupQr?.Dispose();
            _totpSetupQr = value;
            OnChanged();
        }
    }

    public string TotpSetupUri
    {
        get => _totpSetupUri;
        private set
        {
            if (_totpSetupUri == value)
            {
                return;
            }

            _totpSetupUri = value;
            OnChanged();
        }
    }

    public string BootstrapTemporaryPassword
    {
        get => _bootstrapTemporaryPassword;
        private set
        {
            if (_bootstrapTemporaryPassword == value)
            {
                return;
            }

            _bootstrapTemporaryPassword = value;
            OnChanged();
            // HasBootstrapPassword is derived from this value and also gates CanBootstrap and
            // ContinueToLogin.
            OnChanged(nameof(HasBootstrapPassword));
        }
    }

    /// <summary>
    /// Enabled only in the password stage outside bootstrap mode, while idle, with both Email and
    /// Password non-blank.
    /// </summary>
    private bool CanLogin()
    {
        return !IsBootstrapMode
            && IsPasswordStage
            && !IsBusy
            && !string.IsNullOrWhiteSpace(Email)
            && !string.IsNullOrWhiteSpace(Password);
    }

    /// <summary>
    /// Turns false once a temporary password is shown, so a second administrator cannot be
    /// requested until ContinueToLogin clears it.
    /// </summary>
    private bool CanBootstrap()
    {
        return IsBootstrapMode
            && !IsBusy
            && !HasBootstrapPassword
            && !string.IsNullOrWhiteSpace(AdminEmail);
    }

    /// <summary>
    /// Sends the password. If the server asks for nothing more, it finishes sign-in at once;
    /// otherwise it moves to the second-step stage.
    /// </summary>
    private async Task AttemptLoginAsync()
    {
        try
        {
            IsBusy = true;
            MarkServiceChecking();
            Status = "Verifying credentials…";
            using var timeout = CreateOperationTimeout();

            var challenge = await _auth.BeginSignInAsync(Email, Password, timeout.Token);
            // Reaching this line means the server answered, so the service is shown as available
            // even when the credentials are rejected.
            MarkServiceAvailable();

            if (!challenge.Success)
            {
                Status = challenge.Error ?? "Sign-in failed.";
                // The password is cleared on both failure and success, so it is not kept after it
                // has been sent.
                Password = "";
                return;
            }

            Password = "";
            // Clears setup from an earlier attempt before this challenge may set new setup data.
            ClearTotpSetup();

            RequiresPasswordReset = challenge.RequiresPasswordReset;
            SetRequiresTotp(challenge.RequiresTotp);
            // Setup data is shown only when the server supplied a non-blank secret. When no URI
            // comes back, one is built from Email and the secret.
            if (challenge.RequiresTotpSetup && !string.IsNullOrWhiteSpace(challenge.TotpSecret))
            {
                SetTotpSetup(challenge.TotpSecret, challenge.TotpUri ?? BuildTotpUri(Email, challenge.TotpSecret));
            }

            // When neither factor is needed, sign-in is completed at once with an empty code and
            // no new password, under the same 15-second token as the first call.
            if (!_requiresTotp && !RequiresPasswordReset)
            {
                var complete = await _auth.CompleteSignInAsync(string.Empty, null, timeout.Token);
                if (complete.Success)
                {
                    Status = "Success";
                    IsAuthenticated = true;
                    return;
                }

                Status = complete.Error ?? "Sign-in failed.";
                return;
            }

            // Sets the setup data and flags again from the same challenge, then switches to the
            // second-step stage.
            EnterTotpChallenge(challenge);
        }
        catch (ServerResponseException ex)
        {
            HandleServiceResponseError(ex.StatusCode);
        }
        catch (ServerProtocolException)
        {
            HandleProtocolFailure();
        }
        catch (HttpRequestException ex)
        {
            HandleConnectionFailure(ex);
        }
        catch (OperationCanceledException) when (!_lifetimeCts.IsCancellationRequested)
        {
            HandleTimeout();
        }
        catch (OperationCanceledException)
        {
            // View model or window is closing.
        }
        catch (Exception)
        {
            HandleUnexpectedFailure();
        }
        finally
        {
            // Runs on every path, so the commands are enabled again after success, failure or
            // cancellation.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns at once when auth is disabled, which leaves IsCheckingService true and the default
    /// password stage in place. Otherwise it probes the service with a shorter 5-second timeout.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!_auth.IsEnabled)
        {
            return;
        }

        try
        {
            IsBusy = true;
            MarkServiceChecking();
            // Leaving enrollment mode here matters, because RefreshServiceStateAsync keeps the
            // current stage while that mode is on.
            ClearTotpSetup();
            IsTotpEnrollmentMode = false;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));

            await RefreshServiceStateAsync(timeout.Token);
        }
        catch (ServerResponseException ex)
        {
            HandleServiceResponseError(ex.StatusCode);
        }
        catch (ServerProtocolException)
        {
            HandleProtocolFailure();
        }
        catch (HttpRequestException ex)
        {
            HandleConnectionFailure(ex);
        }
        catch (OperationCanceledException) when (!_lifetimeCts.IsCancellationRequested)
        {
            HandleTimeout();
        }
        catch (OperationCanceledException)
        {
            // View model or window is closing.
        }
        catch (Exception)
        {
            HandleUnexpectedFailure();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task BootstrapAdminAsync()
    {
        try
        {
            IsBusy = true;
            MarkServiceChecking();
            Status = "Generating administrator credentials…";
            // Clears any earlier temporary password first, so a failed call never leaves an old
            // one on screen.
            BootstrapTemporaryPassword = null;
            using var timeout = CreateOperationTimeout();

            var result = await _auth.BootstrapAdminAsync(AdminEmail, AdminDisplayName, BootstrapToken, timeout.Token);
            MarkServiceAvailable();

            if (!result.Success)
            {
                ClearTotpSetup();
                BootstrapTemporaryPassword = null;
                Status = result.Error ?? "Failed to create administrator.";
                return;
            }

            ClearTotpSetup();
            BootstrapToken = "";
            // Showing the temporary password disables BootstrapCommand and enables
            // ContinueToLogin.
            BootstrapTemporaryPassword = result.TemporaryPassword;
            Status = "Administrator created successfully.";
        }
        catch (ServerResponseException ex)
        {
            HandleServiceResponseError(ex.StatusCode);
        }
        catch (ServerProtocolException)
        {
            HandleProtocolFailure();
        }
        catch (HttpRequestException ex)
        {
            HandleConnectionFailure(ex);
        }
        catch (OperationCanceledException) when (!_lifetimeCts.IsCancellationRequested)
        {
            HandleTimeout();
        }
        catch (OperationCanceledException)
        {
            // View model or window is closing.
        }
        catch (Exception)
        {
            HandleUnexpectedFailure();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs only after a bootstrap produced a temporary password. In bootstrap mode it copies the
    /// admin address into Email but not the password, so the user types the temporary password into
    /// the normal sign-in form.
    /// </summary>
    private void ContinueToLogin()
    {
        if (!HasBootstrapPassword)
        {
            return;
        }

        if (IsBootstrapMode)
        {
            Email = AdminEmail;
        }

        OtpCode = "";
        Password = "";
        BootstrapToken = "";
        NewPassword = "";
        ConfirmPassword = "";
        Status = "Sign in with your temporary password to choose a new password and set up your authenticator.";
        IsBootstrapMode = false;
        IsTotpEnrollmentMode = false;
        IsPasswordStage = true;
        ClearTotpSetup();
        // Cleared last; this turns HasBootstrapPassword false and takes the form out of its
        // post-bootstrap state.
        BootstrapTemporaryPassword = null;
    }

    /// <summary>
    /// Enrollment mode is switched on for any second step, including one that only needs a password
    /// reset. The form inputs are cleared so no values from an earlier challenge remain.
    /// </summary>
    private void EnterTotpChallenge(AuthChallengeResult challenge)
    {
        if (challenge.RequiresTotpSetup && !string.IsNullOrWhiteSpace(challenge.TotpSecret))
        {
            SetTotpSetup(
                challenge.TotpSecret,
                challenge.TotpUri ?? BuildTotpUri(Email, challenge.TotpSecret));
        }
        else
        {
            ClearTotpSetup();
        }

        RequiresPasswordReset = challenge.RequiresPasswordReset;
        SetRequiresTotp(challenge.RequiresTotp);
        IsPasswordStage = false;
        IsTotpEnrollmentMode = true;
        OtpCode = "";
        NewPassword = "";
        ConfirmPassword = "";
        Status = BuildChallengeStatus(challenge);
        VerifyTotpCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The checks run from most to least demanding and the first match wins. For example, a
    /// required setup with no password reset returns the second message even though setup also
    /// implies entering a code.
    /// </summary>
    private string BuildChallengeStatus(AuthChallengeResult challenge)
    {
        if (challenge.RequiresTotpSetup && RequiresPasswordReset)
        {
            return "Scan the QR code, then enter the 6-digit code from your authenticator and choose a new password (minimum 10 characters).";
        }

        if (challenge.RequiresTotpSetup)
        {
            return "Scan the QR code, then enter the 6-digit code from your authenticator.";
        }

        if (_requiresTotp && RequiresPasswordReset)
        {
            return "Enter the 6-digit code from your authenticator, then choose a new password (minimum 10 characters).";
        }

        if (_requiresTotp)
        {
            return "Enter the 6-digit code from your authenticator.";
        }

        if (RequiresPasswordReset)
        {
            return "Choose a new password (minimum 10 characters) to continue.";
        }

        return "Complete sign in.";
    }

    /// <summary>
    /// Enabled only in the second stage while idle, with a code present when TOTP is required. When
    /// a reset is required, the new password must have at least 10 characters and match exactly,
    /// with case counted. For example, "abcdefghi" (9 characters) fails, while "abcdefghij" typed
    /// twice passes.
    /// </summary>
    private bool CanCompleteTotp()
    {
        if (!IsTotpEnrollmentMode || IsPasswordStage || IsBusy)
        {
            return false;
        }

        if (_requiresTotp && string.IsNullOrWhiteSpace(OtpCode))
        {
            return false;
        }

        if (RequiresPasswordReset)
        {
            if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Length < 10)
            {
                return false;
            }

            if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private async Task CompleteTotpChallengeAsync()
    {
        try
        {
            IsBusy = true;
            MarkServiceChecking();
            Status = "Completing sign-in…";
            // Sends the code only when TOTP is required and the new password only when a reset is
            // required; otherwise it sends an empty string and null.
            var otp = _requiresTotp ? OtpCode : string.Empty;
            var newPassword = RequiresPasswordReset ? NewPassword : null;
            using var timeout = CreateOperationTimeout();

            var result = await _auth.CompleteSignInAsync(otp, newPassword, timeout.Token);
            MarkServiceAvailable();

            if (result.Success)
            {
                FinalizeChallengeSuccess();
                return;
            }

            Status = result.Error ?? "Sign-in failed.";
            if (_requiresTotp)
            {
                // A rejected code is cleared so the user types a fresh one.
                OtpCode = "";
            }

            // When the server asks for a restart, or the error is one that ends the challenge, the
            // flow goes back to the password stage and the status tells the user to enter the
            // password again.
            if (result.RequiresRestart || IsFinalChallengeFailure(result.Error))
            {
                Password = "";
                ResetChallengeState();
                Status = (result.Error ?? "Sign-in failed.") + " Enter your password to try again.";
            }

            // Runs again because OtpCode may have been cleared above.
            VerifyTotpCommand.RaiseCanExecuteChanged();
        }
        catch (ServerResponseException ex)
        {
            HandleServiceResponseError(ex.StatusCode);
        }
        catch (ServerProtocolException)
        {
            HandleProtocolFailure();
        }
        catch (HttpRequestException ex)
        {
            HandleConnectionFailure(ex);
        }
        catch (OperationCanceledException) when (!_lifetimeCts.IsCancellationRequested)
        {
            HandleTimeout();
        }
        catch (OperationCanceledException)
        {
            // View model or window is closing.
        }
        catch (Exception)
        {
            HandleUnexpectedFailure();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears all second-step state, including the QR bitmap, before reporting that the user is
    /// authenticated.
    /// </summary>
    private void FinalizeChallengeSuccess()
    {
        ResetChallengeState();
        Status = "Success";
        IsAuthenticated = true;
    }

    /// <summary>
    /// The caller must dispose the returned source. Because it is linked to _lifetimeCts, Dispose
    /// also cancels the operation.
    /// </summary>
    private CancellationTokenSource CreateOperationTimeout()
    {
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        timeout.CancelAfter(OperationTimeout);
        return timeout;
    }

    /// <summary>
    /// Marks the service unreachable and picks the TLS message or the general connection message,
    /// then starts polling for recovery.
    /// </summary>
    private void HandleConnectionFailure(HttpRequestException exception)
    {
        IsCheckingService = false;
        IsServiceAvailable = false;
        IsServiceUnavailable = true;
        Status = LoginFailurePolicy.Message(
            LoginFailurePolicy.IsTlsFailure(exception)
                ? LoginFailureKind.Tls
                : LoginFailureKind.Connection);
        StartServiceMonitor();
    }

    private void HandleTimeout()
    {
        IsCheckingService = false;
        IsServiceAvailable = false;
        IsServiceUnavailable = true;
        Status = LoginFailurePolicy.Message(LoginFailureKind.Timeout);
        StartServiceMonitor();
    }

    /// <summary>
    /// An HTTP error status means the service answered, so it is marked available and any monitor
    /// is stopped.
    /// </summary>
    private void HandleServiceResponseError(int statusCode)
    {
        MarkServiceAvailable();
        Status = LoginFailurePolicy.Message(LoginFailureKind.ServerResponse, statusCode);
    }

    private void HandleProtocolFailure()
    {
        MarkServiceAvailable();
        Status = LoginFailurePolicy.Message(LoginFailureKind.Protocol);
    }

    /// <summary>
    /// Also passed to each AsyncRelayCommand as a failure callback, where it runs outside these
    /// methods' finally blocks, so it clears IsBusy itself. The exception argument is not used.
    /// </summary>
    private void HandleUnexpectedFailure(Exception exception = null)
    {
        MarkServiceAvailable();
        Status = LoginFailurePolicy.Message(LoginFailureKind.Unexpected);
        IsBusy = false;
    }

    /// <summary>
    /// Sets the stage from the server's answer. The status is cleared when no bootstrap is needed.
    /// A challenge under way keeps its stage and status: the answer only shows that the service is
    /// back.
    /// </summary>
    private async Task RefreshServiceStateAsync(CancellationToken ct)
    {
        // A successful answer marks the service available, which also stops a running monitor.
        var requiresBootstrap = await _auth.RequiresBootstrapAsync(ct);
        MarkServiceAvailable();
        // A challenge under way keeps its stage and status.
        if (IsTotpEnrollmentMode)
        {
            return;
        }

        IsBootstrapMode = requiresBootstrap;
        // The two stage flags are set as opposites, so exactly one of bootstrap and password
        // sign-in is active.
        IsPasswordStage = !requiresBootstrap;
        Status = requiresBootstrap ? "Create the first administrator account." : string.Empty;
    }

    private void MarkServiceChecking()
    {
        IsCheckingService = true;
        IsServiceAvailable = false;
        IsServiceUnavailable = false;
    }

    /// <summary>
    /// Cancels and disposes any monitor, and its loop then ends at its next cancellation check. It
    /// also runs from inside the monitor when its own probe succeeds.
    /// </summary>
    private void MarkServiceAvailable()
    {
        IsCheckingService = false;
        IsServiceUnavailable = false;
        IsServiceAvailable = true;
        _serviceMonitorCts?.Cancel();
        _serviceMonitorCts?.Dispose();
        _serviceMonitorCts = null;
    }

    /// <summary>
    /// Starts at most one monitor at a time and never when auth is disabled. The task is not
    /// awaited; it stops itself through its token.
    /// </summary>
    private void StartServiceMonitor()
    {
        if (_serviceMonitorCts != null || !_auth.IsEnabled)
        {
            return;
        }

        _serviceMonitorCts = new CancellationTokenSource();
        _ = MonitorServiceAsync(_serviceMonitorCts.Token);
    }

    /// <summary>
    /// Waits 5 seconds, then probes with its own 5-second timeout, and repeats. For example, if the
    /// service comes back after 12 seconds and the failed probes return quickly, probes run at
    /// about 5 and 10 seconds and the one at about 15 seconds succeeds.
    /// </summary>
    private async Task MonitorServiceAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await RefreshServiceStateAsync(timeout.Token);
                // Exits after a successful refresh; by then MarkServiceAvailable has already
                // cleared _serviceMonitorCts.
                break;
            }
            catch (HttpRequestException)
            {
                // Keep checking until the service answers.
            }
            catch (ServerResponseException ex)
            {
                HandleServiceResponseError(ex.StatusCode);
                break;
            }
            catch (ServerProtocolException)
            {
                HandleProtocolFailure();
                break;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Individual probe timed out; keep checking until the service answers.
            }
            catch (OperationCanceledException)
            {
                // The monitor itself was cancelled by MarkServiceAvailable or Dispose.
                break;
            }
        }
    }

    /// <summary>
    /// Returns to the password stage and clears all second-step inputs and setup. Password and
    /// Status are left for the caller to set.
    /// </summary>
    private void ResetChallengeState()
    {
        IsTotpEnrollmentMode = false;
        IsPasswordStage = true;
        RequiresPasswordReset = false;
        SetRequiresTotp(false);
        ClearTotpSetup();
        OtpCode = "";
        NewPassword = "";
        ConfirmPassword = "";
        VerifyTotpCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Matches known server error prefixes, ignoring case, that end the pending challenge. For
    /// example, "Sign-in challenge expired after 5 minutes" returns true, while null or blank input
    /// returns false.
    /// </summary>
    private static bool IsFinalChallengeFailure(string error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return false;
        }

        return error.StartsWith("No license", StringComparison.OrdinalIgnoreCase)
            || error.StartsWith("User is disabled", StringComparison.OrdinalIgnoreCase)
            || error.StartsWith("User not found", StringComparison.OrdinalIgnoreCase)
            || error.StartsWith("No pending sign-in", StringComparison.OrdinalIgnoreCase)
            || error.StartsWith("Sign-in challenge expired", StringComparison.OrdinalIgnoreCase)
            || error.StartsWith("Authenticator secret not initialized", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The only writer of _requiresTotp; it raises the change for RequiresTotp by name because the
    /// property has no setter.
    /// </summary>
    private void SetRequiresTotp(bool value)
    {
        if (_requiresTotp == value)
        {
            return;
        }

        _requiresTotp = value;
        OnChanged(nameof(RequiresTotp));
        VerifyTotpCommand.RaiseCanExecuteChanged();
    }

    private static string BuildTotpUri(string email, string secret) =>
        TotpHelper.BuildUri(email, null, secret);

    /// <summary>
    /// Returns null for a blank URI. Otherwise it encodes the URI at error-correction level Q, at
    /// 20 pixels per module with quiet zones, into PNG bytes and loads them as a Bitmap that the
    /// caller then owns.
    /// </summary>
    internal static Bitmap GenerateQrCode(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return null;
        }

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q);
        var code = new PngByteQRCode(data);
        var pngBytes = code.GetGraphic(20, drawQuietZones: true);
        using var stream = new System.IO.MemoryStream(pngBytes);
        stream.Seek(0, System.IO.SeekOrigin.Begin);
        return new Bitmap(stream);
    }

    private void OnChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// The lifetime source is cancelled first, so in-flight operations take their closing branch.
    /// The monitor is stopped, the QR bitmap is released through its setter, and the lifetime
    /// source is disposed last.
    /// </summary>
    public void Dispose()
    {
        _lifetimeCts.Cancel();
        _serviceMonitorCts?.Cancel();
        _serviceMonitorCts?.Dispose();
        _serviceMonitorCts = null;
        TotpSetupQr = null;
        _lifetimeCts.Dispose();
    }

    /// <summary>
    /// The order matters: the secret, then the URI, falling back to one built from Email, then the
    /// QR image rendered from that URI.
    /// </summary>
    private void SetTotpSetup(string secret, string uri)
    {
        TotpSetupSecret = secret;
        TotpSetupUri = uri ?? BuildTotpUri(Email, secret);
        TotpSetupQr = GenerateQrCode(TotpSetupUri);
    }

    /// <summary>
    /// Setting the QR to null disposes the old bitmap through the TotpSetupQr setter.
    /// </summary>
    private void ClearTotpSetup()
    {
        TotpSetupSecret = null;
        TotpSetupUri = null;
        TotpSetupQr = null;
    }
}
