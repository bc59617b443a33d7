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
        // The lists are drawn by the row and header builders of RosterTemplates and LeaveTemplates.
        PeopleList.ItemTemplate = new FuncDataTemplate<EmployeeRow>((_, _) => RosterTemplates.BuildEmployeeRow());
        DayHeader.ItemsPanel = new FuncTemplate<Panel?>(() => RosterTemplates.BuildDayHeaderPanel());
        DayHeader.ItemTemplate = new FuncDataTemplate<string>((_, _) => RosterTemplates.BuildDayHeading());
        LeaveList.ItemTemplate = new FuncDataTemplate<LeaveLine>((_, _) => LeaveTemplates.BuildLeaveRow());
    }

    /// <summary>Lays a sheet line's day cells side by side, under the day header.</summary>
    public static FuncTemplate<Panel?> DaysPanel { get; } = new(() => RosterTemplates.BuildDaysPanel());
}
