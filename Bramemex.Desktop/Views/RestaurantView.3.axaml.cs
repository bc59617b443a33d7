/*
 * Builds template content for the restaurant view in code rather than markup. Each Build method
 * creates a fresh control tree, binds its properties to the data context it will receive, and
 * returns the root as an object. A shared helper makes the simple one-step property bindings, and
 * the button's command is the one binding that reaches outside the item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Bramemex.Desktop.ViewModels;
using CompiledAvaloniaXaml;

namespace Bramemex.Desktop.Views;

public partial class RestaurantView : UserControl
{
    private partial class XamlClosure_17
    {
        /// <summary>
        /// Makes a single-step path that reads the given property through its change notifications,
        /// so the target updates whenever the source raises PropertyChanged.
        /// </summary>
        private static CompiledBindingExtension PropertyBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        public static object Build_5(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, PropertyBinding(XamlIlHelpers.dgk()));
            return textBlock;
        }

        public static object Build_6(IServiceProvider serviceProvider)
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ToggleButton.IsCheckedProperty, PropertyBinding(XamlIlHelpers.fwj()));
            checkBox.Bind(ContentControl.ContentProperty, PropertyBinding(XamlIlHelpers.fwm()));
            return checkBox;
        }

        public static object Build_7(IServiceProvider serviceProvider)
        {
            // Stretching fills the row width while the content stays left-aligned; the 4-unit
            // bottom margin spaces stacked buttons.
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
            };

            // The command is read from the nearest UserControl's DataContext cast to
            // RestaurantViewModel, not from the item, so one view-model command serves every
            // button.
            var commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Ancestor(typeof(UserControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<RestaurantViewModel>()
                .Property(XamlIlHelpers.fwu(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            button.Bind(Button.CommandProperty, commandBinding);
            // The parameter is bound on the item, so each button passes its own value to the
            // shared command.
            button.Bind(Button.CommandParameterProperty, PropertyBinding(XamlIlHelpers.fww()));

            var dockPanel = new DockPanel();
            button.Content = dockPanel;

            var rightText = new TextBlock();
            // Order matters: DockPanel fills its last child by default, so mainText, added after
            // this right-docked text, takes the remaining width.
            dockPanel.Children.Add(rightText);
            DockPanel.SetDock(rightText, Dock.Right);
            rightText.Bind(TextBlock.TextProperty, PropertyBinding(XamlIlHelpers.etx()));

            var mainText = new TextBlock();
            dockPanel.Children.Add(mainText);
            mainText.Bind(TextBlock.TextProperty, PropertyBinding(XamlIlHelpers.eub()));

            return button;
        }
    }
}
