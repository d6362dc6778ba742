/*
 * Tests three service agents: the event store, the cancellation agent and the array pool agent.
 * Each test drives one agent through sends, asks or its own methods and checks what it hands back,
 * reading errors and log lines from Sink agents.
 */
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;

namespace AgentModel.Tests;

public class ServiceTests
{
    [Fact]
    public async Task Event_store_keeps_the_latest_snapshots_of_each_stream()
    {
        var errors = new Sink<Exception>();
        var store = Agents.StartEventStore(errors.Agent, new Sink<LogMessage>().Agent, snapshotCapacity: 2);
        await store.Send(new CreateEventStream("a"));
        await store.Send(new CreateEventStream("b"));
        // With snapshotCapacity 2, stream a keeps only 2 and 3 after three appends, and 1 is
        // dropped.
        foreach (var snapshot in new[] { 1, 2, 3 }) await store.Send(new AppendSnapshotToStream("a", snapshot));
        await store.Send(new AppendSnapshotToStream("b", 10));

        Assert.Equal(3, await store.Ask<object>(new GetLatestSnapshot("a")));
        // GetAllSnapshots covers every stream: a's 2 and 3, then b's 10.
        Assert.Equal(new object[] { 2, 3, 10 }, await store.Ask<IEnumerable<object>>(new GetAllSnapshots()));

        await store.Send(new RemoveEventStream("a"));
        Assert.Null(await store.Ask<object>(new GetLatestSnapshot("a")));
        await store.Send(new AppendSnapshotToStream("a", 4));
        // Appending to a removed stream fails with an EventStreamNotCreatedException, which goes
        // to the error agent.
        Assert.IsType<EventStreamNotCreatedException>(await errors.Next());
        Assert.Equal(new object[] { 10 }, await store.Ask<IEnumerable<object>>(new GetAllSnapshots()));
        await store.Stop().CompletionTask.Within();
    }

    [Fact]
    public async Task Cancellation_agent_cancels_live_sources_and_while_watching_new_ones()
    {
        var agent = new CancellationAgent(new Sink<Exception>().Agent);
        var live = await agent.CreateCancellationSource();
        // Cancel reaches only the sources created before it; sources created later start
        // uncancelled.
        await agent.Cancel();
        var later = await agent.CreateCancellationSource();
        Assert.True(live.Token.IsCancellationRequested);
        Assert.False(later.Token.IsCancellationRequested);

        // While watching, Cancel also makes every source created afterwards come back already
        // cancelled, until StopWatching.
        await agent.StartWatching();
        await agent.Cancel();
        Assert.True((await agent.CreateCancellationSource()).Token.IsCancellationRequested);
        Assert.True(later.Token.IsCancellationRequested);

        await agent.StopWatching();
        Assert.False((await agent.CreateCancellationSource()).Token.IsCancellationRequested);
    }

    [Fact]
    public async Task Array_pool_rents_by_size_class_reuses_returned_arrays_and_logs_oversized_ones()
    {
        var log = new Sink<LogMessage>();
        var pool = new ArrayPoolAgent<int>(maxArrayLength: 3000, maxQueueCapacity: 2, initialBufferLength: 1000, logAgent: log.Agent);
        var rented = await pool.Rent(1500);
        // A rent of 1500 is served from a 2000-long buffer, and Count keeps the size that was
        // asked for.
        Assert.Equal((1500, 2000), (rented.Count, rented.Buffer.Length));
        rented.Buffer[0] = 7;
        rented.Dispose();

        // The returned array is reused for a rent in the same size class. The 7 is still there, so
        // the clear flag does not clear on rent; the next rent sees 0 after this one is given
        // back.
        var again = await pool.Rent(1999, isClearBeforeReturn: true);
        Assert.Same(rented.Buffer, again.Buffer);
        Assert.Equal(7, again.Buffer[0]);
        again.Dispose();
        Assert.Equal(0, (await pool.Rent(2000)).Buffer[0]);
        var empty = await pool.Rent(0);
        // A zero-length rent still gets the smallest buffer, 1000 long.
        Assert.Equal((0, 1000), (empty.Count, empty.Buffer.Length));

        // Above maxArrayLength, the pool gives an array of the exact size asked for and logs that
        // size.
        var oversized = await pool.Rent(3001);
        Assert.Equal(3001, oversized.Buffer.Length);
        Assert.Contains("3001", (await log.Next()).Text);
        await pool.Stop().CompletionTask.Within();
    }
}
