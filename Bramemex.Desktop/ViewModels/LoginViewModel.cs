/*
 * Runs the desktop sign-in form: identifier and business are prefilled from saved settings, the
 * login request goes to the API, and the reply kind decides between asking for a business ID,
 * refusing two-step accounts, or saving the identifiers and handing control to the shell's POS
 * screen. Busy blocks repeat submissions while a request is in flight.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bramemex.Desktop.Services;

namespace Bramemex.Desktop.ViewModels;

public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;

    [ObservableProperty] private string _business;
    [ObservableProperty] private string _identifier;
    [ObservableProperty] private string _password;
    [ObservableProperty] private string? _error;
    /// <summary>
    /// Changing Busy re-evaluates CanLogin, so the login command is disabled while a request runs.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(LoginCommand))] private bool _busy;
    [ObservableProperty] private bool _showBusiness;

    public LoginViewModel(AppServices app, MainWindowViewModel shell)
    {
        _app = app;
        _shell = shell;
        _business = app.Settings.LastBusiness;
        _identifier = app.Settings.LastIdentifier;
    }

    private bool CanLogin() => !Busy;

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(Identifier) || string.IsNullOrEmpty(Password))
        {
            Error = "Enter your phone/username and password.";
            return;
        }
        Busy = true;
        try
        {
            // The business slug is sent only after the field has been revealed and filled; for
            // example " Acme " is sent as "acme", otherwise the slug is null.
            var res = await _app.Api.LoginAsync(new LoginRequest
            {
                Identifier = Identifier.Trim(),
                Password = Password!,
                TenantSlug = ShowBusiness && !string.IsNullOrWhiteSpace(Business) ? Business.Trim().ToLowerInvariant() : null,
            });

            if (res.Kind == "select_tenant")
            {
                ShowBusiness = true;
                Error = "This login belongs to several businesses. Enter the business ID: "
                    + string.Join(", ", (res.Tenants ?? new List<TenantChoice>()).Select(t => t.Slug));
                return;
            }
            // Any reply kind other than select_tenant or session is reported as two-step
            // verification.
            if (res.Kind != "session")
            {
                Error = "Two-step verification is on for this account. Use the web app to log in once, then try again.";
                return;
            }
            _app.Settings.LastBusiness = _app.Api.Me?.Tenant.Slug;
            _app.Settings.LastIdentifier = Identifier;
            _app.Settings.Save();
            // The password is cleared only after a successful session, so failed attempts keep it
            // for a retry.
            Password = null;
            await _shell.ShowPosAsync(false);
        }
        catch (UpgradeRequiredException ex) { _shell.HandleFatal(ex); }
        catch (ApiException ex)
        {
            // A validation error on tenantSlug reveals the business field, so the next attempt can
            // send a slug.
            if (ex.Errors.Any(x => x.Path == "tenantSlug")) ShowBusiness = true;
            Error = ex.Status == 401 ? "Wrong mobile number, email, username or password." : ex.Message;
        }
        catch (HttpRequestException) { Error = "No internet connection. Check the network and try again."; }
        catch (TaskCanceledException) { Error = "Bramemex did not answer in time. Try again."; }
        finally { Busy = false; }
    }
}
