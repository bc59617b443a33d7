/*
 * Lets staff use one visit of a prepaid package by typing its code. UseAsync sends the trimmed
 * code to the contacts API, then sets Failed, Headline and Detail from the reply for the view to
 * show. Why turns the API's reason code into a sentence, and any other or null reason gets a
 * general message. If the call throws, the exception message becomes the failed headline.
 */
using System;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Core.Pos;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>Use one visit of a prepaid package.</summary>
public sealed partial class PackageViewModel : ViewModelBase
{
    private readonly AppServices _app;

    [ObservableProperty] private string? _code;
    [ObservableProperty] private string? _headline;
    [ObservableProperty] private string? _detail;
    [ObservableProperty] private bool _failed;

    public PackageViewModel(AppServices app) => _app = app;

    public static string Why(string? reason) => reason switch
    {
        "not_found"    => "No package found. Check the number.",
        "expired"      => "This package has ended.",
        "frozen"       => "This package is on hold.",
        "cancelled"    => "This package was cancelled.",
        "visits_used"  => "All visits are used.",
        "not_started"  => "This package has not started yet.",
        _              => "This package cannot be used.",
    };

    /// <summary>Try the code they typed. Codes shorter than three characters are ignored.</summary>
    [RelayCommand]
    private async Task UseAsync()
    {
        var c = Code?.Trim() ?? string.Empty;
        // The length check also catches empty input, so nothing is sent for fewer than three
        // characters.
        if (string.IsNullOrEmpty(c) || c.Length < 3) return;

        try
        {
            var r = await ContactsApi.UsePackageAsync(_app.Api, c);
            Failed = !r.Ok;
            Headline = r.Ok ? "One visit used" : Why(r.Reason);

            var m = r.Membership;
            // Detail is left empty when the reply carries no membership, such as when the package
            // was not found.
            Detail = m is null ? null
                : $"{m.CustomerName} · {m.PlanName}" +
                  (m.VisitLimit is int n ? $"\n{n - m.VisitsUsed} of {n} visits left" : "") +
                  $"\nGood until {m.EndDate}";
            // The code is cleared after any answer from the API, but is kept when the call throws
            // so it can be tried again.
            Code = null;
        }
        catch (Exception e)
        {
            Failed = true;
            Headline = e.Message;
            Detail = null;
        }
    }
}
