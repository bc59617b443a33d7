/*
 * Builds one row: a bottom-bordered DockPanel holding a right-aligned two-line summary, a pair of
 * step buttons on the left and a name and description stack filling the rest. Every text and
 * visibility binding reads properties of the row's own data context. The step buttons instead take
 * their commands from the RestaurantViewModel on the nearest UserControl ancestor and pass the
 * row's data context as the command parameter. The order in which children join the DockPanel
 * decides where each one sits.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Bramemex.Desktop.Controls;
using Bramemex.Desktop.ViewModels;
using CompiledAvaloniaXaml;

namespace Bramemex.Desktop.Views;

public partial class RestaurantView : UserControl
{
    private partial class XamlClosure_17
    {
        /// <summary>
        /// Each call creates a new element tree and returns its root Border, so the method can run
        /// once per item.
        /// </summary>
        public static object Build_8(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);

            // A single-step path on the element's own DataContext, so the value updates through
            // property-change notification on the row item.
            CompiledBindingExtension DataBinding(IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // Walks up to the first UserControl ancestor (index 0), reads its DataContext and
            // casts it to RestaurantViewModel before reading the property, so the command comes
            // from the view model rather than the row item.
            CompiledBindingExtension ViewModelBinding(IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Ancestor(typeof(UserControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<RestaurantViewModel>()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            Button StepButton(IPropertyInfo command, string iconKey)
            {
                var button = new Button();
                button.Classes.Add("step");
                button.Bind(Button.CommandProperty, ViewModelBinding(command));
                // A binding with no path yields the row's DataContext, which tells the shared
                // command which item to act on.
                button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());

                var icon = new Icon
                {
                    Width = 14.0,
                    Height = 14.0
                };
                // The icon geometry is looked up once, through the context created above, when the
                // button is built.
                icon.SetValue(Icon.DataProperty, new StaticResourceExtension(iconKey).ProvideValue(context));
                button.Content = icon;
                return button;
            }

            var border = new Border
            {
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
                Padding = new Thickness(0.0, 10.0, 0.0, 10.0)
            };
            // A dynamic resource, so the line brush follows later resource changes such as a theme
            // switch.
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Line"));

            var dockPanel = new DockPanel();
            border.Child = dockPanel;

            var summaryPanel = new StackPanel
            {
                Spacing = 2.0,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The summary is added first, so it takes the right edge before the step buttons take
            // the left.
            DockPanel.SetDock(summaryPanel, Dock.Right);
            dockPanel.Children.Add(summaryPanel);

            var summaryTitle = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            summaryTitle.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.fxd()));
            summaryPanel.Children.Add(summaryTitle);

            var summaryDetail = new TextBlock
            {
                FontSize = 12.0,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            summaryDetail.Classes.Add("muted");
            summaryDetail.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.fxg()));
            summaryPanel.Children.Add(summaryDetail);

            var stepPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4.0,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            DockPanel.SetDock(stepPanel, Dock.Left);
            // When this flag is false the buttons are hidden and take up no space.
            stepPanel.Bind(Visual.IsVisibleProperty, DataBinding(XamlIlHelpers.fxi()));
            dockPanel.Children.Add(stepPanel);

            // Minus is added before plus, so it sits to the left.
            stepPanel.Children.Add(StepButton(XamlIlHelpers.fxk(), "IconMinus"));
            stepPanel.Children.Add(StepButton(XamlIlHelpers.fxm(), "IconPlus"));

            var detailPanel = new StackPanel();
            // As the last child, this stack fills the space the docked panels leave, since a
            // DockPanel fills its last child by default.
            dockPanel.Children.Add(detailPanel);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            nameText.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.fxo()));
            detailPanel.Children.Add(nameText);

            var descriptionText = new TextBlock
            {
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap
            };
            descriptionText.Classes.Add("muted");
            descriptionText.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.fxq()));
            // Visibility has its own binding, separate from the text, so the line can be hidden
            // even when text is present.
            descriptionText.Bind(Visual.IsVisibleProperty, DataBinding(XamlIlHelpers.fxs()));
            detailPanel.Children.Add(descriptionText);

            return border;
        }
    }
}
