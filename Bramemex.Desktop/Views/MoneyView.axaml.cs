using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Bramemex.Desktop.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace Bramemex.Desktop.Views;

public partial class MoneyView : UserControl
{
    /// <summary>
    /// Loads the MoneyView layout from its XAML when the view is constructed; child controls exist
    /// only after this call. The lists are then given the templates built by the other pieces.
    /// </summary>
    public MoneyView()
    {
        InitializeComponent(true);
        SectionsList.ItemsPanel = HorizontalItemsPanel;
        ChequeFilterList.ItemsPanel = HorizontalItemsPanel;
        PaymentsList.ItemTemplate = LineItemTemplate;
        CardsList.ItemsPanel = TilesItemsPanel;
        CardsList.ItemTemplate = TileItemTemplate;
        ChequesList.ItemTemplate = new FuncDataTemplate<ChequeLine>((_, _) => BuildEntryRow());
        var section = new FuncDataTemplate<StatementSection>((_, _) => BuildAmountGroup());
        ProfitLossList.ItemTemplate = section;
        BalanceSheetList.ItemTemplate = section;
    }
}
