using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace Bramemex.Desktop.Views;

public partial class MoneyView : UserControl
{
    /// <summary>
    /// Loads the MoneyView layout from its XAML when the view is constructed; child controls exist
    /// only after this call.
    /// </summary>
    public MoneyView()
    {
        InitializeComponent(true);
    }
}
