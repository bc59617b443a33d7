/*
 * Tests the SQLite-backed OfflineStore, each test in its own temporary directory, covering the
 * outbox of sync commands and the pool of pre-assigned document numbers. Reopening a store on the
 * same directory shows the state is kept on disk, and a second tenant shows stores keep their
 * state apart.
 */
using Bramemex.Core.Api;
using Bramemex.Core.Offline;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Bramemex.Tests.Core;

public sealed class OfflineStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bramemex-store-" + Guid.NewGuid().ToString("N"));

    private OfflineStore Open(string tenant = "t1") => new(_dir, tenant);

    public void Dispose()
    {
        // Pooled connections keep the database files open, which would block the recursive delete
        // that follows.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Outbox_keeps_the_first_of_an_id_in_time_order_and_tracks_results()
    {
        using var store = Open();
        store.Enqueue(new SyncCommand { Id = "b", CreatedAt = "2026-05-24T10:00:01.000Z", Payload = new { n = 1 } });
        store.Enqueue(new SyncCommand { Id = "a", CreatedAt = "2026-05-24T10:00:02.000Z" });
        // A repeated id is ignored even with an earlier time, which is why the first row still has
        // the default sale.create type.
        store.Enqueue(new SyncCommand { Id = "b", Type = "other", CreatedAt = "2026-05-24T09:00:00.000Z" });

        var rows = store.Outbox();
        Assert.Equal(["b", "a"], rows.Select(r => r.Id));
        Assert.Equal("sale.create", rows[0].Type);
        Assert.Contains("\"payload\":{\"n\":1}", rows[0].Json);
        Assert.Equal(["b"], store.Outbox(limit: 1).Select(r => r.Id));
        Assert.Equal(2, store.PendingCount());

        store.MarkAttempt("b");
        store.MarkAttempt("b");
        store.MarkResult(new SyncCommandResult { Id = "b", Status = "applied", Number = "INV-9" });
        Assert.Equal(1, store.PendingCount());
        var applied = Assert.Single(store.Outbox("applied"));
        // Both attempts are counted, and the applied result takes b out of the pending count.
        Assert.Equal(("b", 2, "INV-9"), (applied.Id, applied.Attempts, applied.Number));

        // A later result without a number keeps the one already given.
        store.MarkResult(new SyncCommandResult { Id = "b", Status = "rejected", Message = "duplicate" });
        var rejected = Assert.Single(store.Outbox("rejected"));
        Assert.Equal(("INV-9", "duplicate"), (rejected.Number, rejected.Message));
        Assert.Equal(["a"], store.Outbox("pending").Select(r => r.Id));
    }

    [Fact]
    public void Numbers_come_from_the_oldest_block_padded_and_survive_a_restart()
    {
        using (var store = Open())
        {
            store.AddBlock(new NumberBlock { Id = "k1", Prefix = "A-", From = 41, To = 42, Digits = 5 });
            store.AddBlock(new NumberBlock { Id = "k2", Prefix = "B", From = 123, To = 123, Digits = 2 });
            // Three numbers in all: 41 and 42 from k1 and 123 from k2; re-adding k1 would have
            // added 100 more.
            store.AddBlock(new NumberBlock { Id = "k1", Prefix = "A-", From = 1, To = 100, Digits = 5 });   // same block again: ignored
            Assert.Equal(3, store.NumbersLeft());
            // The prefix is followed by the value zero-padded to Digits, so 41 with 5 digits gives
            // A-00041.
            Assert.Equal("A-00041", store.TakeNumber());
        }

        using (var store = Open())
        {
            Assert.Equal(2, store.NumbersLeft());
            Assert.Equal("A-00042", store.TakeNumber());
            Assert.Equal("B123", store.TakeNumber());   // padded, never cut
            Assert.Null(store.TakeNumber());
            Assert.Equal(0, store.NumbersLeft());
        }

        using var other = Open("t2");
        Assert.Null(other.TakeNumber());
    }
}
