using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Bramemex.Desktop.Views;

public class HistoryView : UserControl
{
    public HistoryView() => InitializeComponent();

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
