/*
 * Avalonia user control whose constructor just loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bramemex.Desktop.Views;

public partial class HistoryView : UserControl
{
    public HistoryView() => InitializeComponent();
}
