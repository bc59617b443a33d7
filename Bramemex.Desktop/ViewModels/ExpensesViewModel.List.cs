/*
 * Shows a paged list of expenses and a slide-over panel for recording a new one. LoadAsync fetches
 * the categories and payment methods together, then ReloadAsync clears the list and fetches the
 * first page. LoadMoreAsync appends later pages using the cursor kept in _cursor. SaveAsync
 * validates the panel, creates a typed-in category first if one was entered, posts the expense,
 * and reloads from the first page. Load errors go to Message through Fail, and save errors go to
 * PanelError.
 */
namespace Bramemex.Desktop.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Bramemex.Core.Api;
using Bramemex.Core.Live;
using Bramemex.Core.Money;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>One expense in the list, carrying its display strings.</summary>
public sealed class ExpenseListRow
{
    /// <summary>
    /// Both display strings are formatted once here with the supplied money formatter and are not
    /// recomputed if the row changes.
    /// </summary>
    public ExpenseListRow(ExpenseRow e, Func<decimal, string> money)
    {
        Row = e;
        TotalText = money(Dec.Parse(e.Total));
        decimal due = Dec.Parse(e.DueTotal);
        // A void expense shows "void" whatever it still owes. A due of 12.50 shows "due " plus
        // money(12.50), and a due of 0 shows an empty string.
        DueText = e.Status == "void" ? "void" : due > 0 ? "due " + money(due) : "";
    }

    public ExpenseRow Row { get; }

    /// <summary>
    /// Categories ["Fuel", "Tolls"] with note "trip" give "Fuel, Tolls — trip". With no categories
    /// and no note the title is "Expense".
    /// </summary>
    public string Title => (Row.CategoryNames.Count > 0
        ? string.Join(", ", Row.CategoryNames)
        : "Expense") + (string.IsNullOrEmpty(Row.Note) ? "" : " — " + Row.Note);

    public string Sub => Row.Number + " · " + Row.Date
        + (string.IsNullOrEmpty(Row.PayeeName) ? "" : " · " + Row.PayeeName);

    public string TotalText { get; }

    public string DueText { get; }
}

/// <summary>
/// The expense list, with a slide-over panel for recording a new expense.
/// </summary>
public sealed partial class ExpensesViewModel : ViewModelBase
{
    private readonly AppServices _app;
    private readonly MainWindowViewModel _shell;
    private readonly TillProfile _access;
    private readonly Func<decimal, string> _money;

    /// <summary>
    /// Null means the next fetch starts at the first page. Otherwise it holds the NextCursor
    /// returned with the last page.
    /// </summary>
    private string _cursor;

    public ObservableCollection<ExpenseListRow> Rows { get; } = new();

    public ObservableCollection<ExpenseCategoryItem> Categories { get; } = new();

    public ObservableCollection<PaymentMethod> Methods { get; } = new();

    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string _message;
    [ObservableProperty] private bool _messageIsError;

    public ExpensesViewModel(AppServices app, MainWindowViewModel shell, TillProfile access, Func<decimal, string> money)
    {
        _app = app;
        _shell = shell;
        _access = access;
        _money = money;
    }

    public bool CanCreate => _access.Can("expenses.create");

    /// <summary>
    /// IsEmpty is computed rather than stored, so LoadPageAsync raises its change by hand whenever
    /// Loading flips.
    /// </summary>
    public bool IsEmpty => !Loading && Rows.Count == 0;

    // ----- Loading -----

    public async Task LoadAsync()
    {
        try
        {
            var cats = BuyingApi.ExpenseCategoriesAsync(_app.Api);
            var methods = _app.Api.PaymentMethodsAsync();
            // Both requests run at once. If either fails, Fail reports it, but the expense list is
            // still loaded because ReloadAsync sits outside the try.
            await Task.WhenAll(cats, methods);

            // Only active categories are kept, sorted by name. Payment methods keep the order the
            // server returned.
            foreach (var c in cats.Result.Where(x => x.IsActive).OrderBy(x => x.Name))
            {
                Categories.Add(c);
            }

            foreach (var m in methods.Result)
            {
                if (m.IsActive) Methods.Add(m);
            }

            // A cash method is preselected, otherwise the first method is used. If no method is
            // active, Method stays null.
            Method = Methods.FirstOrDefault(m => m.Type == "cash") ?? Methods.FirstOrDefault();
        }
        catch (Exception e)
        {
            Fail(e);
        }

        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // The cursor is reset before the fetch so that LoadPageAsync requests the first page
        // again.
        _cursor = null;
        Rows.Clear();
        await LoadPageAsync();
    }

    [RelayCommand]
    private Task LoadMoreAsync() => LoadPageAsync();

    private async Task LoadPageAsync()
    {
        Loading = true;
        OnPropertyChanged(nameof(IsEmpty));
        try
        {
            Page<ExpenseRow> page = await BuyingApi.ExpensesAsync(_app.Api, _cursor);
            foreach (ExpenseRow e in page.Data)
            {
                Rows.Add(new ExpenseListRow(e, _money));
            }

            _cursor = page.NextCursor;
            // When the server returns no next cursor, HasMore turns false and there are no more
            // pages to load.
            HasMore = _cursor != null;
        }
        catch (Exception e)
        {
            Fail(e);
        }
        finally
        {
            Loading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    // ----- New expense panel -----

    [ObservableProperty] private bool _panelOpen;
    [ObservableProperty] private ExpenseCategoryItem _category;
    [ObservableProperty] private string _newCategory;
    [ObservableProperty] private string _amount;
    [ObservableProperty] private string _description;
    [ObservableProperty] private PaymentMethod _method;
    [ObservableProperty] private bool _paid = true;
    [ObservableProperty] private string _panelError;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _busy;

    [RelayCommand]
    private void New()
    {
        // Without the expenses.create permission, the panel never opens.
        if (!CanCreate) return;
        Category = Categories.FirstOrDefault();
        NewCategory = null;
        Amount = null;
        Description = null;
        Paid = true;
        PanelError = null;
        PanelOpen = true;
    }

    [RelayCommand]
    private void ClosePanel() => PanelOpen = false;

    public string Validate()
    {
        if (Category == null && string.IsNullOrWhiteSpace(NewCategory)) return "Choose a category, or type a new one.";
        // The amount must parse with the invariant culture and be greater than zero. Empty text or
        // "0" returns the amount message.
        if (!decimal.TryParse(Amount, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out decimal amount) || amount <= 0)
        {
            return "Enter the amount.";
        }
        if (Paid && Method == null) return "Choose how it was paid.";
        return null;
    }

    /// <summary>
    /// Busy disables the Save command while a save is running, which blocks a second submission.
    /// </summary>
    private bool CanSave() => !Busy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        PanelError = Validate();
        if (PanelError != null) return;
        Busy = true;
        try
        {
            // A new category is added first, then the expense uses its id.
            ExpenseCategoryItem category = Category;
            // Text typed in NewCategory takes precedence over the selected category. If the
            // expense then fails, the new category stays added and selected, so a retry does not
            // create it twice.
            if (!string.IsNullOrWhiteSpace(NewCategory))
            {
                category = await BuyingApi.CreateExpenseCategoryAsync(_app.Api, NewCategory.Trim());
                Categories.Add(category);
                Category = category;
                NewCategory = null;
            }

            // The parsed value is written back in invariant form before sending. For example,
            // "1,250.50" becomes "1250.50".
            string amount = decimal.Parse(Amount, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);
            DocCreated created = await BuyingApi.CreateExpenseAsync(_app.Api, new
            {
                description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
                items = new[] { new { categoryId = category.Id, description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(), amount } },
                payments = Paid ? new object[] { new { methodId = Method.Id, amount } } : Array.Empty<object>(),
            });
            _shell.ShowToast(created.Number + " saved — " + _money(Dec.Parse(created.Total)) + (Paid ? " paid." : " due."));
            PanelOpen = false;
            await ReloadAsync();
        }
        catch (Exception e)
        {
            // A 403 gets a role message and other API errors show the server's plain text. A
            // failed HTTP request reads as no connection, and anything else shows its own message.
            PanelError = e is ApiException a
                ? (a.Status == 403 ? "Your role does not allow recording expenses (or adding categories)." : a.Plain)
                : e is System.Net.Http.HttpRequestException ? "No internet connection." : e.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    // ----- Shared -----

    private void Fail(Exception e)
    {
        // An expired session or a required upgrade is handed to the shell instead of being shown
        // here.
        if (e is SessionExpiredException or UpgradeRequiredException)
        {
            _shell.HandleFatal(e);
            return;
        }
        MessageIsError = true;
        // Any exception that is not an ApiException is reported as no internet connection.
        Message = e is ApiException a
            ? (a.Status == 403 ? "Your role does not allow viewing expenses." : a.Message)
            : "No internet connection.";
    }
}
