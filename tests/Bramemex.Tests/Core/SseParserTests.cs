/*
 * Exercises SseParser on server-sent event text in two ways: all at once through ParseAll, and
 * line by line through Feed. Feed returns an event only on the blank line that ends a block
 * holding data. LastEventId and RetryMs persist across blocks, so a later event without an id
 * inherits the earlier one.
 */
using Bramemex.Core.Live;
using Xunit;

namespace Bramemex.Tests.Core;

public class SseParserTests
{
    [Fact]
    public void Event_block_joins_data_lines_and_skips_comments()
    {
        var e = Assert.Single(SseParser.ParseAll("event: stock\nid: 7\n: ping\ndata: a\ndata:  b\n\n"));

        // Two data lines are joined with a newline, and only one space after the colon is dropped,
        // so "data:  b" keeps a leading space.
        Assert.Equal(("7", "stock", "a\n b"), (e.Id, e.Topic, e.Data));
    }

    [Fact]
    public void Topic_defaults_to_message_and_the_last_id_carries_over()
    {
        var events = SseParser.ParseAll("id: 5\r\ndata: x\r\n\r\ndata: y\r\n\r\n");

        Assert.Equal([("5", "message", "x"), ("5", "message", "y")], events.Select(e => (e.Id, e.Topic, e.Data)));
    }

    [Fact]
    public void A_block_without_data_dispatches_nothing_but_keeps_its_id()
    {
        var p = new SseParser();

        Assert.Null(p.Feed("id: 9"));
        Assert.Null(p.Feed("event: stock"));
        Assert.Null(p.Feed(""));
        Assert.Equal("9", p.LastEventId);

        // An id with a NUL is ignored; a bare "data" line is an empty payload that still dispatches.
        p.Feed("id: 1\0");
        p.Feed("data");
        var e = p.Feed("");
        Assert.Equal(("9", "message", ""), (e!.Id, e.Topic, e.Data));
    }

    [Theory]
    [InlineData("retry: 3000", 3000)]
    [InlineData("retry: -1", 1500)]
    [InlineData("retry: soon", 1500)]
    public void Retry_takes_only_a_non_negative_number(string line, int expected)
    {
        var p = new SseParser();
        p.Feed("retry: 1500");
        p.Feed(line);

        // A negative or non-numeric retry value is ignored, so the earlier 1500 stays in place.
        Assert.Equal(expected, p.RetryMs);
    }
}
