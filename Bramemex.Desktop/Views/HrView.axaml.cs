using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Bramemex.Desktop.ViewModels;

namespace Bramemex.Desktop.Views;

public partial class HrView : UserControl
{
    public HrView()
    {
        // Builds the controls from HrView.plain.axaml, whose compiled bindings expect an HrViewModel.
        InitializeComponent();
        // The lists are drawn by the row and header builders of the other pieces.
        PeopleList.ItemTemplate = new FuncDataTemplate<EmployeeRow>((_, _) => (Control)XamlClosure_8.Build_2(null!));
        DayHeader.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlClosure_8.Build_1(null!));
        DayHeader.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)XamlClosure_8.Build_4(null!));
        LeaveList.ItemTemplate = new FuncDataTemplate<LeaveLine>((_, _) => WidgetTemplates.BuildWidgetRow());
    }

    /// <summary>Lays a sheet line's day cells side by side, under the day header.</summary>
    public static FuncTemplate<Panel?> DaysPanel { get; } = new(() => (Panel)XamlClosure_8.Build_3(null!));
}
