using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Bramemex.Desktop.Views
{
    public partial class HrView : UserControl
    {
        private static class WidgetTemplates
        {
            /// <summary>
            /// Bindings name no source, so they resolve against the row's DataContext.
            /// </summary>
            public static Control BuildWidgetRow()
            {
                // The Auto column is sized to the subtitle first and the star column takes what is
                // left, so the title and value are the ones that get trimmed.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    Margin = new Thickness(6d, 4d, 6d, 4d)
                };

                // No column is set, so the stack sits in column 0, the star column.
                var stack = new StackPanel { Spacing = 2d };
                grid.Children.Add(stack);

                var title = new TextBlock();
                stack.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.FontWeight = FontWeight.SemiBold;
                title.TextTrimming = TextTrimming.CharacterEllipsis;

                var value = new TextBlock();
                stack.Children.Add(value);
                value.Bind(TextBlock.TextProperty, new Binding("Sub"));
                value.Classes.Add("caption");
                value.TextTrimming = TextTrimming.CharacterEllipsis;

                var subtitle = new TextBlock();
                grid.Children.Add(subtitle);
                Grid.SetColumn(subtitle, 1);
                subtitle.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                subtitle.VerticalAlignment = VerticalAlignment.Center;
                subtitle.Classes.Add("caption");
                // Each class follows its own flag: brand while waiting, danger once rejected.
                subtitle.BindClass("brand", new Binding("Pending"), null);
                subtitle.BindClass("danger", new Binding("Rejected"), null);

                return grid;
            }

            public static Control BuildTitleItem()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Title"));
                return text;
            }

            public static Control BuildSelectedTitleItem()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Title"));
                return text;
            }
        }
    }
}
