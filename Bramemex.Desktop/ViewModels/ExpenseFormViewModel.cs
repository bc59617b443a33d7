/*
 * Collects an expense's date, category, amount, note and payment choice. The save command is
 * enabled only when the amount is positive and the category is non-blank. It builds a request and
 * either updates or creates the expense depending on Id. On success it closes the overlay and
 * reloads the expense list from page one; on an API failure it keeps the form open with a message.
 */
using System;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>The Expense side panel: category, amount, notes and whether it's paid now.</summary>
public partial class ExpenseFormViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly ApiClient _api;

    /// <summary>
    /// Both a null Id and 0 count as a new expense.
    /// </summary>
    public bool IsEditing => Id is { } v && v != 0;
    public string Title => IsEditing ? "Edit expense" : "New expense";

    /// <summary>Null or 0 = new expense; anything else = the expense being edited.</summary>
    public int? Id { get; set; }

    [ObservableProperty] private DateTimeOffset? _expenseDate;

    /// <summary>
    /// Each change re-checks CanSave, so the save button follows the category and amount as they
    /// are typed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _category = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private double _amount;

    /// <summary>Free-text note — optional but encouraged ("what was it for").</summary>
    [ObservableProperty] private string _description = string.Empty;

    [ObservableProperty] private PaymentMethod? _paidVia;

    /// <summary>Gets the money out now rather than marking it to be paid later.</summary>
    [ObservableProperty] private bool _isPaidNow;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _error = string.Empty;

    public ExpenseFormViewModel(MainViewModel main, ApiClient api)
    {
        _main = main;
        _api = api;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        Error = string.Empty;
        IsBusy = true;
        try
        {
            // A missing date falls back to now. A payment method is sent only when the expense is
            // paid now, so an unpaid expense carries none even if PaidVia is set.
            var body = new ExpenseRequest
            {
                Date = ExpenseDate ?? DateTimeOffset.Now,
                Category = Category.Trim(),
                Amount = Amount,
                Description = Description,
                IsPaid = IsPaidNow,
                PaymentMethodId = IsPaidNow ? PaidVia?.Id : null
            };
            if (IsEditing)
            {
                await _api.UpdateExpenseAsync(Id!.Value, body);
                _main.SetStatus("Saved.");
            }
            else
            {
                await _api.CreateExpenseAsync(body);
                _main.SetStatus("Expense recorded.");
            }

            _main.CloseOverlay();
            // The reload is not awaited, and true resets the list to page one.
            _ = ((ExpensesViewModel)_main.Top).LoadCommand.ExecuteAsync(true);
        }
        catch (ApiException)
        {
            Error = "Couldn't save. Check the amount and category, then try again.";
        }
        finally
        {
            // Runs on success and on failure, so the form never stays busy.
            IsBusy = false;
        }
    }

    private bool CanSave() => Amount > 0 && !string.IsNullOrWhiteSpace(Category);
}
