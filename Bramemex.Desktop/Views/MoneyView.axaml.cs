using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class MoneyView : UserControl
{
    /// <summary>
    /// Loads the MoneyView layout from its XAML when the view is constructed; child controls exist
    /// only after this call. The lists are then given the item panels and templates built in code.
    /// </summary>
    public MoneyView()
    {
        InitializeComponent(true);
        SectionsList.ItemsPanel = HorizontalItemsPanel;
        ChequeFilterList.ItemsPanel = HorizontalItemsPanel;
        PaymentsList.ItemTemplate = LineItemTemplate;
        CardsList.ItemsPanel = TilesItemsPanel;
        CardsList.ItemTemplate = TileItemTemplate;
        ChequesList.ItemTemplate = new FuncDataTemplate<ChequeLine>((_, _) => BuildChequeRow());
        var section = new FuncDataTemplate<StatementSection>((_, _) => BuildStatementSection());
        ProfitLossList.ItemTemplate = section;
        BalanceSheetList.ItemTemplate = section;
    }
}
