/*
 * Builds parts of a view's template tree on demand: a centered bold text cell, a row made of a
 * fixed-width label and a list of cells, the horizontal panel that lays those cells out, and the
 * cell itself, which is a fixed-height button with a title and an optional caption. Build_8 does
 * not build the row's panel or its cells. It hands Build_9 and Build_10 to deferred factories,
 * which call them once for each instance they create. Every builder starts from a fresh context
 * from CreateContext, and pushes and pops parents in balanced pairs so that bindings resolve
 * against the right ancestors. Cell bindings read the VariantCell item, while width and command
 * climb to the enclosing UserControl and read its PosViewModel.
 */
namespace Bramemex.Desktop.Views;

using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Bramemex.Desktop.ViewModels;
using CompiledAvaloniaXaml;

public partial class PosView : UserControl
{
    private partial class XamlClosure_13
    {
        /// <summary>
        /// Builds a single TextBlock whose text is the data context itself and whose width follows
        /// a PosViewModel property that the cell panels of Build_10 also use.
        /// </summary>
        public static object Build_7(IServiceProvider serviceProvider)
        {
            // A new context on each call, so each instance of this template gets its own parent
            // stack and intermediate root.
            XamlIlContext.Context<PosView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new TextBlock();
            object obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            TextBlock textBlock = (TextBlock)obj;
            // Pushed so the binding extensions below see this TextBlock as the current parent
            // during ProvideValue.
            context.PushParent(textBlock);
            // An extension with no path binds to the whole data context rather than to a property
            // of it.
            CompiledBindingExtension textBinding = new CompiledBindingExtension();
            // The target property is set only for the ProvideValue call and cleared right after,
            // so the next extension does not see a stale target.
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBindingExtension binding = textBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(textBlock, TextBlock.TextProperty, binding, null);
            textBlock.FontWeight = FontWeight.SemiBold;
            textBlock.TextAlignment = TextAlignment.Center;
            // The path walks up to the nearest UserControl (ancestor level 0), reads its
            // DataContext, casts it to PosViewModel and reads the property named by eyj. Build_10
            // uses the same path, so both widths change together.
            CompiledBindingExtension widthBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Ancestor(typeof(UserControl), 0).Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<PosViewModel>().Property(XamlIlHelpers.eyj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Layoutable.WidthProperty;
            CompiledBindingExtension compiledBindingExtension = widthBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(textBlock, Layoutable.WidthProperty, compiledBindingExtension, null);
            // Pops the parent pushed above; pushes and pops must pair up before EndInit, or later
            // builders sharing the context would see the wrong parent.
            context.PopParent();
            ((ISupportInitialize)obj).EndInit();
            return obj;
        }

        /// <summary>
        /// Builds one row: a bold label 120 units wide, then an ItemsControl of cells laid out by
        /// Build_9 and rendered by Build_10. The method is unsafe only because it takes the
        /// addresses of those two methods as function pointers.
        /// </summary>
        public unsafe static object Build_8(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<PosView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            object obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            StackPanel stackPanel = (StackPanel)obj;
            context.PushParent(stackPanel);
            stackPanel.Orientation = Orientation.Horizontal;
            stackPanel.Spacing = 4.0;
            // A 4-unit bottom margin separates this row from the next one stacked below it.
            stackPanel.Margin = new Thickness(0.0, 0.0, 0.0, 4.0);

            TextBlock textBlock = new TextBlock();
            ((ISupportInitialize)textBlock).BeginInit();
            stackPanel.Children.Add(textBlock);
            context.PushParent(textBlock);
            // Reads the property named by eyn on the row's own data context.
            CompiledBindingExtension textBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.eyn(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBindingExtension textValue = textBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(textBlock, TextBlock.TextProperty, textValue, null);
            // The fixed width of 120 with wrapping keeps every row's label column the same size,
            // so long text makes the row taller instead of pushing the cells sideways.
            textBlock.Width = 120.0;
            textBlock.FontWeight = FontWeight.SemiBold;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)textBlock).EndInit();

            ItemsControl itemsControl = new ItemsControl();
            ((ISupportInitialize)itemsControl).BeginInit();
            stackPanel.Children.Add(itemsControl);
            context.PushParent(itemsControl);
            // The cells come from the property named by eyp on the row's data context.
            CompiledBindingExtension itemsBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.eyp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = ItemsControl.ItemsSourceProperty;
            CompiledBindingExtension itemsValue = itemsBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(itemsControl, ItemsControl.ItemsSourceProperty, itemsValue, null);
            // The items panel is not built here; the factory calls Build_9 later, once for each
            // panel the ItemsControl creates.
            itemsControl.ItemsPanel = new ItemsPanelTemplate
            {
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((IntPtr)(delegate*<IServiceProvider, object>)(&Build_9), context)
            };
            DataTemplate dataTemplate = new DataTemplate();
            // Pushed around the template setup so the deferred Build_10 factory is created while
            // the DataTemplate is the current parent.
            context.PushParent(dataTemplate);
            // Only VariantCell items match this template. Inside Build_10, every binding without
            // an ancestor step reads from that VariantCell.
            dataTemplate.DataType = typeof(VariantCell);
            dataTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((IntPtr)(delegate*<IServiceProvider, object>)(&Build_10), context);
            context.PopParent();
            itemsControl.ItemTemplate = dataTemplate;
            context.PopParent();
            ((ISupportInitialize)itemsControl).EndInit();

            // Pops the row panel itself, leaving the stack as it was when the method started.
            context.PopParent();
            ((ISupportInitialize)obj).EndInit();
            return obj;
        }

        /// <summary>
        /// Builds the horizontal panel that lays out a row's cells with 4 units between them.
        /// </summary>
        public static object Build_9(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<PosView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            object obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            ((AvaloniaObject)obj).SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            ((AvaloniaObject)obj).SetValue(StackPanel.SpacingProperty, 4.0, BindingPriority.Template);
            ((ISupportInitialize)obj).EndInit();
            return obj;
        }

        /// <summary>
        /// Builds one cell: a panel with a fixed height of 56 whose width follows the shared
        /// PosViewModel property, holding a button that fills it.
        /// </summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<PosView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Panel();
            object obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            Panel panel = (Panel)obj;
            context.PushParent(panel);
            // Same ancestor path as in Build_7, so each cell is as wide as that TextBlock and the
            // columns line up.
            CompiledBindingExtension widthBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Ancestor(typeof(UserControl), 0).Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<PosViewModel>().Property(XamlIlHelpers.eyj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Layoutable.WidthProperty;
            CompiledBindingExtension compiledBindingExtension = widthBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(panel, Layoutable.WidthProperty, compiledBindingExtension, null);
            // The width is on the panel, not the button. When the button is hidden, the panel
            // still takes up its slot and the cells after it do not shift.
            panel.Height = 56.0;

            Button button = new Button();
            ((ISupportInitialize)button).BeginInit();
            panel.Children.Add(button);
            context.PushParent(button);
            // Visibility and opacity are read per cell from the VariantCell properties named by
            // eyr and eyu.
            CompiledBindingExtension visibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.eyr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            CompiledBindingExtension visibleValue = visibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(button, Visual.IsVisibleProperty, visibleValue, null);
            CompiledBindingExtension opacityBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.eyu(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.OpacityProperty;
            CompiledBindingExtension opacityValue = opacityBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(button, Visual.OpacityProperty, opacityValue, null);
            // Stretching in both directions makes the button fill the whole 56-high panel, with
            // its content centered inside.
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            // The command is not taken from the cell. It comes from the PosViewModel of the
            // enclosing UserControl, so all cells share one command.
            CompiledBindingExtension commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Ancestor(typeof(UserControl), 0).Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<PosViewModel>().Property(XamlIlHelpers.eyw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBindingExtension commandValue = commandBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(button, Button.CommandProperty, commandValue, null);
            // An empty path makes the parameter the VariantCell itself, so the shared command
            // receives the clicked cell as its parameter.
            CompiledBindingExtension parameterBinding = new CompiledBindingExtension();
            context.ProvideTargetProperty = Button.CommandParameterProperty;
            CompiledBindingExtension parameterValue = parameterBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // Unlike the other bindings in this file, this one is applied through
            // XamlDynamicSetters.glg rather than AvaloniaObjectExtensions.Bind.
            XamlDynamicSetters.glg(button, parameterValue);

            StackPanel stackPanel = new StackPanel();
            ((ISupportInitialize)stackPanel).BeginInit();
            // A StackPanel, vertical by default, is the button's content, so the title sits above
            // the caption.
            button.Content = stackPanel;
            context.PushParent(stackPanel);

            TextBlock titleText = new TextBlock();
            ((ISupportInitialize)titleText).BeginInit();
            stackPanel.Children.Add(titleText);
            context.PushParent(titleText);
            // The title reads the property named by eyz.
            CompiledBindingExtension titleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.eyz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBindingExtension titleValue = titleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(titleText, TextBlock.TextProperty, titleValue, null);
            titleText.FontWeight = FontWeight.Bold;
            titleText.TextAlignment = TextAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)titleText).EndInit();

            TextBlock captionText = new TextBlock();
            ((ISupportInitialize)captionText).BeginInit();
            stackPanel.Children.Add(captionText);
            context.PushParent(captionText);
            // The caption's text and its visibility both bind to the same property, the one named
            // by ezc.
            CompiledBindingExtension captionBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.ezc(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBindingExtension captionValue = captionBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(captionText, TextBlock.TextProperty, captionValue, null);
            // Adds the caption style class, which any matching style selector can target.
            captionText.Classes.Add("caption");
            captionText.TextAlignment = TextAlignment.Center;
            CompiledBindingExtension captionVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.ezc(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // IsNotNullOrEmpty turns the string into a bool, so a null or empty caption hides this
            // TextBlock and the title alone is centered in the button.
            captionVisibleBinding.Converter = StringConverters.IsNotNullOrEmpty;
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            CompiledBindingExtension captionVisibleValue = captionVisibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            AvaloniaObjectExtensions.Bind(captionText, Visual.IsVisibleProperty, captionVisibleValue, null);
            context.PopParent();
            ((ISupportInitialize)captionText).EndInit();

            // Pops in the reverse order of pushing (stack panel, button, then the cell panel)
            // before the final EndInit.
            context.PopParent();
            ((ISupportInitialize)stackPanel).EndInit();
            context.PopParent();
            ((ISupportInitialize)button).EndInit();
            context.PopParent();
            ((ISupportInitialize)panel).EndInit();
            // Returns the root panel, which the deferred factory uses as the control for this
            // cell.
            return obj;
        }
    }
}
