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

    /// <summary>
    /// Passing false skips loading the XAML, leaving the control without its layout.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if(loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
