using System.Collections.ObjectModel;
using Bramemex.Core.Printing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bramemex.Desktop.Services;

public sealed class CustomerLine(string name, string qty, string total)
{
    public string Name { get; } = name;
    public string Qty { get; } = qty;
    public string Total { get; } = total;
}

/// <summary>
/// What the customer facing screen shows: a welcome, then the items and the total,
/// and finally a paid note with the change.
/// </summary>
public sealed partial class CustomerDisplayViewModel : ObservableObject
{
    [ObservableProperty] private string _businessName = "";
    [ObservableProperty] private string _welcome = "Welcome!";

    public ObservableCollection<CustomerLine> Lines { get; } = new();

    [ObservableProperty] private string _total = "";
    [ObservableProperty] private string _itemsText = "";
    /// <summary>
    /// State drives the three flags below, so changing it also raises IsWelcome, IsBill and IsPaid.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsWelcome), nameof(IsBill), nameof(IsPaid))] private string _state = "welcome";
    [ObservableProperty] private string _paidText = "";
    [ObservableProperty] private string? _changeText;

    /// <summary>
    /// Exactly one flag is true for "welcome", "bill" or "paid"; any other state shows none of the
    /// three.
    /// </summary>
    public bool IsWelcome => State == "welcome";
    public bool IsBill => State == "bill";
    public bool IsPaid => State == "paid";
}
