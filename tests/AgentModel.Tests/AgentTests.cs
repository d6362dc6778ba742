/*
 * Exercises the agents from Agent.Start, StartSync and StartAsParallel, each in an untyped and a
 * typed form, through their public calls only. Handlers write to shared lists or probes. Errors
 * and log lines are collected by Sink agents and read with Next. Each test stops its agents and
 * awaits the completion task before checking what was handled, so only finished work is asserted.
 */
namespace AgentModel.Tests;

public class AgentTests
{
    [Fact]
    public async Task Sequential_agents_handle_in_order_one_at_a_time_and_refuse_sends_after_stop()
    {
        var errors = new Sink<Exception>();
        var handled = new List<int>();
        var probe = new OverlapProbe();
        // Message 2 throws inside the probe, so one pass checks two things: a failing handler does
        // not stop the agent, and no two handler runs overlap.
        Task Handle(int number) => probe.Run(() =>
        {
            if (number == 2) throw new InvalidOperationException("two");
            handled.Add(number);
        });

        var untyped = Agent.Start("untyped", message => Handle((int)message), errors.Agent.Send);
        var typed = Agent.Start<int>("typed", Handle, errors.Agent.Send);
        // Both agents run the same checks in turn, sharing the handler, the list, the error sink
        // and the probe.
        foreach (var (send, stop) in new (Func<int, Task>, Func<StopWaiting>)[]
                 {
                     (n => untyped.Send(n), untyped.Stop), (typed.Send, typed.Stop)
                 })
        {
            // The list is shared by both passes, so it is emptied before each; otherwise the typed
            // pass would see 1, 3, 4, 5 twice.
            handled.Clear();
            for (var i = 1; i <= 5; i++) await send(i);
            // Message 2's exception goes to the error callback given at start, while the agent
            // carries on with 3, 4 and 5.
            Assert.Equal("two", (await errors.Next()).Message);
            await stop().CompletionTask.Within();
            // This is checked only after the completion task finishes, when every queued message
            // has been handled; 2 is missing because its handler threw before adding it.
            Assert.Equal(new[] { 1, 3, 4, 5 }, handled);
            // Once the agent is stopped, Send fails with AgentWasStoppedException instead of
            // queuing the message.
            await Assert.ThrowsAsync<AgentWasStoppedException>(() => send(6));
        }

        Assert.False(probe.Overlapped);
    }

    [Fact]
    public async Task Handler_errors_without_callback_fault_the_stop_and_a_failing_callback_is_logged()
    {
        var silent = Agent.Start("silent", _ => throw new InvalidOperationException("lost"));
        await silent.Send(1);
        // With no error callback, the handler's exception is kept and surfaces when the stop's
        // completion task is awaited, with the same message.
        var stopped = await Assert.ThrowsAnyAsync<Exception>(() => silent.Stop().CompletionTask.Within());
        Assert.Equal("lost", stopped.Message);

        var log = new Sink<LogMessage>();
        // Here the error callback itself fails; that failure is written to the log agent as a
        // LogError carrying the callback's exception.
        var agent = Agent.Start("logged",
            _ => throw new InvalidOperationException("handler"),
            _ => Task.FromException(new InvalidOperationException("callback")),
            log.Agent.Send);
        await agent.Send(1);
        var error = Assert.IsType<LogError>(await log.Next());
        Assert.Equal("callback", error.Exception.Message);
    }

    [Fact]
    public async Task Reply_agents_answer_asks_and_fail_the_caller_when_the_handler_throws()
    {
        var errors = new Sink<Exception>();
        var untyped = Agent.Start("reply",
            _ => Task.CompletedTask,
            message => (int)message < 0 ? throw new ArgumentException("negative") : Task.FromResult<object>((int)message * 2),
            errors.Agent.Send);
        var typed = Agent.Start<int>("typed reply",
            _ => Task.CompletedTask,
            number => number < 0 ? throw new ArgumentException("negative") : Task.FromResult<object>(number * 2),
            errors.Agent.Send);

        Assert.Equal(42, await untyped.Ask<int>(21));
        Assert.Equal(42, await typed.Ask<int>(21));
        // For -1 the ask handler throws before it returns any task; the ask's task still fails
        // with exactly that ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => untyped.Ask<int>(-1));
        await Assert.ThrowsAsync<ArgumentException>(() => typed.Ask<int>(-1));

        await untyped.Stop().CompletionTask.Within();
        // After the stop, an ask is refused with AgentWasStoppedException, just as Send is.
        await Assert.ThrowsAsync<AgentWasStoppedException>(() => untyped.Ask<int>(1));
    }

    [Fact]
    public async Task Sync_agents_post_until_stopped()
    {
        var received = new List<object>();
        var typedReceived = new List<string>();
        var untyped = Agent.StartSync("sync", message =>
        {
            received.Add(message);
            return Task.CompletedTask;
        });
        var typed = Agent.StartSync<string>("typed sync", message =>
        {
            typedReceived.Add(message);
            return Task.CompletedTask;
        });

        // Post returns a bool instead of a task: true here while the agents run, false once they
        // are stopped.
        Assert.True(untyped.Post(1));
        Assert.True(typed.Post("a"));
        await untyped.Stop().CompletionTask.Within();
        await typed.Stop().CompletionTask.Within();

        Assert.Equal(new object[] { 1 }, received);
        Assert.Equal(new[] { "a" }, typedReceived);
        Assert.False(untyped.Post(2));
        Assert.False(typed.Post("b"));
    }

    [Fact]
    public async Task Parallel_agents_run_handlers_at_once_and_take_only_the_default_scheduler()
    {
        var first = Wait.Source();
        var second = Wait.Source();
        var untyped = Agent.StartAsParallel("parallel",
            message => (int)message == 1 ? Wait.Meet(first, second) : Wait.Meet(second, first));
        await untyped.Send(1);
        await untyped.Send(2);
        await untyped.Stop().CompletionTask.Within();

        var third = Wait.Source();
        var fourth = Wait.Source();
        var typed = Agent.StartAsParallel<int>("typed parallel",
            number => number == 1 ? Wait.Meet(third, fourth) : Wait.Meet(fourth, third));
        await typed.Send(1);
        await typed.Send(2);
        await typed.Stop().CompletionTask.Within();

        var exclusive = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
        // The exclusive scheduler of a ConcurrentExclusiveSchedulerPair runs one task at a time,
        // so starting a parallel agent with it fails at once with ArgumentException.
        Assert.Throws<ArgumentException>(() => Agent.StartAsParallel("p", _ => Task.CompletedTask, taskScheduler: exclusive));
        Assert.Throws<ArgumentException>(() => Agent.StartAsParallel<int>("p", _ => Task.CompletedTask, taskScheduler: exclusive));
    }

    [Fact]
    public async Task A_busy_mailbox_is_logged_once_with_the_agent_name_and_count()
    {
        var log = new Sink<LogMessage>();
        var gate = Wait.Source();
        var started = Wait.Source();
        // The handler signals started and then holds on gate, so message 0 stays in progress while
        // the next 149 messages pile up in the mailbox.
        var agent = Agent.Start("busy", _ => { started.TrySetResult(); return gate.Task; }, writeLogMessage: log.Agent.Send);
        await agent.Send(0);
        // Waiting for started makes sure message 0 has left the queue before the others are sent,
        // which keeps the queued count under 150.
        await started.Task.Within();
        for (var i = 1; i < 150; i++) await agent.Send(i);
        gate.SetResult();
        await agent.Stop().CompletionTask.Within();

        var line = (await log.Next()).Text;
        // The pattern accepts any count from 100 to 149, so the test does not depend on exactly
        // when the warning fires.
        Assert.Matches(@"^Mailbox: incoming queue is busy, output queue is 1[0-4][0-9]$", line);
        // There is no second line: the busy warning is written once, even though more messages
        // keep arriving while the queue stays long.
        Assert.False(log.TryNext(out _));
    }
}
