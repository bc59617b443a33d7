/*
 * Builds the Avalonia control trees for the contacts view in code: a horizontal panel, a
 * two-column row with a title, caption and amount, a single bound text block, and a bordered row
 * with a description, a caption and two stacked amounts. Each Build method gets a fresh context
 * from CreateContext, makes its root the context's IntermediateRoot, and then nests children
 * between matching PushParent and PopParent calls, each wrapped in BeginInit and EndInit. Every
 * text and class binding goes through ProvideBinding, which sets the context's target property
 * only while the extension runs. PopulateTrampoline lets a static delegate take over population of
 * the view.
 */
namespace Bramemex.Desktop.Views
{
    partial class ContactsView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Static, so once assigned it applies to every ContactsView populated afterwards, not just
        /// one instance.
        /// </summary>
        private static global::System.Action<object> populateOverride;

        private static void PopulateTrampoline(ContactsView view)
        {
            // When an override is present the method returns right after calling it, so nq is
            // skipped and the delegate must do all of the population itself.
            if (populateOverride != null)
            {
                populateOverride(view);
                return;
            }
            // Without an override, nq receives a new root service provider created with a null
            // parent provider, together with the view.
            nq(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
        }

        private partial class XamlClosure_3
        {
            /// <summary>
            /// Produces a bare StackPanel. Orientation is set at Template priority, so a local
            /// value set on the same panel later wins over Horizontal. The context is created, but
            /// nothing beyond IntermediateRoot is read from it here.
            /// </summary>
            public static object Build_1(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                var panel = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)panel).BeginInit();
                ((global::Avalonia.AvaloniaObject)panel).SetValue(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)panel).EndInit();
                return panel;
            }

            /// <summary>
            /// The context carries the view's resource URI and a one-element array holding baseUri.
            /// RootObject is filled only when the provider is non-null and supplies an
            /// IRootObjectProvider; otherwise it stays unset. The cast throws InvalidCastException
            /// if that provider's root is not a ContactsView.
            /// </summary>
            public static global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Bramemex.Desktop.Views.ContactsView> CreateContext(global::System.IServiceProvider serviceProvider)
            {
                var baseUri = global::CompiledAvaloniaXaml.ke.ki.Singleton;
                var context = new global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Bramemex.Desktop.Views.ContactsView>(serviceProvider, new object[] { baseUri }, "avares://Bramemex/Views/ContactsView.axaml");
                if (serviceProvider != null)
                {
                    var rootProvider = serviceProvider.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider)) as global::Avalonia.Markup.Xaml.IRootObjectProvider;
                    if (rootProvider != null)
                        context.RootObject = (global::Bramemex.Desktop.Views.ContactsView)rootProvider.RootObject;
                }
                return context;
            }

            /// <summary>
            /// Builds a compiled binding whose path has a single segment, hence the builder
            /// capacity of 1. The segment reads the given property through an
            /// INotifyPropertyChanged accessor, so the bound control updates when the source raises
            /// PropertyChanged for it. targetProperty is an object because callers pass either an
            /// AvaloniaProperty or a class target string such as "class:danger".
            /// </summary>
            private static global::Avalonia.Data.IBinding ProvideBinding(global::CompiledAvaloniaXaml.XamlIlContext.Context<global::Bramemex.Desktop.Views.ContactsView> context, object targetProperty, global::Avalonia.Data.Core.IPropertyInfo property)
            {
                var extension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1)
                    .Property(property, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                // The target property is visible to the extension only during ProvideValue.
                // Clearing it afterwards stops the next binding or resource lookup on the same
                // shared context from seeing a stale target.
                context.ProvideTargetProperty = targetProperty;
                var binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            /// <summary>
            /// A row with a flexible left column and a fixed right column. With 500 px of space,
            /// the 6 px left and right margins leave 488 px; the second column takes 160, so the
            /// star column gets 328.
            /// </summary>
            public static object Build_2(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new global::Avalonia.Controls.Grid();
                var root = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
                var grid = (global::Avalonia.Controls.Grid)root;
                // Each PushParent here is matched by a PopParent before the parent's EndInit. The
                // last PopParent closes this grid just before the root's EndInit.
                context.PushParent(grid);
                var columns = new global::Avalonia.Controls.ColumnDefinitions();
                columns.Capacity = 2;
                columns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                columns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(160, global::Avalonia.Controls.GridUnitType.Pixel)));
                grid.ColumnDefinitions = columns;
                grid.Margin = new global::Avalonia.Thickness(6, 4, 6, 4);

                // textPanel gets no SetColumn call, so it stays in column 0, the star column.
                var textPanel = new global::Avalonia.Controls.StackPanel();
                ((global::System.ComponentModel.ISupportInitialize)textPanel).BeginInit();
                // Each child is attached to its parent before its own properties and bindings are
                // set, and before its EndInit.
                grid.Children.Add(textPanel);
                context.PushParent(textPanel);
                textPanel.Spacing = 2;

                var titleText = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)titleText).BeginInit();
                textPanel.Children.Add(titleText);
                context.PushParent(titleText);
                global::Avalonia.AvaloniaObjectExtensions.Bind(titleText, global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(context, global::Avalonia.Controls.TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.dea()));
                titleText.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                // Trims titles that are too long for the star column with an ellipsis instead of
                // letting them overflow into the 160 px amount column.
                titleText.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)titleText).EndInit();

                var captionText = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)captionText).BeginInit();
                textPanel.Children.Add(captionText);
                context.PushParent(captionText);
                global::Avalonia.AvaloniaObjectExtensions.Bind(captionText, global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(context, global::Avalonia.Controls.TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.dec()));
                // "caption" is only a style class hook; how it looks depends on styles defined
                // elsewhere.
                captionText.Classes.Add("caption");
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)captionText).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textPanel).EndInit();

                var amountText = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)amountText).BeginInit();
                grid.Children.Add(amountText);
                context.PushParent(amountText);
                // Moves the amount into the fixed 160 px column; without this it would overlap
                // textPanel in column 0.
                global::Avalonia.Controls.Grid.SetColumn(amountText, 1);
                global::Avalonia.AvaloniaObjectExtensions.Bind(amountText, global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(context, global::Avalonia.Controls.TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.dee()));
                amountText.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                amountText.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                amountText.TextAlignment = global::Avalonia.Media.TextAlignment.Right;
                // Left padding of 8 keeps right-aligned amounts from touching the text in column 0
                // when an amount fills the whole column.
                amountText.Padding = new global::Avalonia.Thickness(8, 0, 0, 0);
                amountText.Classes.Add("money");
                // The two class bindings are independent. Each class is added or removed as its
                // bound value changes, so "danger" and "success" can both be present at once if
                // both sources report true.
                global::Avalonia.StyledElementExtensions.BindClass(amountText, "danger", ProvideBinding(context, "class:danger", global::CompiledAvaloniaXaml.XamlIlHelpers.deg()), null);
                global::Avalonia.StyledElementExtensions.BindClass(amountText, "success", ProvideBinding(context, "class:success", global::CompiledAvaloniaXaml.XamlIlHelpers.dei()), null);
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)amountText).EndInit();
                // Pops the grid pushed at the start, which leaves the context's parent stack as it
                // was before this build.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
                return root;
            }

            /// <summary>
            /// The smallest template here: a TextBlock whose Text is bound to one property, with no
            /// layout or style settings.
            /// </summary>
            public static object Build_3(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
                var root = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
                var text = (global::Avalonia.Controls.TextBlock)root;
                context.PushParent(text);
                global::Avalonia.AvaloniaObjectExtensions.Bind(text, global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(context, global::Avalonia.Controls.TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.dgk()));
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
                return root;
            }

            /// <summary>
            /// A row that stacks under others, separated by a bottom border and given 8 px of
            /// vertical padding.
            /// </summary>
            public static object Build_4(global::System.IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new global::Avalonia.Controls.Border();
                var root = context.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
                var border = (global::Avalonia.Controls.Border)root;
                context.PushParent(border);
                // The brush comes from the resource key "Line" as a dynamic resource. It is
                // applied with Bind, not assigned, so the border follows the resource if its value
                // changes while the control is alive.
                var lineResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Line");
                context.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
                var lineBrush = lineResource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                global::Avalonia.AvaloniaObjectExtensions.Bind(border, global::Avalonia.Controls.Border.BorderBrushProperty, lineBrush);
                // A 1 px bottom-only border draws a separator line under each row, not a box
                // around it.
                border.BorderThickness = new global::Avalonia.Thickness(0, 0, 0, 1);
                border.Padding = new global::Avalonia.Thickness(0, 8, 0, 8);

                var grid = new global::Avalonia.Controls.Grid();
                ((global::System.ComponentModel.ISupportInitialize)grid).BeginInit();
                // The grid is set as the Border's single Child instead of being added to a
                // Children collection.
                border.Child = grid;
                context.PushParent(grid);
                var columns = new global::Avalonia.Controls.ColumnDefinitions();
                columns.Capacity = 2;
                columns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
                // The Auto column takes the width of its widest content. If the amounts measure 90
                // px in a 400 px row, the star column gets the remaining 310 px.
                columns.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
                grid.ColumnDefinitions = columns;

                var textPanel = new global::Avalonia.Controls.StackPanel();
                ((global::System.ComponentModel.ISupportInitialize)textPanel).BeginInit();
                grid.Children.Add(textPanel);
                context.PushParent(textPanel);
                textPanel.Spacing = 2;

                var descriptionText = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)descriptionText).BeginInit();
                textPanel.Children.Add(descriptionText);
                context.PushParent(descriptionText);
                global::Avalonia.AvaloniaObjectExtensions.Bind(descriptionText, global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(context, global::Avalonia.Controls.TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.dhl()));
                descriptionText.FontSize = 13;
                // Unlike the title in Build_2, the description wraps onto more lines and makes the
                // row taller instead of being trimmed.
                descriptionText.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)descriptionText).EndInit();

                var captionText = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)captionText).BeginInit();
                textPanel.Children.Add(captionText);
                context.PushParent(captionText);
                global::Avalonia.AvaloniaObjectExtensions.Bind(captionText, global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(context, global::Avalonia.Controls.TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.dhn()));
                captionText.Classes.Add("caption");
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)captionText).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textPanel).EndInit();

                var amountPanel = new global::Avalonia.Controls.StackPanel();
                ((global::System.ComponentModel.ISupportInitialize)amountPanel).BeginInit();
                grid.Children.Add(amountPanel);
                context.PushParent(amountPanel);
                // Puts both amounts in the Auto column. Right alignment keeps them flush with the
                // row's right edge when one of them is narrower than the column.
                global::Avalonia.Controls.Grid.SetColumn(amountPanel, 1);
                amountPanel.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right;
                amountPanel.Spacing = 2;

                var amountText = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)amountText).BeginInit();
                amountPanel.Children.Add(amountText);
                context.PushParent(amountText);
                global::Avalonia.AvaloniaObjectExtensions.Bind(amountText, global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(context, global::Avalonia.Controls.TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.dhp()));
                amountText.Classes.Add("money");
                amountText.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                amountText.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)amountText).EndInit();

                // Carries both "caption" and "money", so it picks up styles from both classes. It
                // sits under the main amount in the same right-aligned panel.
                var secondaryAmountText = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)secondaryAmountText).BeginInit();
                amountPanel.Children.Add(secondaryAmountText);
                context.PushParent(secondaryAmountText);
                global::Avalonia.AvaloniaObjectExtensions.Bind(secondaryAmountText, global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(context, global::Avalonia.Controls.TextBlock.TextProperty, global::CompiledAvaloniaXaml.XamlIlHelpers.dhr()));
                secondaryAmountText.Classes.Add("caption");
                secondaryAmountText.Classes.Add("money");
                secondaryAmountText.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right;
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)secondaryAmountText).EndInit();
                // The pops run in reverse order of the pushes: first amountPanel, then grid, then
                // root. Each one comes before the matching EndInit, leaving the parent stack
                // balanced when root is returned.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)amountPanel).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)grid).EndInit();
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
                return root;
            }
        }
    }
}
