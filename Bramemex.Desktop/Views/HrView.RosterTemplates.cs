/*
 * Builds the roster's Avalonia controls in code rather than XAML. The day header and day list get
 * horizontal stack panels, and each day heading is a fixed-width centered label. Each employee row
 * is a two-column grid with name and subtitle text on the left and an optional status pill on the
 * right. Every factory returns a fresh control tree per call and shares no state.
 */
namespace Bramemex.Desktop.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class HrView : UserControl
    {
        private static class RosterTemplates
        {
            public static Panel BuildDayHeaderPanel()
            {
                var panel = new StackPanel();
                // Template priority lets a local value set later on the panel override this
                // orientation.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static Control BuildEmployeeRow()
            {
                var grid = new Grid();
                // The Star column takes whatever width is left after the Auto column has sized
                // itself to the pill.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                };
                grid.Margin = new Thickness(6, 4, 6, 4);

                var textPanel = new StackPanel();
                grid.Children.Add(textPanel);
                textPanel.Spacing = 2;

                var title = new TextBlock();
                textPanel.Children.Add(title);
                // Bindings resolve against the row's DataContext, so each item must expose Name,
                // Sub, HasStatus and Status.
                title.Bind(TextBlock.TextProperty, new Binding("Name"));
                title.FontWeight = FontWeight.SemiBold;
                // Trimming cuts long names with an ellipsis instead of overlapping the pill
                // column.
                title.TextTrimming = TextTrimming.CharacterEllipsis;

                var subtitle = new TextBlock();
                textPanel.Children.Add(subtitle);
                subtitle.Bind(TextBlock.TextProperty, new Binding("Sub"));
                subtitle.Classes.Add("caption");
                subtitle.TextTrimming = TextTrimming.CharacterEllipsis;

                var pill = new Border();
                grid.Children.Add(pill);
                // The text panel stays in column 0 by default, so only the pill is moved here.
                Grid.SetColumn(pill, 1);
                pill.Classes.Add("pill");
                pill.VerticalAlignment = VerticalAlignment.Center;
                // When HasStatus is false the pill is hidden, the Auto column measures
                // to zero width and the text gets the whole row.
                pill.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));

                var stateLabel = new TextBlock();
                pill.Child = stateLabel;
                stateLabel.Bind(TextBlock.TextProperty, new Binding("Status"));
                stateLabel.FontSize = 11;
                stateLabel.Classes.Add("muted");

                return grid;
            }

            public static Panel BuildDaysPanel()
            {
                var panel = new StackPanel();
                // Same horizontal panel as BuildDayHeaderPanel.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static Control BuildDayHeading()
            {
                var label = new TextBlock();
                // Each day label has a fixed width of 24, so day columns line up across rows.
                label.Width = 24;
                // A Binding with no path binds to the DataContext itself, so each day item is
                // shown directly as its text.
                label.Bind(TextBlock.TextProperty, new Binding());
                label.Classes.Add("overline");
                label.TextAlignment = TextAlignment.Center;
                return label;
            }
        }
    }
}
