/*
 * Picks the Avalonia view that displays a given view model. Avalonia calls Match first and calls
 * Build only for data that Match accepts, so the two methods together decide which screen appears
 * for each view model.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Bramemex.Desktop.ViewModels;
using Bramemex.Desktop.Views;

namespace Bramemex.Desktop;

public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object? param)
    {
        // Each case tests the runtime type and builds a new view on every call. Any unlisted type
        // falls through to a text block naming that type, and null shows only the prefix.
        return param switch
        {
            LoginViewModel => new LoginView(),
            PosViewModel => new PosView(),
            SettingsViewModel => new SettingsView(),
            HardwareViewModel => new HardwareView(),
            UpdateRequiredViewModel => new UpdateRequiredView(),
            OfflineLoginViewModel => new OfflineLoginView(),
            HistoryViewModel => new HistoryView(),
            SerialsViewModel => new SerialsView(),
            PackageViewModel => new PackageView(),
            OrdersViewModel => new OrdersView(),
            RestaurantViewModel => new RestaurantView(),
            CloseRegisterViewModel => new CloseRegisterView(),
            BusinessViewModel => new BusinessView(),
            ProductsViewModel => new ProductsView(),
            StockViewModel => new StockView(),
            ContactsViewModel => new ContactsView(),
            StaffViewModel => new StaffView(),
            MoneyViewModel => new MoneyView(),
            HrViewModel => new HrView(),
            PurchasesViewModel => new PurchasesView(),
            ExpensesViewModel => new ExpensesView(),
            ReportsViewModel => new ReportsView(),
            _ => new TextBlock { Text = "Not found: " + param?.GetType().Name }
        };
    }

    /// <summary>
    /// Any ViewModelBase subclass matches here, so one without a case in Build is shown as the
    /// fallback text.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;
}
