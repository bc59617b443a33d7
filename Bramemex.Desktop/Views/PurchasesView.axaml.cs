/*
 * Avalonia user control whose constructor just loads its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Bramemex.Desktop.Views;

public partial class PurchasesView : UserControl
{
    public PurchasesView() => InitializeComponent();
}
