using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
namespace Bramemex.Desktop.Views{
    public partial class HardwareView : global::Avalonia.Controls.UserControl
    {
        public HardwareView()
        {
            InitializeComponent(true);
        }
    }
}
