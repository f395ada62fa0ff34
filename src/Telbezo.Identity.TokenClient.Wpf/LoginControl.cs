/*
 * A WPF templated control that runs a login against the bound ITokenClient. It reads the user name
 * and password from template parts, and it looks up tenants for the typed user name each time the
 * name box loses focus. A plain answer from the client goes straight into TokenClientResult. A
 * second-factor challenge instead fills SecondFactors with entries for the template to show: an
 * OTP field, choice buttons, device prompts and a timeout display. The control waits for the first
 * entry the user completes, sends that answer back to the client and stores the outcome. One
 * CancellationTokenSource stops logins from overlapping, and Restart cancels it; Restart also runs
 * whenever TokenClient changes.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

using Fido2NetLib;

using Yoq.Windows.WebAuthn;
using Telbezo.Identity.TokenClient.U2F;

using static Telbezo.Identity.TokenClient.SecureStringExtensions;
using static Telbezo.Identity.TokenClient.U2F.U2FChallengeExtensions;

namespace Telbezo.Identity.TokenClient.Wpf;

/// <summary>
/// OnApplyTemplate looks up these names; a part the template leaves out leaves its handler unwired.
/// </summary>
[TemplatePart(Name = "Username", Type = typeof(TextBox))]
[TemplatePart(Name = "Password", Type = typeof(PasswordBox))]
[TemplatePart(Name = "Login", Type = typeof(Button))]
[TemplatePart(Name = "Restart", Type = typeof(Button))]
public class LoginControl : Control
{
    /// <summary>
    /// A placeholder entry placed first in the tenant list when several tenants exist; Login maps
    /// it back to an empty tenant.
    /// </summary>
    private const string DefaultTenant = "- Standard -";
    /// <summary>
    /// Milliseconds (20 seconds), used as the wait for second-factor input and passed to the
    /// challenges and TimeoutInfo entries.
    /// </summary>
    private readonly int _timeout = 20000;
    /// <summary>
    /// The most recent tenant lookup; Login awaits it if it is still running, so the tenant choice
    /// is settled before credentials are sent.
    /// </summary>
    private Task? _setTenantsTask = null;

    private TextBox? _usernameControl = null;
    private PasswordBox? _passwordControl = null;

    /// <summary>
    /// Non-null only while Login runs, which makes it the re-entrancy guard; Restart cancels it so
    /// a running login drops its result.
    /// </summary>
    private CancellationTokenSource? _cts = null;
    /// <summary>
    /// The backing list behind the read-only SecondFactors property; it is changed in place so
    /// bound views follow its contents.
    /// </summary>
    private readonly ObservableCollection<SecondFactorBase> _secondFactors;
    private readonly ObservableCollection<string> _tenants;
    /// <summary>
    /// The IsBusyToken instances still alive; IsBusy stays true while this list is non-empty, so an
    /// inner token cannot clear it early.
    /// </summary>
    private readonly List<IDisposable> _isBusyEntries = new();

    /// <summary>
    /// Registered read-only, so only this control can change the value, through the key.
    /// </summary>
    private static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly(
        name: nameof(IsBusy),
        propertyType: typeof(bool),
        ownerType: typeof(LoginControl),
        typeMetadata: new PropertyMetadata(defaultValue: false));
    public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey SecondFactorsPropertyKey =
        DependencyProperty.RegisterReadOnly(
            name: nameof(SecondFactors),
            propertyType: typeof(IEnumerable<SecondFactorBase>),
            ownerType: typeof(LoginControl)
            , typeMetadata: new PropertyMetadata(propertyChangedCallback: null));
    public static readonly DependencyProperty SecondFactorsProperty = SecondFactorsPropertyKey.DependencyProperty;

    /// <summary>
    /// Changing this value calls Restart through OnTokenClientChanged.
    /// </summary>
    public static readonly DependencyProperty TokenClientProperty =
        DependencyProperty.Register(name: nameof(TokenClient),
                                     propertyType: typeof(ITokenClient),
                                     ownerType: typeof(LoginControl),
                                     typeMetadata: new PropertyMetadata(defaultValue: null, new PropertyChangedCallback(OnTokenClientChanged)));
    public static readonly DependencyProperty TokenClientResultProperty =
        DependencyProperty.Register(name: nameof(TokenClientResult),
                                     propertyType: typeof(TokenClientResult),
                                     ownerType: typeof(LoginControl),
                                     typeMetadata: new PropertyMetadata(propertyChangedCallback: null));
    public static readonly DependencyProperty TenantProperty =
        DependencyProperty.Register(name: nameof(Tenant),
                                     propertyType: typeof(string),
                                     ownerType: typeof(LoginControl),
                                     typeMetadata: new PropertyMetadata(string.Empty));

    private static readonly DependencyPropertyKey TenantsPropertyKey =
        DependencyProperty.RegisterReadOnly(
            name: nameof(Tenants),
            propertyType: typeof(IEnumerable<string>),
            ownerType: typeof(LoginControl)
            , typeMetadata: new PropertyMetadata(propertyChangedCallback: null));
    public static readonly DependencyProperty TenantsProperty =
        TenantsPropertyKey.DependencyProperty;

    /// <summary>
    /// Set each time the template is applied, from a query of the Windows WebAuthn API.
    /// </summary>
    private static readonly DependencyPropertyKey HasWebAuthnApiPropertyKey = DependencyProperty.RegisterReadOnly(
    name: nameof(HasWebAuthnApi),
    propertyType: typeof(bool),
    ownerType: typeof(LoginControl),
    typeMetadata: new PropertyMetadata(defaultValue: false));
    public static readonly DependencyProperty HasWebAuthnApiProperty = HasWebAuthnApiPropertyKey.DependencyProperty;

    static LoginControl()
    {
        // Points the default style key at this type so the theme style, and with it the template,
        // is found.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(LoginControl), new FrameworkPropertyMetadata(typeof(LoginControl)));
    }

    /// <summary>
    /// Gets or sets the Tenant.
    /// </summary>
    public string Tenant
    {
        get { return (String)GetValue(TenantProperty); }
        set { SetValue(TenantProperty, value); }
    }
    /// <summary>
    /// Gets the Tenants.
    /// </summary>
    public IEnumerable<string> Tenants
    {
        get { return (IEnumerable<string>)GetValue(TenantsProperty); }
        private set { SetValue(TenantsPropertyKey, value); }
    }

    /// <summary>
    /// Gets or sets the TokenClientResult.
    /// </summary>
    public TokenClientResult? TokenClientResult
    {
        get { return (TokenClientResult)GetValue(TokenClientResultProperty); }
        set { SetValue(TokenClientResultProperty, value); }
    }

    /// <summary>
    /// Gets or sets the SecondFactors.
    /// </summary>
    public IEnumerable<SecondFactorBase> SecondFactors
    {
        get { return (IEnumerable<SecondFactorBase>)GetValue(SecondFactorsProperty); }
        private set { SetValue(SecondFactorsPropertyKey, value); }
    }

    /// <summary>
    /// Gets or sets the IsBusy.
    /// </summary>
    public bool IsBusy
    {
        get { return (bool)GetValue(IsBusyProperty); }
        private set { SetValue(IsBusyPropertyKey, value); }
    }

    /// <summary>
    /// Gets or sets the HasWebAuthnApi.
    /// </summary>
    public bool HasWebAuthnApi
    {
        get { return (bool)GetValue(HasWebAuthnApiProperty); }
        private set { SetValue(HasWebAuthnApiPropertyKey, value); }
    }

    /// <summary>
    /// The collections are created once and assigned to the read-only properties; afterwards only
    /// their contents change, so bindings keep the same instances.
    /// </summary>
    public LoginControl()
    {
        _secondFactors = new();
        SecondFactors = _secondFactors;

        _tenants = new();
        Tenants = _tenants;
    }

    /// <summary>
    /// Gets or sets the TokenClient.
    /// </summary>
    public ITokenClient? TokenClient
    {
        get { return (ITokenClient)GetValue(TokenClientProperty); }
        set { SetValue(TokenClientProperty, value); }
    }

    public string FidoOrigin => new Uri(TokenClient!.Address).GetLeftPart(UriPartial.Authority);

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (GetTemplateChild("Username") is TextBox userName)
        {
            _usernameControl = userName;
            userName.Focus();
            // BeginInvoke queues the focus request on the dispatcher so it runs after the
            // visibility change has been handled.
            userName.IsVisibleChanged += (s, e) =>
            {
                Dispatcher.BeginInvoke(() => userName.Focus());
            };

            userName.LostKeyboardFocus += (s, e) =>
            {
                // Each loss of focus starts a fresh lookup without stopping the previous one;
                // SetTenants drops replies for a stale name.
                _setTenantsTask = SetTenants();
            };
        }
        if (GetTemplateChild("Password") is PasswordBox password)
        {
            _passwordControl = password;
        }
        if (GetTemplateChild("Login") is Button login)
        {
            // An empty user name or empty password moves focus to that box instead of logging in.
            // Login reports its outcome through TokenClientResult.
            login.Click += (s, e) =>
            {
                if (_usernameControl != null && string.IsNullOrEmpty(_usernameControl.Text))
                {
                    _usernameControl.Focus();
                }
                else if (_passwordControl != null && _passwordControl.SecurePassword.Length == 0)
                {
                    _passwordControl.Focus();
                }
                else
                {
                    Login();
                }
            };
        }
        if (GetTemplateChild("Restart") is Button restart)
        {
            restart.Click += (s, e) =>
            {
                Restart();
            };
        }

        try
        {
            // A version above zero means WebAuthn is usable; a throw from the query counts as no
            // support.
            HasWebAuthnApi = WebAuthnApi.GetApiVersionNumber() > 0;
        }
        catch
        {
            HasWebAuthnApi = false;
        }
    }

    /// <summary>
    /// Cancels a running login first, so it sees cancellation and writes no result over the reset
    /// state. Then it empties the inputs, cancels and drops the second-factor entries, and clears
    /// the tenants, busy flag and result.
    /// </summary>
    private void Restart()
    {
        _cts?.Cancel();
        if (_usernameControl != null)
        {
            _usernameControl.Clear();
            _usernameControl.Focus();
        }
        if (_passwordControl != null)
        {
            _passwordControl.Clear();
        }
        foreach (var x in _secondFactors)
        {
            // The null-conditional call is needed because SecondFactor puts a null placeholder
            // into the list.
            x?.Cancel();
        }
        _secondFactors.Clear();
        _tenants.Clear();
        IsBusy = false;
        TokenClientResult = null;
    }

    /// <summary>
    /// Resets Tenant, then fetches the tenant list for the typed user name from the client's
    /// address. An HTTP error faults the returned task instead of throwing in the focus handler.
    /// </summary>
    private async Task SetTenants()
    {
        Tenant = string.Empty;
        string? username = _usernameControl?.Text;
        if (!string.IsNullOrEmpty(username))
        {
            // A short pause before the request; the tenant list is cleared only after it.
            await Task.Delay(100);
            _tenants.Clear();
            using (var client = new HttpClient())
            {
                var url = $"{TokenClient!.Address}/api/info/tenants/{username}".Replace("//api", "/api");
                var s = await client.GetStringAsync(url);
                // A lookup that overlapped this one may have filled the list meanwhile; a reply for
                // a user name no longer in the box is dropped, and the list is emptied again just
                // before the new entries are added.
                if (username != _usernameControl?.Text)
                {
                    return;
                }
                _tenants.Clear();
                if (!string.IsNullOrEmpty(s))
                {
                    // Captures each quoted run of word characters in the reply, e.g.
                    // ["beta","alpha"] gives beta and alpha; a quoted value holding other
                    // characters is not captured.
                    var matches = new Regex("\"(?<tenant>(\\w+?))\"")
                        .Matches(s)
                        .Cast<Match>()
                        .Select(x => x.Groups["tenant"].Value).ToArray();
                    // With exactly one tenant it is set directly and the list stays empty, so no
                    // choice is shown. With several, the list is sorted, e.g. "- Standard -",
                    // alpha, beta, and the placeholder is selected.
                    if (matches.Length == 1)
                    {
                        Tenant = matches[0];
                    }
                    else if (matches.Length > 1)
                    {
                        foreach (var x in matches.OrderBy(x => x))
                        {
                            _tenants.Add(x);
                        }
                    }
                }
            }
            if (_tenants.Any())
            {
                _tenants.Insert(0, DefaultTenant);
                Tenant = DefaultTenant;
            }
        }
    }

    /// <summary>
    /// Sends the credentials and, for a challenge result, runs the second-factor step. It stores
    /// the outcome in TokenClientResult unless Restart cancelled the login in the meantime.
    /// </summary>
    private async Task Login()
    {
        // A click while a login is already running is ignored.
        if (_cts != null)
        {
            return;
        }
        _cts = new CancellationTokenSource();
        try
        {
            if (_setTenantsTask != null && !_setTenantsTask.IsCompleted)
            {
                await _setTenantsTask;
            }
            TokenClientResult? tokenClientResult = null;
            // The busy flag covers only the first server call; the second-factor helpers set it
            // again around their own server calls.
            using (new IsBusyToken(this))
            {
                // The placeholder means no tenant. A list holding a single entry supplies that
                // entry when no tenant is chosen.
                string tenant = Tenant == DefaultTenant ? string.Empty : Tenant;
                if (string.IsNullOrEmpty(tenant) && _tenants.Count == 1)
                {
                    tenant = _tenants[0];
                }
                tokenClientResult = await TokenClient!.Login(
                    userName: _usernameControl?.Text,
                    password: _passwordControl!.SecurePassword.ConvertToUnsecureString(),
                    tenant);
            }
            // The password is cleared once the first call returns, whatever its outcome.
            _passwordControl!.Clear();
            // A Restart during the call cancels the token; returning here keeps the result from
            // overwriting the reset state.
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            // Only a challenge result goes to the second-factor step; any other result, failed or
            // not, is stored as it is.
            if (tokenClientResult is not TokenClientFailedResult)
            {
                if (tokenClientResult is TokenClient2FChallengeResult secondFactorChallenge)
                {
                    tokenClientResult = await SecondFactor(secondFactorChallenge, _cts.Token);
                }
            }

            if (_cts.IsCancellationRequested)
            {
                return;
            }
            // A null result means no second factor was completed in time, and it is stored as a
            // failure.
            TokenClientResult = tokenClientResult ?? new TokenClientFailedResult("Login failed");
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            // An error from the tenant lookup or the token client, such as a network failure,
            // ends as a failed result carrying its message.
            TokenClientResult = new TokenClientFailedResult(ex.Message);
        }
        finally
        {
            // Clearing the source lets the next click start a new login.
            _cts = null;
        }
    }
    /// <summary>
    /// Takes the first challenge of each kind (U2F, FIDO, OTP). It may show a chooser first, then
    /// runs a device flow, and returns the server's answer or null.
    /// </summary>
    private async Task<TokenClientResult?> SecondFactor(TokenClient2FChallengeResult secondFactorChallenge, CancellationToken ct)
    {
        TokenClientResult? tokenClientResult = null;

        // A null entry is added so the list is non-empty for the whole step, including between the
        // choice and the device prompt; the Clear at the end removes it.
        _secondFactors.Add(null!);
        var u2fChallenge = secondFactorChallenge.Challenges.OfType<U2FChallenge>().FirstOrDefault();
        var fidochallenge = secondFactorChallenge.Challenges.OfType<FidoChallenge>().FirstOrDefault();
        var otpchallenge = secondFactorChallenge.Challenges.OfType<OTPChallenge>().FirstOrDefault();
        bool hasU2f = u2fChallenge != null;
        // A FIDO challenge counts as FIDO2 only when its FIDO2 options string is non-empty.
        bool hasFido2 = !string.IsNullOrEmpty(fidochallenge?.OptionsFido2);

        if (!ct.IsCancellationRequested && tokenClientResult == null)
        {
            // The chooser appears when there is an OTP challenge or both device kinds are offered;
            // a single device kind without OTP goes straight to its device flow.
            if (otpchallenge != null || hasU2f && hasFido2)
            {
                tokenClientResult = await OtpOrMultipleChoice(otpchallenge, hasU2f, hasFido2, ct);
                if (tokenClientResult is TokenClientCommandResult x)
                {
                    // A command result carries the label of the chosen button, so the label texts
                    // set in OtpOrMultipleChoice must keep containing "U2f" and "Fido2" or the
                    // choice is lost and the result stays a command result.
                    if (x.Label.Contains("U2f"))
                    {
                        hasFido2 = false;
                        tokenClientResult = null;
                    }
                    else if (x.Label.Contains("Fido2"))
                    {
                        hasU2f = false;
                        // Also empties the U2F options carried by the FIDO challenge before that
                        // challenge is turned into a WebAuthn request.
                        fidochallenge!.OptionsU2f = string.Empty;
                        tokenClientResult = null;
                    }
                }
            }
        }

        if (!ct.IsCancellationRequested && tokenClientResult == null && (hasFido2 || hasU2f))
        {
            // Without the WebAuthn API only the U2F path exists; a FIDO2-only challenge then gets no
            // result and ends as "Login failed".
            if (HasWebAuthnApi)
            {
                // With WebAuthn available, FIDO2 is preferred; otherwise the U2F challenge is also
                // answered through WebAuthn.
                if (hasFido2)
                {
                    tokenClientResult = await UseWebAuthn(fidochallenge!, ct);
                }
                else
                {
                    tokenClientResult = await UseWebAuthn(u2fChallenge!, ct);
                }
            }
            else if (hasU2f)
            {
                tokenClientResult = await UseU2f(u2fChallenge!, ct);
            }
        }
        // Removes the placeholder and any entries still left.
        _secondFactors.Clear();
        return tokenClientResult;
    }

    /// <summary>
    /// The Contains check makes this a no-op for entries that Restart or another path has already
    /// cleared.
    /// </summary>
    private void RemoveSecondFactors(IEnumerable<SecondFactorBase> entries)
    {
        foreach (var entry in entries)
        {
            if (_secondFactors.Contains(entry))
            {
                _secondFactors.Remove(entry);
            }
        }
    }

    private void AddSecondFactors(IEnumerable<SecondFactorBase> entries)
    {
        foreach (var entry in entries)
        {
            _secondFactors.Add(entry);
        }
    }

    /// <summary>
    /// Shows a WebAuthn prompt and a timeout display, then waits for the first to finish, for
    /// _timeout ms to pass or for cancellation. For a U2F challenge the device bytes are
    /// base64-encoded into its DeviceResponse; a FIDO challenge takes the raw response. Then the
    /// challenge goes back to the server.
    /// </summary>
    private async Task<TokenClientResult?> UseWebAuthn(ChallengeBase challenge, CancellationToken ct)
    {
        var entries = new List<SecondFactorBase>();
        entries.Add(new WebAuthnAsSecondFactor(challenge.GetWebAuthnChallenge(FidoOrigin, _timeout)));
        entries.Add(new TimeoutInfo(_timeout, ct));
        AddSecondFactors(entries);

        var tasks = entries.Select(x => new { Entry = x, Task = x.WaitForUser() }).ToArray();
        // The cancellable delay ends the wait on timeout or Restart; entry tasks still pending
        // keep running but are removed from the list.
        await Task.WhenAny([.. tasks.Select(x => x.Task), Task.Delay(_timeout, ct)]);
        RemoveSecondFactors(entries);

        // Only an entry whose task finished normally and reported true in Item1 counts; faulted or
        // cancelled tasks are ignored.
        var winner = tasks
            .Where(x => x.Task.Status == TaskStatus.RanToCompletion && x.Task.Result.Item1)
            .Select(x => new { x.Entry, Response = x.Task.Result.Item2 }).FirstOrDefault();

        if (winner?.Response == null)
        {
            return null;
        }

        if (winner.Response is WebAuthnReponse webAuthnResponse)
        {
            if (challenge is U2FChallenge u2fChallenge)
            {
                u2fChallenge.DeviceResponse = new U2FChallenge.U2FDeviceResponse()
                {
                    AuthenticatorData = Utils.ByteArrayToBase64String(webAuthnResponse.Response.Response.AuthenticatorData),
                    KeyHandle = Utils.ByteArrayToBase64String(webAuthnResponse.Response.RawId),
                    SignatureData = Utils.ByteArrayToBase64String(webAuthnResponse.Response.Response.Signature),
                    ClientData = Utils.ByteArrayToBase64String(webAuthnResponse.Response.Response.ClientDataJson),
                };
            }
            else if (challenge is FidoChallenge fidochallenge)
            {
                fidochallenge.Response = webAuthnResponse.Response;
            }

            using (new IsBusyToken(this))
            {
                return await TokenClient!.Login(challenge);
            }
        }
        return null;
    }

    /// <summary>
    /// Creates one device prompt per authentication request the U2F challenge yields, plus a
    /// timeout display. The first successful device response is copied into DeviceResponse and sent
    /// back to the server.
    /// </summary>
    private async Task<TokenClientResult?> UseU2f(U2FChallenge u2fChallenge, CancellationToken ct)
    {
        var entries = u2fChallenge
            .GetAuthChallenges()
            .Select(x => new U2fAsSecondFactor(x, _timeout))
            .Cast<SecondFactorBase>()
            .ToList();
        entries.Add(new TimeoutInfo(_timeout, ct));
        AddSecondFactors(entries);

        var tasks = entries.Select(x => new { Entry = x, Task = x.WaitForUser() }).ToArray();
        await Task.WhenAny([.. tasks.Select(x => x.Task), Task.Delay(_timeout, ct)]);
        RemoveSecondFactors(entries);

        var winner = tasks
            .Where(x => x.Task.Status == TaskStatus.RanToCompletion && x.Task.Result.Item1)
            .Select(x => new { x.Entry, Response = x.Task.Result.Item2 }).FirstOrDefault();

        if (winner?.Response == null)
        {
            return null;
        }

        if (winner.Response is U2fResponse u2fResponse)
        {
            u2fChallenge.DeviceResponse = new U2FChallenge.U2FDeviceResponse()
            {
                ClientData = u2fResponse.ClientData,
                KeyHandle = u2fResponse.KeyHandle,
                SignatureData = u2fResponse.SignatureData,
            };
            using (new IsBusyToken(this))
            {
                return await TokenClient!.Login(u2fChallenge);
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the chooser: an OTP field with a timeout display when OTP is offered, and a button
    /// for each device kind. FIDO2 without WebAuthn gets a not-supported entry instead of a button.
    /// An entered OTP is sent to the server; a button gives a command result carrying its label; a
    /// not-supported entry gives a failure. An empty OTP or no answer gives null.
    /// </summary>
    private async Task<TokenClientResult?> OtpOrMultipleChoice(OTPChallenge? otpchallenge, bool hasU2f, bool hasFido2, CancellationToken ct)
    {
        if (otpchallenge != null || (hasU2f && hasFido2))
        {
            var entries = new List<SecondFactorBase>();
            OtpAsSecondFactor? otp = null;
            if (otpchallenge != null)
            {
                otp = new OtpAsSecondFactor();
                entries.Add(otp);
                entries.Add(new TimeoutInfo(_timeout, ct));
            }
            if (hasU2f)
            {
                entries.Add(new CommandAsSecondFactor("U2f-Token verwenden"));
            }
            if (hasFido2)
            {
                if (HasWebAuthnApi)
                {
                    entries.Add(new CommandAsSecondFactor("(blauer) Fido2-Token verwenden"));
                }
                else
                {
                    entries.Add(new NotSupportedSecondFactor("Dieser PC unterstützt leider keine Fido2!"));
                }
            }
            // Waiting starts before the entries are published here, unlike in the device flows;
            // the tasks are awaited the same way.
            var tasks = entries.Select(x => x.WaitForUser()).ToArray();
            AddSecondFactors(entries);
            await Task.WhenAny([.. tasks, Task.Delay(_timeout, ct)]);

            var secondFactorResponse = tasks
                .Where(x => x.Status == TaskStatus.RanToCompletion && x.Result.Item1)
                .Select(x => x.Result.Item2)
                .FirstOrDefault();

            RemoveSecondFactors(entries);
            if (secondFactorResponse == null)
            {
                return null;
            }

            if (secondFactorResponse is OtpResponse otpResponse)
            {
                if (!string.IsNullOrEmpty(otpResponse.Otp))
                {
                    using (new IsBusyToken(this))
                    {
                        // A new challenge is built from the original's action, name and
                        // verification token plus the entered code, rather than changing the
                        // original.
                        return await TokenClient!.Login(new OTPChallenge()
                        {
                            Action = otpchallenge!.Action,
                            OtpName = otpchallenge.OtpName,
                            RequestVerificationToken = otpchallenge.RequestVerificationToken,
                            Otp = otpResponse.Otp
                        });
                    }
                }
            }
            else
            if (secondFactorResponse is CommandResponse commandResponse)
            {
                return new TokenClientCommandResult(commandResponse.Label);
            }
            else
            if (secondFactorResponse is NotSupportedResponse)
            {
                return new TokenClientFailedResult("Not Supported!");
            }
        }
        return null;
    }


    /// <summary>
    /// Any change of TokenClient, including to null, resets the control.
    /// </summary>
    private static void OnTokenClientChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LoginControl x)
        {
            x.Restart();
        }
    }

    /// <summary>
    /// A counted busy marker: creating one sets IsBusy, and disposing it sets IsBusy to whether any
    /// marker is still alive. Nulling _master makes a second Dispose do nothing.
    /// </summary>
    private class IsBusyToken : IDisposable
    {
        private LoginControl? _master;
        public IsBusyToken(LoginControl master)
        {
            _master = master;
            _master._isBusyEntries.Add(this);
            _master.IsBusy = true;
        }

        public void Dispose()
        {
            if (_master != null)
            {
                _master._isBusyEntries.Remove(this);
                _master.IsBusy = _master._isBusyEntries.Any();
            }
            _master = null;
        }
    }
}
