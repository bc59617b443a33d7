/*
 * Builds list item controls in code: a two-column row with a title, a detail line and a status,
 * plus plain title text blocks. Every value comes from a binding by property name with no explicit
 * source, so it resolves against the data context each control inherits, which must expose Title,
 * Sub, StatusText, Pending and Rejected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Bramemex.Desktop.Views
{
    public partial class HrView : UserControl
    {
        /// <summary>
        /// Holds no state, so each call returns a new control tree that can be used for its own
        /// item.
        /// </summary>
        private static class LeaveTemplates
        {
            public static Control BuildLeaveRow()
            {
                // The Auto column is sized to the status first and the star column takes what is
                // left, so the title and detail are the ones that get trimmed.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    Margin = new Thickness(6d, 4d, 6d, 4d)
                };

                // With no column set, the stack sits in column 0, the star column.
                var stack = new StackPanel { Spacing = 2d };
                grid.Children.Add(stack);

                var title = new TextBlock();
                stack.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.FontWeight = FontWeight.SemiBold;
                // Ellipsis only appears because the star column limits the width this block can
                // take.
                title.TextTrimming = TextTrimming.CharacterEllipsis;

                var detail = new TextBlock();
                stack.Children.Add(detail);
                detail.Bind(TextBlock.TextProperty, new Binding("Sub"));
                detail.Classes.Add("caption");
                detail.TextTrimming = TextTrimming.CharacterEllipsis;

                var status = new TextBlock();
                grid.Children.Add(status);
                Grid.SetColumn(status, 1);
                status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                status.VerticalAlignment = VerticalAlignment.Center;
                status.Classes.Add("caption");
                // Each class follows its own flag: brand while waiting, danger once rejected.
                status.BindClass("brand", new Binding("Pending"), null);
                // If both flags are true, both classes are set at once.
                status.BindClass("danger", new Binding("Rejected"), null);

                return grid;
            }

            /// <summary>
            /// Unlike the row's title, this block has no trimming, so long titles are not cut.
            /// </summary>
            public static Control BuildTitleItem()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Title"));
                return text;
            }

            /// <summary>
            /// Produces the same Title-bound block as the method above.
            /// </summary>
            public static Control BuildSelectedTitleItem()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Title"));
                return text;
            }
        }
    }
}
