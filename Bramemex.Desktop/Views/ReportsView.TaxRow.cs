/*
 * Supplies ReportsView's row template for VAT report lines. Each time a row is realized, the
 * factory builds fresh controls. Their text comes from bindings on the inherited data context, so
 * the item and scope arguments are never read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views
{
    public partial class ReportsView : UserControl
    {
        /// <summary>
        /// Builds each report line in code: a bottom rule over a four-column grid whose bindings
        /// resolve against the VAT row's Name, Rate, Taxable and Tax.
        /// </summary>
        private static IDataTemplate CreateTaxRowTemplate()
        {
            // The object type argument lets this template accept any item type; if the item lacks
            // one of the bound properties, that cell's binding simply stays empty.
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var border = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 7, 0, 7)
                };
                // A dynamic resource lookup keeps the rule colour tied to the Line brush, so it
                // follows resource changes.
                border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Line"));

                // The star column takes whatever width the three fixed columns leave; in a
                // 500-pixel row that is 500 - 80 - 140 - 120 = 160 for the name.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,80,140,120")
                };

                var name = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // With no column set, the name stays in column 0, and the ellipsis trims it when
                // that star column is narrow.
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                grid.Children.Add(name);

                var rate = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(rate, 1);
                rate.Bind(TextBlock.TextProperty, new Binding("Rate"));
                // The money class marks all three numeric columns; muted is applied to the rate
                // alone.
                rate.Classes.Add("money");
                rate.Classes.Add("muted");
                grid.Children.Add(rate);

                var taxable = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(taxable, 2);
                taxable.Bind(TextBlock.TextProperty, new Binding("Taxable"));
                taxable.Classes.Add("money");
                grid.Children.Add(taxable);

                var tax = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Grid.SetColumn(tax, 3);
                tax.Bind(TextBlock.TextProperty, new Binding("Tax"));
                tax.Classes.Add("money");
                grid.Children.Add(tax);

                // The border is the template's root, so the rule spans the whole row.
                border.Child = grid;
                return border;
            });
        }
    }
}
