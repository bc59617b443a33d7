using Avalonia.Controls;

namespace Bramemex.Desktop.Views;

public partial class MoneyView : UserControl
{
}
