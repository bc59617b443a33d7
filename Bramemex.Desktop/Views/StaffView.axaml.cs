/*
 * Code-behind for a view that only loads its markup.
 */
using Avalonia.Controls;

namespace Bramemex.Desktop.Views;

public partial class StaffView : UserControl
{
    public StaffView() { InitializeComponent(); }
}
