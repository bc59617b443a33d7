using Avalonia.Controls;
using Avalonia.Media;

namespace Bramemex.Desktop.ViewModels;

/// One entry in the sidebar. The icon is a geometry resource looked up by its key — a nav item
/// never parses its own icon.
public sealed class NavItem
{
    public NavItem(string key, string label, string iconKey)
    {
        Key = key;
        Label = label;
        // Looked up once when the item is built, so a resource added or changed later does not
        // reach this item.
        Icon = Avalonia.Application.Current?.FindResource(iconKey) as Geometry;
    }

    public string Key { get; }

    public string Label { get; }

    /// Null when there is no application or no resource with that key.
    public Geometry? Icon { get; }
}
