using System.Collections.Generic;
using System.Linq;
using Bramemex.Core;
using Bramemex.Core.Api;
using Bramemex.Core.Staff;
using Bramemex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bramemex.Desktop.ViewModels;

/// <summary>One person in the list.</summary>
public sealed class StaffRow
{
    public StaffRow(StaffUser u) { User = u; }

    public StaffUser User { get; }
    public string Name => User.FullName;
    /// <summary>
    /// Empty parts are dropped so a missing username or a user without roles leaves no stray
    /// separator.
    /// </summary>
    public string Sub => string.Join(" · ", new[]
    {
        User.Username,
        User.IsOwner ? "Owner" : string.Join(", ", User.Roles.Select(r => r.Name)),
    }.Where(s => !string.IsNullOrEmpty(s)));

    public string Status => User.Status switch
    {
        "disabled" => "Disabled",
        "invited" => "Invited",
        _ => User.AllowLogin ? "" : "No login",
    };
    public bool HasStatus => Status.Length > 0;
    public bool HasPin => User.HasPin;
}

/// <summary>One role in the list.</summary>
public sealed class RoleRow
{
    public RoleRow(RoleItem r) { Role = r; }

    public RoleItem Role { get; }
    public string Name => Role.Name;
    /// <summary>
    /// Singular only for exactly one; zero reads "0 people".
    /// </summary>
    public string Sub => (Role.UserCount == 1 ? "1 person" : Role.UserCount + " people")
        + " · " + Role.Permissions.Count + " permissions" + (Role.IsSystem ? " · built in" : "");
}

/// <summary>One checkbox in the person editor: a role or a branch, with a hint when it
/// cannot be given.</summary>
public sealed partial class Choice : ObservableObject
{
    public Choice(string id, string name, bool enabled, string? hint = null)
    {
        Id = id;
        Name = name;
        Enabled = enabled;
        Hint = hint;
    }

    public string Id { get; }
    public string Name { get; }
    public bool Enabled { get; }
    public string? Hint { get; }

    [ObservableProperty] private bool _isChecked;
}

/// <summary>One permission inside a group, with its value when it has one.</summary>
public sealed partial class PermissionChoice : ObservableObject
{
    public PermissionChoice(string key, bool enabled)
    {
        Key = key;
        Label = PermissionCatalog.Label(key);
        Enabled = enabled;
        // A missing key leaves hint null, so HasValue is false and no value box shows.
        PermissionCatalog.Qualifiers.TryGetValue(key, out var hint);
        ValueCaption = hint;
    }

    public string Key { get; }
    public string Label { get; }
    public bool Enabled { get; }

    /// <summary>What the value box is for, for example "20 percent". Null when the
    /// ability needs no value.</summary>
    public string? ValueCaption { get; }
    public bool HasValue => ValueCaption is not null;

    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private string? _value;
}

/// <summary>Permissions grouped the way the editor shows them. Groups, not role
/// names: the names are whatever a shop called their staff.</summary>
public sealed partial class PermissionGroupVm : ObservableObject
{
    public PermissionGroupVm(PermissionGroup g, IEnumerable<PermissionChoice> items)
    {
        Name = g.Name;
        Items = items.ToList();
    }

    public string Name { get; }
    public IReadOnlyList<PermissionChoice> Items { get; }

    /// <summary>Ticks the group, or clears it when it is all ticked already.</summary>
    [RelayCommand]
    public void Toggle()
    {
        // Disabled items are never changed and do not count towards "all ticked".
        var live = Items.Where(i => i.Enabled).ToList();
        // With no enabled items All is true, so the loop has nothing to change.
        var all = live.All(i => i.IsChecked);
        // Any unticked enabled item makes the whole group ticked; only a fully ticked group is
        // cleared.
        foreach (var i in live) i.IsChecked = !all;
    }
}
