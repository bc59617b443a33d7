namespace Bramemex.Desktop.ViewModels;

/// <summary>An option with a key and a display label.</summary>
public sealed class DeviceChoice
{
    public DeviceChoice(string key, string label)
    {
        Key = key;
        Label = label;
    }

    public string Key { get; }

    public string Label { get; }

    /// <summary>
    /// List controls display the label.
    /// </summary>
    public override string ToString() => Label;
}
