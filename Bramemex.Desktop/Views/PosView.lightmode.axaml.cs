/*
 * Builds three button layouts for the PosView light-mode markup, each returned as an object from a
 * static method that takes an IServiceProvider. Each method creates a context with CreateContext,
 * makes a new Button its intermediate root, and then works down the tree. Every element is begun
 * with BeginInit and pushed as the context parent while its children and bindings are set, then
 * popped and ended in reverse order. Text and content bindings read paths from the button's own
 * DataContext. Each Command binding instead climbs to the nearest UserControl and reads a
 * PosViewModel property from that control's DataContext, and CommandParameter gets a path-less
 * binding, so the command receives the button's own DataContext.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views
{
    public partial class PosView : UserControl
    {
        private partial class XamlClosure_13
        {
            /// <summary>
            /// Produces a full-width button whose content is a two-column grid: a label that takes
            /// the spare width on the left and a semi-bold "money" text sized to fit on the right.
            /// The caller gets the Button typed as object, so it must cast it before touching
            /// Button members.
            /// </summary>
            public static object Build_11(IServiceProvider a)
            {
                // The context built from the service provider carries the parent stack and the
                // target property that each markup extension below reads while it produces its
                // binding.
                XamlIlContext.Context<PosView> xamlIlContext = CreateContext(a);
                // The root is stored on the context before any property is set, so bindings
                // created later can reach the tree through the context while it is still being
                // built.
                xamlIlContext.IntermediateRoot = new Button();
                global::Avalonia.Controls.Button buttonCore = (global::Avalonia.Controls.Button)xamlIlContext.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)buttonCore).BeginInit();
                global::Avalonia.Controls.Button buttonCore2 = buttonCore;
                // Pushes mark the current parent; each PushParent in this method is matched by a
                // PopParent before the return, and the stack must stay balanced for later builds
                // that use the same context.
                xamlIlContext.PushParent(buttonCore2);
                global::Avalonia.Controls.Button obj = buttonCore2;
                obj.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                // Stretching the content, not only the button, lets the inner grid span the full
                // button width, so the Auto column ends up against the right edge instead of next
                // to the label.
                obj.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                // Only the bottom margin is set, so stacked buttons get a 6-unit gap between them
                // and none above the first.
                obj.Margin = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 6.0);
                global::Avalonia.Controls.Button buttonCore3 = buttonCore2;
                global::Avalonia.Controls.Button obj2 = buttonCore2;
                // The path starts at the nearest UserControl ancestor (level 0), takes its
                // DataContext through the Avalonia property accessor, casts it to PosViewModel and
                // then reads the property given by XamlIlHelpers.ezo() through change
                // notification. The command therefore comes from the view's model and not from the
                // item the button shows.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)(object)global::Avalonia.StyledElement.DataContextProperty, (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::Bramemex.Desktop.ViewModels.PosViewModel>()
                    .Property(XamlIlHelpers.ezo(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                XamlIlContext.Context<PosView> xamlIlContext2 = xamlIlContext;
                // ProvideValue reads the target property from the context, so it is set just
                // before the call and cleared right after, which keeps a stale target from
                // reaching the next extension.
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                object obj3 = compiledBindingExtension.ProvideValue(xamlIlContext2);
                xamlIlContext.ProvideTargetProperty = null;
                // The binding is attached with Bind rather than assigned, so Command follows later
                // changes to the view model's property and to the ancestor's DataContext.
                obj2.Bind(global::Avalonia.Controls.Button.CommandProperty, (global::Avalonia.Data.IBinding)obj3, null);
                global::Avalonia.Controls.Button buttonCore4 = buttonCore3;
                // An extension with no path binds to the button's DataContext as a whole, which
                // passes the displayed item to the command as its parameter.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                XamlIlContext.Context<PosView> xamlIlContext3 = xamlIlContext;
                xamlIlContext3.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.Button.CommandParameterProperty;
                object parameter = compiledBindingExtension2.ProvideValue(xamlIlContext3);
                xamlIlContext3.ProvideTargetProperty = null;
                // The parameter is applied through XamlDynamicSetters.glg with the button and the
                // value produced above, not with a direct Bind call.
                XamlDynamicSetters.glg(buttonCore4, parameter);
                global::Avalonia.Controls.Button buttonCore5 = buttonCore3;
                // The grid becomes the button's Content before its own children are added; its
                // EndInit comes only after both TextBlocks are finished.
                global::Avalonia.Controls.Grid gridCore = new global::Avalonia.Controls.Grid();
                global::Avalonia.Controls.Grid gridCore2 = gridCore;
                ((global::System.ComponentModel.ISupportInitialize)gridCore).BeginInit();
                buttonCore5.Content = (object)gridCore;
                global::Avalonia.Controls.Grid gridCore3 = gridCore2;
                xamlIlContext.PushParent(gridCore3);
                global::Avalonia.Controls.Grid gridPanel = gridCore2;
                global::Avalonia.Controls.Grid declaringParent = gridCore2;
                // Capacity 2 matches the two definitions added next. Worked example: in a 300-wide
                // grid whose right text measures 80, the Auto column gets 80 and the Star column
                // gets the remaining 220.
                global::Avalonia.Controls.ColumnDefinitions columnDefinitions = new global::Avalonia.Controls.ColumnDefinitions();
                columnDefinitions.Capacity = 2;
                // One star is the whole share of leftover space, because this is the only
                // proportional column.
                columnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
                // Auto sizes the column to its widest child; the value 0.0 is ignored for Auto
                // lengths.
                columnDefinitions.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
                declaringParent.ColumnDefinitions = columnDefinitions;
                global::Avalonia.Controls.Controls controls = gridPanel.Children;
                global::Avalonia.Controls.TextBlock textBlockCore = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlockCore2 = textBlockCore;
                ((global::System.ComponentModel.ISupportInitialize)textBlockCore).BeginInit();
                // The TextBlock joins the grid's Children while still uninitialised; it gets no
                // Grid.SetColumn call, so it stays in column 0, the Star column.
                controls.Add(textBlockCore);
                global::Avalonia.Controls.TextBlock textBlockCore3 = textBlockCore2;
                xamlIlContext.PushParent(textBlockCore3);
                global::Avalonia.Controls.TextBlock textBlockCore5 = textBlockCore3;
                // This path has no ancestor step, so it reads the XamlIlHelpers.ezq() property
                // from the TextBlock's inherited DataContext, which is the item the button shows,
                // with change notification.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(XamlIlHelpers.ezq(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                XamlIlContext.Context<PosView> xamlIlContext4 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                object obj4 = compiledBindingExtension3.ProvideValue(xamlIlContext4);
                xamlIlContext.ProvideTargetProperty = null;
                textBlockCore5.Bind(global::Avalonia.Controls.TextBlock.TextProperty, (global::Avalonia.Data.IBinding)obj4, null);
                // Pops the left TextBlock before EndInit, so the stack again names the grid when
                // the second child is built.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlockCore2).EndInit();
                global::Avalonia.Controls.Controls controls2 = gridPanel.Children;
                global::Avalonia.Controls.TextBlock textBlockCore6 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlockCore7 = textBlockCore6;
                ((global::System.ComponentModel.ISupportInitialize)textBlockCore6).BeginInit();
                controls2.Add(textBlockCore6);
                global::Avalonia.Controls.TextBlock textBlockCore8 = textBlockCore7;
                xamlIlContext.PushParent(textBlockCore8);
                // Column 1 is the Auto column, which puts this text at the right edge of the
                // stretched grid.
                global::Avalonia.Controls.Grid.SetColumn(textBlockCore8, 1);
                global::Avalonia.Controls.TextBlock textBlockCore9 = textBlockCore8;
                global::Avalonia.Controls.TextBlock textBlockCore10 = textBlockCore8;
                // Reads the XamlIlHelpers.ezs() property from the same item DataContext as the
                // label, again through change notification.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(XamlIlHelpers.ezs(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                XamlIlContext.Context<PosView> xamlIlContext5 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                object obj5 = compiledBindingExtension4.ProvideValue(xamlIlContext5);
                xamlIlContext.ProvideTargetProperty = null;
                textBlockCore10.Bind(global::Avalonia.Controls.TextBlock.TextProperty, (global::Avalonia.Data.IBinding)obj5, null);
                ((global::Avalonia.StyledElement)textBlockCore9).Classes.Add("money");
                textBlockCore9.FontWeight = FontWeight.SemiBold;
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlockCore6).EndInit();
                // The three pops below unwind the TextBlock, grid and button pushes in reverse
                // order, each followed by that element's EndInit.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)gridCore).EndInit();
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)buttonCore).EndInit();
                // Returns the same instance that was stored as the context's IntermediateRoot.
                return buttonCore;
            }

            /// <summary>
            /// Produces a full-width, left-aligned button with a bottom gap of 6, whose Content is
            /// bound to the displayed item rather than built as a child tree. It has a single
            /// push/pop pair because it creates no child elements.
            /// </summary>
            public static object Build_12(IServiceProvider a)
            {
                XamlIlContext.Context<PosView> xamlIlContext = CreateContext(a);
                xamlIlContext.IntermediateRoot = new Button();
                global::Avalonia.Controls.Button buttonCore = (global::Avalonia.Controls.Button)xamlIlContext.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)buttonCore).BeginInit();
                global::Avalonia.Controls.Button buttonCore2 = buttonCore;
                xamlIlContext.PushParent(buttonCore2);
                global::Avalonia.Controls.Button obj = buttonCore2;
                obj.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                // Left content alignment keeps the bound content at the start of a button that
                // still spans the full width.
                obj.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                obj.Margin = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 6.0);
                global::Avalonia.Controls.Button buttonCore3 = buttonCore2;
                global::Avalonia.Controls.Button obj2 = buttonCore2;
                // Reads the XamlIlHelpers.faf() property from the button's own DataContext with
                // change notification, which feeds the Content property.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(XamlIlHelpers.faf(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                XamlIlContext.Context<PosView> xamlIlContext2 = xamlIlContext;
                // The target is Content declared on ContentControl, which Button inherits.
                xamlIlContext.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.ContentControl.ContentProperty;
                object obj3 = compiledBindingExtension.ProvideValue(xamlIlContext2);
                xamlIlContext.ProvideTargetProperty = null;
                // The produced value is applied through XamlDynamicSetters.glf with the button,
                // rather than with the Bind call used for Command.
                XamlDynamicSetters.glf(obj2, obj3);
                global::Avalonia.Controls.Button buttonCore4 = buttonCore3;
                global::Avalonia.Controls.Button obj4 = buttonCore3;
                // As in Build_11, the command climbs to the nearest UserControl and casts its
                // DataContext to PosViewModel; here it then reads the XamlIlHelpers.fah()
                // property.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)(object)global::Avalonia.StyledElement.DataContextProperty, (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::Bramemex.Desktop.ViewModels.PosViewModel>()
                    .Property(XamlIlHelpers.fah(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                XamlIlContext.Context<PosView> xamlIlContext3 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                object obj5 = compiledBindingExtension2.ProvideValue(xamlIlContext3);
                xamlIlContext.ProvideTargetProperty = null;
                obj4.Bind(global::Avalonia.Controls.Button.CommandProperty, (global::Avalonia.Data.IBinding)obj5, null);
                global::Avalonia.Controls.Button buttonCore5 = buttonCore4;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                XamlIlContext.Context<PosView> xamlIlContext4 = xamlIlContext;
                xamlIlContext4.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.Button.CommandParameterProperty;
                // The path-less binding again makes the button's own DataContext the command
                // parameter, applied through XamlDynamicSetters.glg like in Build_11.
                object parameter = compiledBindingExtension3.ProvideValue(xamlIlContext4);
                xamlIlContext4.ProvideTargetProperty = null;
                XamlDynamicSetters.glg(buttonCore5, parameter);
                // The only PopParent here matches the single PushParent, and is followed by the
                // button's EndInit.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)buttonCore).EndInit();
                return buttonCore;
            }

            /// <summary>
            /// Produces a full-width, left-aligned "ghost" button holding a vertical StackPanel
            /// with a semi-bold title line above a "caption" line. It sets no margin, unlike the
            /// other two builders.
            /// </summary>
            public static object Build_13(IServiceProvider a)
            {
                XamlIlContext.Context<PosView> xamlIlContext = CreateContext(a);
                xamlIlContext.IntermediateRoot = new Button();
                global::Avalonia.Controls.Button buttonCore = (global::Avalonia.Controls.Button)xamlIlContext.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)buttonCore).BeginInit();
                global::Avalonia.Controls.Button buttonCore2 = buttonCore;
                xamlIlContext.PushParent(buttonCore2);
                global::Avalonia.Controls.Button buttonCore3 = buttonCore2;
                ((global::Avalonia.StyledElement)buttonCore3).Classes.Add("ghost");
                buttonCore3.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                buttonCore3.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                global::Avalonia.Controls.Button buttonCore4 = buttonCore3;
                global::Avalonia.Controls.Button buttonCore5 = buttonCore3;
                // The command comes from the XamlIlHelpers.fbm() property of the PosViewModel
                // found on the nearest UserControl's DataContext.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)(object)global::Avalonia.StyledElement.DataContextProperty, (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::Bramemex.Desktop.ViewModels.PosViewModel>()
                    .Property(XamlIlHelpers.fbm(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                XamlIlContext.Context<PosView> xamlIlContext2 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                object obj = compiledBindingExtension.ProvideValue(xamlIlContext2);
                xamlIlContext.ProvideTargetProperty = null;
                buttonCore5.Bind(global::Avalonia.Controls.Button.CommandProperty, (global::Avalonia.Data.IBinding)obj, null);
                global::Avalonia.Controls.Button buttonCore6 = buttonCore4;
                // As in the other builders, the path-less binding passes the button's own
                // DataContext to the command through XamlDynamicSetters.glg.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                XamlIlContext.Context<PosView> xamlIlContext3 = xamlIlContext;
                xamlIlContext3.ProvideTargetProperty = (global::Avalonia.StyledProperty<object>)global::Avalonia.Controls.Button.CommandParameterProperty;
                object parameter = compiledBindingExtension2.ProvideValue(xamlIlContext3);
                xamlIlContext3.ProvideTargetProperty = null;
                XamlDynamicSetters.glg(buttonCore6, parameter);
                global::Avalonia.Controls.Button buttonCore7 = buttonCore4;
                // A StackPanel, unlike the grid in Build_11, stacks its children vertically, so
                // the two texts become two lines in the order they are added.
                global::Avalonia.Controls.StackPanel stackPanelCore = new global::Avalonia.Controls.StackPanel();
                global::Avalonia.Controls.StackPanel stackPanelCore2 = stackPanelCore;
                ((global::System.ComponentModel.ISupportInitialize)stackPanelCore).BeginInit();
                // The panel is set as Content first; its EndInit waits until both TextBlocks have
                // been added and ended.
                buttonCore7.Content = (object)stackPanelCore;
                global::Avalonia.Controls.StackPanel stackPanelCore3 = stackPanelCore2;
                xamlIlContext.PushParent(stackPanelCore3);
                global::Avalonia.Controls.Controls controls = stackPanelCore3.Children;
                global::Avalonia.Controls.TextBlock textBlockCore = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlockCore2 = textBlockCore;
                ((global::System.ComponentModel.ISupportInitialize)textBlockCore).BeginInit();
                controls.Add(textBlockCore);
                global::Avalonia.Controls.TextBlock textBlockCore3 = textBlockCore2;
                xamlIlContext.PushParent(textBlockCore3);
                global::Avalonia.Controls.TextBlock textBlockCore5 = textBlockCore3;
                // The first line reads the XamlIlHelpers.fbp() property from the item DataContext
                // with change notification.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(XamlIlHelpers.fbp(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                XamlIlContext.Context<PosView> xamlIlContext4 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                object obj3 = compiledBindingExtension3.ProvideValue(xamlIlContext4);
                xamlIlContext.ProvideTargetProperty = null;
                textBlockCore5.Bind(global::Avalonia.Controls.TextBlock.TextProperty, (global::Avalonia.Data.IBinding)obj3, null);
                // A local SemiBold weight sets the title line apart from the caption below it.
                textBlockCore3.FontWeight = FontWeight.SemiBold;
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlockCore2).EndInit();
                global::Avalonia.Controls.Controls controls2 = stackPanelCore3.Children;
                global::Avalonia.Controls.TextBlock textBlockCore6 = new global::Avalonia.Controls.TextBlock();
                global::Avalonia.Controls.TextBlock textBlockCore7 = textBlockCore6;
                ((global::System.ComponentModel.ISupportInitialize)textBlockCore6).BeginInit();
                controls2.Add(textBlockCore6);
                global::Avalonia.Controls.TextBlock textBlockCore8 = textBlockCore7;
                xamlIlContext.PushParent(textBlockCore8);
                global::Avalonia.Controls.TextBlock textBlockCore9 = textBlockCore8;
                global::Avalonia.Controls.TextBlock textBlockCore10 = textBlockCore8;
                // The second line reads the XamlIlHelpers.fbs() property from the same
                // DataContext.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension compiledBindingExtension4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(XamlIlHelpers.fbs(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                XamlIlContext.Context<PosView> xamlIlContext5 = xamlIlContext;
                xamlIlContext.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                object obj4 = compiledBindingExtension4.ProvideValue(xamlIlContext5);
                xamlIlContext.ProvideTargetProperty = null;
                textBlockCore10.Bind(global::Avalonia.Controls.TextBlock.TextProperty, (global::Avalonia.Data.IBinding)obj4, null);
                ((global::Avalonia.StyledElement)textBlockCore9).Classes.Add("caption");
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)textBlockCore6).EndInit();
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)stackPanelCore).EndInit();
                // This last pop closes the button push; the TextBlock and StackPanel pops above
                // must run first to keep the stack in order.
                xamlIlContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)buttonCore).EndInit();
                // Returns the root instance, typed as object.
                return buttonCore;
            }
        }
    }
}
