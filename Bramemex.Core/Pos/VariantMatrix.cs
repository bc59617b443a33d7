namespace Bramemex.Core.Pos;

using Bramemex.Core.Api;

/// <summary>
/// One product's variants, arranged for the picker grid. Each variant carries its
/// Attributes; when every variant has the same two or more attribute names, the
/// attribute with the fewest distinct values goes across and the others form the
/// rows. Anything else becomes a single-column list.
/// </summary>
public sealed class VariantMatrix
{
    private readonly Dictionary<(string row, string column), PosItem> _cells;

    private VariantMatrix(List<string> rows, List<string> columns,
        Dictionary<(string, string), PosItem> cells)
    {
        Rows = rows;
        Columns = columns;
        _cells = cells;
    }

    /// <summary>Row and column headers, top to bottom, left to right, in variant order.</summary>
    public IReadOnlyList<string> Rows { get; }

    public IReadOnlyList<string> Columns { get; }

    /// <summary>No grouping attribute — the cells list in one column with an empty header.</summary>
    public bool IsList => Columns.Count == 1 && Columns[0].Length == 0;

    /// <summary>The variant at a cell, or null where the grid is ragged.</summary>
    public PosItem? At(string row, string column) =>
        _cells.TryGetValue((row, column), out var v) ? v : null;

    public static VariantMatrix Of(IEnumerable<PosItem> unsorted)
    {
        // Variants are sorted by VariantOrder first, so row order, column order and list order all
        // follow it rather than input order.
        var variants = unsorted.OrderBy(v => v.VariantOrder).ToList();
        // Attribute names are sorted ordinally so that when several names tie for fewest values,
        // the first in ordinal order goes across.
        var keys = variants.SelectMany(v => Attrs(v).Keys).Distinct()
            .OrderBy(k => k, StringComparer.Ordinal).ToList();

        var cells = new Dictionary<(string, string), PosItem>();

        // Fewer than two attribute names, or a variant missing one ⇒ a single-column list,
        // each row named by its one attribute value or else by the variant's name.
        if (keys.Count < 2 || !variants.All(v => keys.All(Attrs(v).ContainsKey)))
        {
            var names = new List<string>();
            foreach (var v in variants)
            {
                var name = keys.Count == 1 && Attrs(v).TryGetValue(keys[0], out var value)
                    ? value : v.VariantName ?? v.Name;
                names.Add(name);
                // Two variants with the same name share one cell, and the later one wins, but the
                // name still appears twice in the rows.
                cells[(name, "")] = v;
            }
            return new VariantMatrix(names, new List<string> { "" }, cells);
        }

        var across = keys[0];
        foreach (var k in keys)
            if (ValuesOf(k).Count < ValuesOf(across).Count) across = k;

        var others = keys.Where(k => k != across).ToList();
        var rows = new List<string>();
        foreach (var v in variants)
        {
            // Row labels join the remaining attribute values in key order with " / ", e.g. "Red /
            // Cotton".
            var row = string.Join(" / ", others.Select(k => Attrs(v)[k]));
            if (!rows.Contains(row)) rows.Add(row);
            // A variant that repeats another's row and column overwrites that cell; a combination
            // that no variant has stays empty, so At returns null there.
            cells[(row, Attrs(v)[across])] = v;
        }

        return new VariantMatrix(rows, ValuesOf(across), cells);

        List<string> ValuesOf(string k) =>
            variants.Select(v => Attrs(v)[k]).Distinct().ToList();
    }

    /// <summary>
    /// A null Attributes reads as empty, so such a variant forces the list layout whenever there
    /// are two or more keys.
    /// </summary>
    internal static Dictionary<string, string> Attrs(PosItem v) =>
        v.Attributes ?? new Dictionary<string, string>();
}
