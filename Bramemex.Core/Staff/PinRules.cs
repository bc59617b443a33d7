namespace Bramemex.Core.Staff;

public static class PinRules
{
    /// <summary>
    /// Refuses PINs any one person can guess from nothing: a single digit, a run up or
    /// down, or a pair repeated — `1111`, `1234`, `0123456`, `123123`.
    /// </summary>
    public static bool IsWeak(string pin)
    {
        // Too short to judge; length rules are left to Problem.
        if (pin.Length < 2)
        {
            return false;
        }

        if (pin.All(c => c == pin[0]))
        {
            return true;                            // every digit the same
        }

        // Subtracting chars gives the digit difference, e.g. '3' - '2' = 1.
        var step = pin[1] - pin[0];
        // The first step must be exactly ±1 and every later step must match it, so "1234" and
        // "4321" are weak but "1357" is not.
        if (step is 1 or -1 && Enumerable.Range(1, pin.Length - 1).All(i => pin[i] - pin[i - 1] == step))
        {
            return true;                            // a straight run, up or down
        }

        // Only even lengths can be a repeated pair; "121" is allowed while "1212" is not.
        if (pin.Length % 2 == 0 && Enumerable.Range(0, pin.Length / 2).All(i => pin[2 * i] == pin[0] && pin[2 * i + 1] == pin[1]))
        {
            return true;                            // a pair repeated — 121212
        }

        return false;
    }

    public static string? Problem(string pin)
    {
        // Null is treated as empty and surrounding spaces are ignored, so " 1234 " is checked as
        // "1234".
        var p = (pin ?? "").Trim();
        // Only ASCII digits pass; other Unicode digits count as bad characters.
        if (p.Length is < 4 or > 6 || !p.All(c => c is >= '0' and <= '9'))
        {
            return "Use 4–6 digits for the PIN.";
        }

        return IsWeak(p) ? "That PIN is too easy to guess. Avoid repeated or sequential digits like 1111 or 1234." : null;
    }
}
