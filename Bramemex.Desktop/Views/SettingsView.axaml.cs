/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace Bramemex.Desktop.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Builds the controls declared in the markup.
            InitializeComponent();
        }
    }
}
