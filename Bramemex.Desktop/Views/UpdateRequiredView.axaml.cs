/*
 * Code-behind that only initialises the view's markup when it is created.
 */
using Avalonia.Controls;

namespace Bramemex.Desktop.Views
{
    public partial class UpdateRequiredView : UserControl
    {
        public UpdateRequiredView()
        {
            InitializeComponent(true);
        }
    }
}
