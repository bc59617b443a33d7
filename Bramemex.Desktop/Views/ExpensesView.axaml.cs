/*
 * Code-behind for a view that only loads its markup.
 */
using Avalonia.Controls;

namespace Bramemex.Desktop.Views;

public partial class ExpensesView : UserControl
{
    public ExpensesView() => InitializeComponent();
}
