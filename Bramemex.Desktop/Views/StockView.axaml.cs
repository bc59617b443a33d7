using Avalonia.Controls;

namespace Bramemex.Desktop.Views;

/// <summary>The stock manager: find a product, see its levels, add or remove stock at this till's warehouse.</summary>
public partial class StockView : UserControl
{
    /// <summary>
    /// Loads the XAML layout, whose compiled bindings expect a StockViewModel DataContext.
    /// </summary>
    public StockView() => InitializeComponent();
}
