/*
 * Takes a one-time snapshot of mains and battery state and estimates when the machine started. It
 * reads the Windows API on Windows and Linux-style files elsewhere. Read turns file I/O and
 * permission errors into an empty PowerState, and BootTime turns them into null, so callers get
 * unknowns instead of those exceptions. Nothing is cached between calls.
 */
using System.Runtime.InteropServices;

namespace Bramemex.Core.Offline;

/// <summary>
/// Reads this machine's power for <see cref="PowerWatch"/>: GetSystemPowerStatus and the tick
/// count on Windows, /sys/class/power_supply and /proc/uptime elsewhere. Anything it can't tell
/// is left null.
/// </summary>
public static class PowerInfo
{
    public static PowerState Read()
    {
        // Only I/O and access errors are caught; any other exception still reaches the caller.
        try
        {
            return OperatingSystem.IsWindows() ? ReadWindows() : ReadSysfs("/sys/class/power_supply");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new PowerState();
        }
    }

    public static DateTimeOffset? BootTime()
    {
        // The tick count is milliseconds since the system started, so the boot time is the current
        // time minus that span.
        if (OperatingSystem.IsWindows())
            return DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        try
        {
            // /proc/uptime begins with seconds since boot, then idle seconds; for "3600.50
            // 7000.12" the boot time is 3600.5 seconds ago. The invariant culture keeps the dot as
            // the decimal point, and a first field that does not parse gives null.
            var first = File.ReadAllText("/proc/uptime").Split(' ')[0];
            return double.TryParse(first, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s)
                ? DateTimeOffset.UtcNow - TimeSpan.FromSeconds(s) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static PowerState ReadSysfs(string root)
    {
        var state = new PowerState();
        // Without the folder, every field keeps the PowerState default.
        if (!Directory.Exists(root)) return state;
        foreach (var dir in Directory.GetDirectories(root))
        {
            // Each sysfs file holds one value followed by a newline, so Trim is needed for "1\n"
            // to equal "1". A missing file gives null.
            string? Field(string name) => File.Exists(Path.Combine(dir, name)) ? File.ReadAllText(Path.Combine(dir, name)).Trim() : null;
            var type = Field("type");
            // Supplies are read in turn, so with several Mains or Battery entries the last one
            // read sets OnMains and Battery, while HasBattery becomes true if any battery is
            // found.
            if (type == "Mains") state.OnMains = Field("online") == "1";
            else if (type == "Battery")
            {
                state.HasBattery = true;
                // A capacity that does not parse leaves Battery as it was.
                if (int.TryParse(Field("capacity"), out var c)) state.Battery = c;
            }
        }
        return state;
    }

    /// <summary>
    /// Sequential layout keeps the fields in the order of the native SYSTEM_POWER_STATUS, four
    /// bytes followed by two ints, so marshalling fills them correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    private static PowerState ReadWindows()
    {
        // A failed call gives an all-unknown state rather than an error.
        if (!GetSystemPowerStatus(out var s)) return new PowerState();
        // 128 = no battery, 255 = unknown; 255 in ACLineStatus or the percent = unknown.
        return new PowerState
        {
            OnMains = s.ACLineStatus == 255 ? null : s.ACLineStatus == 1,
            HasBattery = s.BatteryFlag != 128 && s.BatteryFlag != 255,
            Battery = s.BatteryLifePercent == 255 ? null : s.BatteryLifePercent,
        };
    }
}
