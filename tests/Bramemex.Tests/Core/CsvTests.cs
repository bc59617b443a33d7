/*
 * Pins the exact text Csv.Build returns: a byte-order mark, CRLF row ends, quoting only where
 * needed, and an apostrophe before cells that could run as formulas.
 */
using Bramemex.Core.Reports;
using Xunit;

namespace Bramemex.Tests.Core;

public class CsvTests
{
    [Fact]
    public void Build_writes_bom_crlf_quotes_when_needed_and_defuses_formulas_but_not_numbers()
    {
        var csv = Csv.Build(["Item", "Amount"],
        [
            ["Tea, hot", "-5"],
            ["=SUM(A1)", "a\"b"],
            [null!, "-1,000.50"],
            ["+1-555", "@x"],
            ["line\nbreak", "-x"],
        ]);

        Assert.Equal(
            "\uFEFFItem,Amount\r\n" +
            "\"Tea, hot\",-5\r\n" +
            "'=SUM(A1),\"a\"\"b\"\r\n" +
            ",\"-1,000.50\"\r\n" +
            "'+1-555,'@x\r\n" +
            "\"line\nbreak\",'-x\r\n",
            csv);
    }
}
