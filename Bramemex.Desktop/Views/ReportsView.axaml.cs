using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Bramemex.Core.Api;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views
{
    public partial class ReportsView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML layout; controls exist only after it. The lists
        /// below are drawn by row templates built in code.
        /// </summary>
        public ReportsView()
        {
            InitializeComponent();
            var summary = new FuncDataTemplate<NamedAmount>((_, _) => BuildSummaryRow());
            MethodsList.ItemTemplate = summary;
            TopProductsList.ItemTemplate = summary;
            RegisterDetailList.ItemTemplate = summary;
            BreakdownList.ItemTemplate = new FuncDataTemplate<BreakdownRow>((_, _) => BuildBreakdownRow());
            TaxList.ItemTemplate = CreateTaxRowTemplate();
        }
    }
}
