/*
 * Constructing the view loads its XAML layout, creating its child controls.
 */
using Avalonia.Controls;

namespace Bramemex.Desktop.Views
{
    public partial class HardwareView : UserControl
    {
        public HardwareView()
        {
            InitializeComponent(true);
        }
    }
}
