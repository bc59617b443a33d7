/*
 * Code-behind for a view that only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bramemex.Desktop.Views;

public partial class ProductsView : UserControl
{
    public ProductsView() { InitializeComponent(); }
}
