using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>Expenses: a list of money going out, and a side panel to record a new one.</summary>
public partial class ExpensesViewModel : ViewModelBase
{
    public ObservableCollection<ExpenseListRow> Rows { get; } = [];
    public ObservableCollection<PaymentMethod> Methods { get; } = [];
    public bool IsEmpty => Rows.Count == 0;

    [ObservableProperty] private decimal _thisMonth;
    [ObservableProperty] private int _total, _page, _pages;

    [RelayCommand]
    private async Task LoadAsync(bool reset)
    {
        // A reset goes back to page 1. Anything else moves one page on, so Load more appends the
        // following page.
        if (reset) Page = 1; else Page++;
        IsBusy = true;
        try
        {
            var all = await Api.ListAsync<Expense, ExpenseListRow>("/api/expenses", "change_expense", Page);
            // Rows are cleared only after the fetch succeeds, so a failed reload leaves the old
            // list on screen.
            if (reset) { Rows.Clear(); Methods.Clear(); }
            foreach (var r in all.Items) Rows.Add(r);
            Total = all.Total;
            Pages = all.Pages;

            // The picklists and the month rollup are advisory — a user who can see
            // expenses but not these still gets the list.
            async Task Soft(Func<Task> work) { try { await work(); } catch (ApiException) { } }

            await Soft(async () =>
            {
                var methods = await Api.ListAsync<PaymentMethod, PaymentMethod>("/api/payment-methods", "view_paymentmethod");
                Methods.Clear();
                foreach (var m in methods)
                    Methods.Add(m);
            });
            await Soft(async () =>
            {
                // The summary runs from the 1st of this month up to today. On 17 March, for
                // example, that is from=…-03-01 and to=…-03-17.
                var now = DateTime.Today;
                var month = await Api.SummaryAsync<MonthExpenseSummary>(
                    "/api/expenses/summary", "change_expense",
                    query: $"from={new DateTime(now.Year, now.Month, 1):yyyy-MM-dd}&to={now:yyyy-MM-dd}");
                ThisMonth = month.Total;
            });

            // IsEmpty is computed from Rows, which raises no change of its own, so the binding is
            // told here.
            Set(nameof(IsEmpty), IsEmpty);
        }
        // A failed Load more steps Page back, so the next one asks for the same page again.
        catch (ApiException ex) { if (!reset) Page--; ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Once HasMore is false this does nothing, so Page never moves past the last page.
    /// </summary>
    [RelayCommand] private Task LoadMoreAsync() => HasMore ? LoadAsync(reset: false) : Task.CompletedTask;

    /// <summary>The categories the form suggests, drawn from what's been used before.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Suggestions =>
        Rows.Select(r => r.Category).Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct().OrderBy(c => c, StringComparer.OrdinalIgnoreCase).Take(8).ToArray();

    [RelayCommand]
    private void NewExpense()
    {
        Main.ShowOverlay(new ExpenseFormViewModel(Main, Api)
        {
            Category = Suggestions.FirstOrDefault() ?? "Other",
            PaidVia = Methods.FirstOrDefault()
        });
    }
}

/// <summary>The row the Expenses screen shows: one expense.</summary>
public partial class ExpenseListRow : ObservableObject, Pageable
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public string Category { get; set; } = string.Empty;

    /// <summary>Optional note — an expense with none typed falls back to its category + date.</summary>
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IsPaid { get; set; }
    public DateTime? PaidDate { get; set; }
    /// <summary>
    /// A paid expense is never overdue. An unpaid one is overdue only from the day after its date,
    /// not on the day itself.
    /// </summary>
    public bool IsOverdue => !IsPaid && Date < DateTime.Today;

    /// <summary>
    /// The note if one was typed; otherwise the category and its date — so a row is never just
    /// a bare number, and two nameless rows on the same day don't collide.
    /// </summary>
    public string Label =>
        string.IsNullOrWhiteSpace(Description) ? $"{Category} · {Date:dd MMM}" : Description;

    public string SubLine => IsPaid
        ? Category + (PaidDate is { } p ? $" · paid {p:dd MMM}" : " · paid")
        : Category + " · on " + Date.ToString("dd MMM");

    public string DueLine => IsPaid ? string.Empty : "To be paid";
}
