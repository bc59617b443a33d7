/*
 * Builds two row layouts for ReportsView in code. Each is a two-column Grid whose first column
 * takes the remaining width and whose second column sizes to its content. Build_12 puts a title
 * and caption on the left. On the right it puts an amount and a balance, and the balance's
 * "danger" and "success" classes follow bound values. Build_13 pairs a wrapping label with a
 * right-hand value. Both methods keep one order for every control: create it, BeginInit, add it to
 * its parent, push it on the context, bind and set properties, pop, then EndInit.
 */
using Avalonia.Collections;
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Controls.Templates;
using System.Runtime.CompilerServices;
using Avalonia;
using CompiledAvaloniaXaml;

namespace Bramemex.Desktop.Views;

public partial class ReportsView : UserControl
{
    private partial class XamlClosure_16
    {
        /// <summary>
        /// Returns a new Grid on every call, typed as object. Each binding is a one-step compiled
        /// path that reads a property through a property-change-notifying accessor, so values
        /// resolve against whatever data context the returned grid receives.
        /// </summary>
        public static object Build_12(IServiceProvider serviceProvider)
        {
            // Every control below shares this context, and each ProvideValue call is handed it.
            // Its parent stack must mirror the control tree being built.
            XamlIlContext.Context<ReportsView> context = CreateContext(serviceProvider);
            Grid root = new Grid();
            context.IntermediateRoot = root;
            root.BeginInit();
            context.PushParent(root);
            // The Star column takes leftover width and the Auto column takes its content's width.
            // In a 300-wide grid with an 80-wide totals panel, the summary panel gets 220.
            root.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            root.Margin = new Thickness(6.0, 4.0, 6.0, 4.0);

            StackPanel summary = new StackPanel();
            summary.BeginInit();
            // No Grid.SetColumn call follows, so the summary panel stays in column 0, the Star
            // column.
            root.Children.Add(summary);
            context.PushParent(summary);
            summary.Spacing = 2.0;

            TextBlock titleText = new TextBlock();
            titleText.BeginInit();
            summary.Children.Add(titleText);
            context.PushParent(titleText);
            CompiledBindingExtension titleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.fsj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // The target property is set only around ProvideValue and cleared right after, so
            // later calls are not tied to TextProperty.
            context.ProvideTargetProperty = TextBlock.TextProperty;
            IBinding titleValue = titleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            titleText.Bind(TextBlock.TextProperty, titleValue);
            titleText.FontWeight = FontWeight.SemiBold;
            // A long title is cut with an ellipsis inside the Star column and does not widen the
            // grid into the totals column.
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            titleText.EndInit();

            TextBlock captionText = new TextBlock();
            captionText.BeginInit();
            summary.Children.Add(captionText);
            context.PushParent(captionText);
            CompiledBindingExtension captionBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.fsl(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            IBinding captionValue = captionBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            captionText.Bind(TextBlock.TextProperty, captionValue);
            captionText.Classes.Add("caption");
            context.PopParent();
            captionText.EndInit();

            // Matches the push of the summary panel. Without it, the totals panel would be built
            // with the summary panel still on the context's parent stack.
            context.PopParent();
            summary.EndInit();

            StackPanel totals = new StackPanel();
            totals.BeginInit();
            root.Children.Add(totals);
            context.PushParent(totals);
            // Column 1 is the Auto column, so the totals panel keeps its natural width at the
            // right edge.
            Grid.SetColumn(totals, 1);
            totals.Spacing = 2.0;
            totals.HorizontalAlignment = HorizontalAlignment.Right;

            TextBlock amountText = new TextBlock();
            amountText.BeginInit();
            totals.Children.Add(amountText);
            context.PushParent(amountText);
            CompiledBindingExtension amountBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.fsn(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            IBinding amountValue = amountBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            amountText.Bind(TextBlock.TextProperty, amountValue);
            amountText.Classes.Add("money");
            amountText.FontWeight = FontWeight.SemiBold;
            amountText.HorizontalAlignment = HorizontalAlignment.Right;
            context.PopParent();
            amountText.EndInit();

            TextBlock balanceText = new TextBlock();
            balanceText.BeginInit();
            totals.Children.Add(balanceText);
            context.PushParent(balanceText);
            CompiledBindingExtension balanceBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.fsp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            IBinding balanceValue = balanceBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            balanceText.Bind(TextBlock.TextProperty, balanceValue);
            balanceText.HorizontalAlignment = HorizontalAlignment.Right;
            balanceText.Classes.Add("caption");
            balanceText.Classes.Add("money");
            // BindClass adds "danger" while the bound value is true and removes it while false.
            // "success" is bound the same way but independently, so the code does not stop both
            // classes from applying at once.
            CompiledBindingExtension dangerBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.fsr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // A class is not an Avalonia property, so the target is named with a "class:" string
            // instead.
            context.ProvideTargetProperty = "class:danger";
            IBinding dangerValue = dangerBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            balanceText.BindClass("danger", dangerValue, null);
            CompiledBindingExtension successBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.fst(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = "class:success";
            IBinding successValue = successBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            balanceText.BindClass("success", successValue, null);
            context.PopParent();
            balanceText.EndInit();

            context.PopParent();
            totals.EndInit();

            // The root is popped and ended last, after every child has finished EndInit, so
            // initialization completes from the innermost control outward.
            context.PopParent();
            root.EndInit();
            return root;
        }

        /// <summary>
        /// Builds a label/value row on a new Grid each call, with the same column scheme and build
        /// order as Build_12.
        /// </summary>
        public static object Build_13(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<ReportsView> context = CreateContext(serviceProvider);
            Grid root = new Grid();
            context.IntermediateRoot = root;
            root.BeginInit();
            context.PushParent(root);
            root.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            // Only vertical margin is set: 3 above and 3 below, with no horizontal inset.
            root.Margin = new Thickness(0.0, 3.0, 0.0, 3.0);

            TextBlock labelText = new TextBlock();
            labelText.BeginInit();
            root.Children.Add(labelText);
            context.PushParent(labelText);
            CompiledBindingExtension labelBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.ekp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            IBinding labelValue = labelBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            labelText.Bind(TextBlock.TextProperty, labelValue);
            labelText.Classes.Add("muted");
            // The label wraps onto extra lines within the Star column instead of running under the
            // value.
            labelText.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            labelText.EndInit();

            TextBlock valueText = new TextBlock();
            valueText.BeginInit();
            root.Children.Add(valueText);
            context.PushParent(valueText);
            // The value sits in the Auto column, whose width is the text width plus the 12 left
            // margin set below. A 60-wide value makes that column 72 wide.
            Grid.SetColumn(valueText, 1);
            CompiledBindingExtension valueBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.eks(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            IBinding valueValue = valueBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            valueText.Bind(TextBlock.TextProperty, valueValue);
            valueText.Classes.Add("money");
            valueText.FontWeight = FontWeight.SemiBold;
            // The left margin keeps at least 12 units between a long wrapped label and the value.
            valueText.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            context.PopParent();
            valueText.EndInit();

            context.PopParent();
            root.EndInit();
            return root;
        }
    }
}
