/*
 * Edits the shop's business details and its VAT bill settings, kept on the server as the settings
 * groups "general" and "vat", each with its own version number. LoadAsync fetches both groups in
 * turn and hands them to Show and ShowVat, which fill the bound properties and keep the snapshot
 * that IsDirty and the save commands compare against. SaveAsync validates, sends only the changed
 * fields with the last loaded version, and on a 409 or 412 reloads instead of overwriting.
 * SaveVatAsync does the same for the VAT group with its own message line. Errors pass through
 * Fail, which hands an expired session or a required upgrade to the shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Core.Business;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>
/// The shop's own details and its VAT bill settings, changed online only.
/// </summary>
public sealed partial class BusinessViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;

    /// <summary>
    /// Baseline from the last load or save, stored after Normalized; IsDirty, SaveAsync's diff and
    /// Discard all read it. The version beside it goes with every update.
    /// </summary>
    private BusinessProfile _saved = new();
    private int _version;

    /// <summary>
    /// Each field also raises IsDirty, so anything bound to IsDirty recomputes on every keystroke.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _businessName = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _legalName = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _phone = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _email = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _address = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _vatRegNo = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _tin = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string _tradeLicense = "";

    /// <summary>
    /// Per-field error texts, set by ShowErrors from the keys of Validate's dictionary; null means
    /// no error.
    /// </summary>
    [ObservableProperty] private string? _businessNameError;
    [ObservableProperty] private string? _legalNameError;
    [ObservableProperty] private string? _phoneError;
    [ObservableProperty] private string? _emailError;
    [ObservableProperty] private string? _addressError;
    [ObservableProperty] private string? _vatRegNoError;
    [ObservableProperty] private string? _tinError;
    [ObservableProperty] private string? _tradeLicenseError;

    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;

    /// <summary>
    /// While a save is in flight SaveCommand cannot execute, so a second click cannot send the same
    /// version twice.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _busy;

    [ObservableProperty] private bool _loaded;

    public BusinessViewModel(AppServices app, MainWindowViewModel shell)
    {
        _app = app;
        _shell = shell;
    }

    /// <summary>
    /// Builds a fresh profile on each read and counts its differences; editing only Phone gives a
    /// count of 1, so IsDirty is true.
    /// </summary>
    public bool IsDirty => Current().ChangesFrom(_saved).Count > 0;

    private BusinessProfile Current() => new()
    {
        BusinessName = BusinessName, LegalName = LegalName, Phone = Phone,
        Email = Email, Address = Address, VatRegNo = VatRegNo, Tin = Tin,
        TradeLicense = TradeLicense,
    };

    private void Show(BusinessProfile p, int version)
    {
        // The fields are copied from the normalized copy, so the text boxes hold the same values
        // as the baseline they are compared against.
        _saved = p.Normalized();
        _version = version;
        BusinessName = _saved.BusinessName;
        LegalName = _saved.LegalName;
        Phone = _saved.Phone;
        Email = _saved.Email;
        Address = _saved.Address;
        VatRegNo = _saved.VatRegNo;
        Tin = _saved.Tin;
        TradeLicense = _saved.TradeLicense;
        ShowErrors(null);
        // Raised by hand because IsDirty depends on _saved, which no property setter covers.
        OnPropertyChanged(nameof(IsDirty));
    }

    public async Task LoadAsync()
    {
        try
        {
            // General comes first; if the VAT fetch then fails, the new details stay shown but
            // Loaded remains false and Fail sets Message.
            var g = await _app.Api.SettingsGroupAsync<BusinessProfile>("general");
            Show(g.Value, g.Version);
            var v = await _app.Api.SettingsGroupAsync<VatBillSettings>("vat");
            ShowVat(v.Value, v.Version);
            Loaded = true;
            // A successful load clears Message; the conflict handlers in both save commands rely
            // on this to tell a good reload from a failed one.
            Message = null;
        }
        catch (Exception e) { Fail(e); }
    }

    private void ShowErrors(Dictionary<string, string>? e)
    {
        // A null dictionary or a missing key gives null, so ShowErrors(null) clears every field
        // error.
        string? E(string k) => e != null && e.TryGetValue(k, out var v) ? v : null;
        BusinessNameError = E("BusinessName");
        LegalNameError = E("LegalName");
        PhoneError = E("Phone");
        EmailError = E("Email");
        AddressError = E("Address");
        VatRegNoError = E("VatRegNo");
        TinError = E("Tin");
        TradeLicenseError = E("TradeLicense");
    }

    private bool CanSave() => !Busy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        var mine = Current();
        var errors = mine.Validate();
        ShowErrors(errors);
        if (errors.Count > 0) { MessageIsError = true; Message = "Check the highlighted fields."; return; }

        var changes = mine.ChangesFrom(_saved);
        if (changes.Count == 0) { MessageIsError = false; Message = "Nothing has changed."; return; }

        Busy = true;
        try
        {
            // Only the changed fields are sent, together with the version loaded last. A save that
            // is based on an older version comes back as 409 (412 SETTINGS_CHANGED) instead of overwriting.
            var saved = await _app.Api.UpdateSettingsAsync<BusinessProfile>("general", changes, _version);
            // The server's returned value and version become the new baseline, so the next save
            // diffs against and builds on them.
            Show(saved.Value, saved.Version);
            MessageIsError = false;
            Message = "Saved. Receipts, invoices and every open till use the new details.";
            _app.Live.Refresh();
        }
        catch (ApiException ex) when (ex.Status is 409 or 412)
        {
            // Someone changed these details from another device between our
            // load and our save. Show their version and let the user decide
            // again — never overwrite.
            await LoadAsync();
            // A reload that failed has put its own error in Message (a good one clears it); that
            // error stays, since the other version is not shown.
            if (Message is not null) return;
            // Reached only when the reload succeeded.
            MessageIsError = true;
            Message = "Someone else changed these details just now. Their version is shown — make your change again and save.";
            // mine still holds the user's edits; if they equal the reloaded values, the other
            // device saved the same change and there is nothing to redo.
            if (mine.ChangesFrom(_saved).Count == 0) Message = "These details were already saved by someone else.";
        }
        catch (Exception e) { Fail(e); }
        finally { Busy = false; }
    }

    // ---------------- VAT & bill output ----------------

    /// <summary>VAT registered · Turnover tax · Not registered.</summary>
    public IReadOnlyList<DeviceChoice> Registrations { get; } =
    [
        new("vat", "VAT registered (has a BIN)"),
        new("turnover_tax", "Turnover tax"),
        new("none", "Not registered"),
    ];

    /// <summary>
    /// ShowVat always sets this to a match or to the first choice.
    /// </summary>
    [ObservableProperty] private DeviceChoice? _registration;
    [ObservableProperty] private bool _mushakOnReceipt;
    [ObservableProperty] private string? _vatMessage;

    /// <summary>
    /// The VAT baseline has its own version and, unlike _saved, is kept as received.
    /// </summary>
    private VatBillSettings _vatSaved = new();
    private int _vatVersion;

    private void ShowVat(VatBillSettings v, int version)
    {
        _vatSaved = v;
        _vatVersion = version;
        // An unknown or missing key falls back to the first choice, "vat"; with "foo" from the
        // server the screen shows VAT registered, and that choice then counts as a change on the
        // next save.
        Registration = Registrations.FirstOrDefault(r => r.Key == v.Registration) ?? Registrations[0];
        MushakOnReceipt = v.MushakOnReceipt;
    }

    [RelayCommand]
    private async Task SaveVatAsync()
    {
        var changes = new Dictionary<string, object?>();
        // Only keys that differ from the baseline are sent; a null Registration is never sent.
        if (Registration is not null && Registration.Key != _vatSaved.Registration) changes["registration"] = Registration.Key;
        if (MushakOnReceipt != _vatSaved.MushakOnReceipt) changes["mushakOnReceipt"] = MushakOnReceipt;
        if (changes.Count == 0) { VatMessage = "Nothing has changed."; return; }

        try
        {
            var saved = await _app.Api.UpdateSettingsAsync<VatBillSettings>("vat", changes, _vatVersion);
            ShowVat(saved.Value, saved.Version);
            // Reads the values as set by ShowVat, and the BIN check uses the saved business
            // profile, not unsaved text in the BIN box.
            VatMessage = MushakOnReceipt && Registration?.Key == "vat"
                ? (string.IsNullOrWhiteSpace(_saved.VatRegNo)
                    ? "Saved. Add the BIN above: Mushak-6.3 prints once the BIN is filled in."
                    : "Saved. Till bills now print as Mushak-6.3 with the BIN and VAT.")
                : "Saved.";
            _app.Live.Refresh();
        }
        catch (ApiException e) when (e.Status is 409 or 412)
        {
            // LoadAsync reloads both groups, so unsaved edits to the business fields are replaced
            // too.
            await LoadAsync();
            // A reload that failed has put its error in Message, and their version is not shown.
            VatMessage = Message is null ? "Someone else changed the VAT settings just now. Their version is shown." : null;
        }
        catch (Exception e)
        {
            // As in Fail: an expired session or a required upgrade goes to the shell.
            if (e is SessionExpiredException or UpgradeRequiredException) { _shell.HandleFatal(e); return; }
            // Other failures show the exception text on the VAT line; Message is left as it was.
            VatMessage = e.Message;
        }
    }

    [RelayCommand]
    private void Discard()
    {
        // Reapplies the baseline, which drops edits and clears field errors; the VAT choices are
        // not reset.
        Show(_saved, _version);
        Message = null;
    }

    private void Fail(Exception e)
    {
        // Fatal cases change nothing here; the shell takes over.
        if (e is SessionExpiredException or UpgradeRequiredException) { _shell.HandleFatal(e); return; }
        MessageIsError = true;
        // The 403 and 422 cases sit above the general ApiException case, since a switch takes the
        // first pattern that matches.
        Message = e switch
        {
            ApiException { Status: 403 } => "Only the owner (or staff with the Business settings permission) can change these details.",
            ApiException { Status: 422 } x => x.Plain,
            ApiException x => x.Message,
            HttpRequestException => "No internet connection. Business details can only be changed online.",
            TaskCanceledException => "Bramemex did not answer in time. Try again.",
            _ => e.Message,
        };
    }
}
