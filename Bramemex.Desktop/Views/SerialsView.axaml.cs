/*
 * Code-behind for a view that only loads its markup.
 */
using Avalonia.Controls;

namespace Bramemex.Desktop.Views;

public partial class SerialsView : UserControl
{
    public SerialsView() { InitializeComponent(); }
}
