using Avalonia.Controls;

namespace Bramemex.Desktop.Views
{
    public partial class ReportsView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML layout; controls exist only after it.
        /// </summary>
        public ReportsView() { InitializeComponent(); }
    }
}
