namespace Bramemex.Desktop.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Platform;
    using Avalonia.Styling;
    
    
    public partial class UpdateRequiredView : Avalonia.Controls.UserControl {
        
        public UpdateRequiredView() {
            InitializeComponent(true);
        }
    }
}
