/*
 * Tests the message dispatchers started through Agents and the sequence aggregators. Handlers are
 * registered by message type after the dispatcher has started; messages are then sent and the test
 * checks order, overlap and errors. Wait sources and a gate hold handlers in place so the order
 * between groups can be seen. The confirming dispatcher is driven by the CompletionHeader on each
 * message, the aggregators by the numbering in HeaderWithEndIndicator and
 * HeaderWithLengthIndicator.
 */
using System.Collections.Concurrent;
using AgentModel.Implementations;
using AgentModel.Messages;

namespace AgentModel.Tests;

public class DispatcherTests
{
    [Fact]
    public async Task Sequential_dispatcher_handles_by_type_one_at_a_time()
    {
        var errors = new Sink<Exception>();
        var dispatcher = Agents.StartSequentiallyMessageDispatcher(errors.Agent, new Sink<LogMessage>().Agent);
        var handled = new List<object>();
        var probe = new OverlapProbe();
        // Only the int runs go through the probe, which checks that no two of them overlap.
        dispatcher.RegisterHandler<int>(number => probe.Run(() => handled.Add(number)));
        dispatcher.RegisterHandler<string>(handled.Add);

        foreach (var message in new object[] { 1, "a", 2, 3 }) await dispatcher.Send(message);
        // A double has no handler; the dispatcher reports it to the error agent and keeps running.
        await dispatcher.Send(1.5);
        Assert.IsType<UnhandledCommandException>(await errors.Next());
        await dispatcher.Stop().CompletionTask.Within();
        // Messages are handled in send order, and the unhandled 1.5 is absent.
        Assert.Equal(new object[] { 1, "a", 2, 3 }, handled);
        Assert.False(probe.Overlapped);
    }

    [Fact]
    public async Task Parallel_dispatcher_runs_a_type_together_and_holds_the_next_type_back()
    {
        var errors = new Sink<Exception>();
        var dispatcher = Agents.StartParallelMessageDispatcherByType(errors.Agent, new Sink<LogMessage>().Agent);
        var first = Wait.Source();
        var second = Wait.Source();
        var gate = Wait.Source();
        var events = new ConcurrentQueue<string>();
        dispatcher.RegisterHandler<int>(async number =>
        {
            // Ints 1 and 2 meet each other, so both int handlers must run at once; then both wait
            // on gate.
            await (number == 1 ? Wait.Meet(first, second) : Wait.Meet(second, first));
            await gate.Task;
            events.Enqueue("int");
        });
        dispatcher.RegisterHandler<string>(text => events.Enqueue(text));

        await dispatcher.Send(1);
        await dispatcher.Send(2);
        // Both int handlers are now running, and "text" is sent while they are held.
        await Task.WhenAll(first.Task, second.Task).Within();
        await dispatcher.Send("text");
        gate.SetResult();
        await dispatcher.Stop().CompletionTask.Within();

        // The string handler ran only after both int handlers passed the gate, so a new type waits
        // until the running type's handlers are done.
        Assert.Equal(new[] { "int", "int", "text" }, events);
        // A second handler for a type that already has one is refused.
        Assert.ThrowsAny<ArgumentException>(() => dispatcher.RegisterHandler<string>(_ => { }));
    }

    [Fact]
    public async Task Parallel_dispatcher_runs_sequential_registrations_in_order()
    {
        var dispatcher = Agents.StartParallelMessageDispatcherByType(new Sink<Exception>().Agent, new Sink<LogMessage>().Agent);
        var handled = new ConcurrentQueue<int>();
        var probe = new OverlapProbe();
        // A sequential registration runs its messages one at a time in send order, even in the
        // parallel dispatcher.
        dispatcher.RegisterSequentiallyHandler<int>(number => probe.Run(() => handled.Enqueue(number)));

        for (var i = 1; i <= 5; i++) await dispatcher.Send(i);
        await dispatcher.Stop().CompletionTask.Within();
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, handled);
        Assert.False(probe.Overlapped);
    }

    private sealed class Job(string name) : Message<CompletionHeader>(new CompletionHeader())
    {
        public string Name { get; } = name;
    }

    private sealed class Report() : Message<CompletionHeader>(new CompletionHeader());

    [Fact]
    public async Task Confirming_dispatcher_starts_the_next_group_after_complete_or_a_handler_error()
    {
        var errors = new Sink<Exception>();
        var dispatcher = Agents.StartMessageDispatcherWaitingForConfirmation(errors.Agent, new Sink<LogMessage>().Agent);
        // RunContinuationsAsynchronously keeps the test code after the await from running inline
        // inside the handler's SetResult call, on the dispatcher's thread.
        var started = new TaskCompletionSource<Job>(TaskCreationOptions.RunContinuationsAsynchronously);
        var reports = new Sink<bool>();
        var completed = false;
        dispatcher.RegisterHandler<Job>(job =>
        {
            if (job.Name == "fail") throw new InvalidOperationException("fail");
            started.SetResult(job);
        });
        dispatcher.RegisterHandler<Report>(report =>
        {
            // The report confirms itself, so the dispatcher can move on once it has run.
            report.Header.Complete();
            // Volatile pairs with the write in the test body, so the handler sees a flag that was
            // set on another thread.
            return reports.Agent.Send(Volatile.Read(ref completed));
        });

        await dispatcher.Send(new Job("wait"));
        var job = await started.Task.Within();
        // The report is sent while the job is still unconfirmed. The flag is set just before
        // Complete, so reading true shows the report ran only after the job was confirmed.
        await dispatcher.Send(new Report());
        Volatile.Write(ref completed, true);
        job.Header.Complete();
        Assert.True(await reports.Next());

        await dispatcher.Send(new Job("fail"));
        await dispatcher.Send(new Report());
        // A throwing handler counts as done: its error reaches the error agent, and the following
        // report still runs without any Complete call for the failed job.
        Assert.Equal("fail", (await errors.Next()).Message);
        Assert.True(await reports.Next());

        await dispatcher.Send(new NoHandler());
        // A message type with no handler is reported as an UnhandledCommandException.
        Assert.IsType<UnhandledCommandException>(await errors.Next());
        Assert.Throws<InvalidOperationException>(() => dispatcher.RegisterSequentiallyHandler<Report>(_ => { }));
        await dispatcher.Stop().CompletionTask.Within();
    }

    private sealed class NoHandler() : Message<CompletionHeader>(new CompletionHeader());

    private sealed class Part(Guid sequence, int number, bool isLast)
        : Message<HeaderWithEndIndicator>(new HeaderWithEndIndicator(sequence, number, isLast));

    private sealed class Piece(Guid sequence, int count, int? number)
        : Message<HeaderWithLengthIndicator>(new HeaderWithLengthIndicator(sequence, count, number));

    [Fact]
    public async Task Sequence_aggregators_hand_on_whole_sequences_ordered_by_number()
    {
        var errors = new Sink<Exception>();
        var parts = new Sink<int[]>();
        var byEnd = MessageSuquenceAggregator.StartWhereMessageWithEndIndicator<Part>("parts",
            sequence => parts.Agent.Send(sequence.Select(part => part.Header.MessageNumber).ToArray()),
            errors.Agent);
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        // First's parts arrive as 3 (marked last), then 1, then 2; second's only part is 1, marked
        // last. Second is complete at once, while first waits for 1 and 2 even after its last part
        // arrived.
        foreach (var part in new[] { new Part(first, 3, true), new Part(second, 1, true), new Part(first, 1, false), new Part(first, 2, false) })
            await byEnd.Send(part);
        Assert.Equal(new[] { 1 }, await parts.Next());
        // The sequence is handed on sorted by number, 1, 2, 3, not in arrival order 3, 1, 2.
        Assert.Equal(new[] { 1, 2, 3 }, await parts.Next());

        var byLength = MessageSuquenceAggregator.StartWhereMessageWithLengthIndicator<Piece>("pieces",
            sequence => parts.Agent.Send(sequence.Select(piece => piece.Header.MessageNumber ?? -1).ToArray()),
            errors.Agent);
        // Each piece carries the sequence length 2. First completes on its second piece (numbered
        // 2, then 1), and second on the fourth send.
        foreach (var piece in new[] { new Piece(first, 2, 2), new Piece(second, 2, null), new Piece(first, 2, 1), new Piece(second, 2, 5) })
            await byLength.Send(piece);
        Assert.Equal(new[] { 1, 2 }, await parts.Next());
        // A missing number, mapped to -1 by the lambda, sorts before 5. A sequence is complete
        // once its count is reached, even when its numbers do not run from 1 to the count.
        Assert.Equal(new[] { -1, 5 }, await parts.Next());
    }
}
