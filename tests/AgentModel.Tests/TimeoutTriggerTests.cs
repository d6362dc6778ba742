/*
 * Exercises one-shot timeouts and triggers: a timeout runs its callback once unless TryCancel wins
 * first, and callback exceptions are posted to the given error agent. A trigger runs its
 * completion, error or timeout path only for the first signal that arrives, and later signals
 * return without running anything.
 */
namespace AgentModel.Tests;

public class TimeoutTriggerTests
{
    [Fact]
    public async Task Timeout_fires_once_unless_cancelled_first_and_reports_callback_errors()
    {
        var errors = new Sink<Exception>();
        var fired = Wait.Source();
        var timeout = Timeout.Start(1, () =>
        {
            fired.SetResult();
            return Task.CompletedTask;
        }, errors.Agent);
        await fired.Task.Within();
        // The callback has already fired, so the single shot is spent and cancelling reports
        // false.
        Assert.False(timeout.TryCancel());

        // The 600,000 delay keeps the callback from firing before TryCancel is called, so the
        // first cancel wins.
        var cancelled = Timeout.Start(600_000, () => Task.CompletedTask, errors.Agent);
        Assert.True(cancelled.TryCancel());
        Assert.False(cancelled.TryCancel());
        // An infinite timeout never fires on its own but still holds one cancellation.
        var infinite = Timeout.AsInfinite();
        Assert.True(infinite.TryCancel());
        Assert.False(infinite.TryCancel());

        // A zero delay is accepted, and the callback's exception arrives on the errors sink
        // instead of being thrown to this caller.
        Timeout.Start(0, () => throw new InvalidOperationException("callback"), errors.Agent);
        Assert.Equal("callback", (await errors.Next()).Message);
        // A negative delay is rejected as soon as Start is called.
        Assert.Throws<ArgumentOutOfRangeException>(() => Timeout.Start(-1, () => Task.CompletedTask, errors.Agent));
    }

    [Fact]
    public async Task Count_triggers_fire_once_at_the_count()
    {
        var completed = 0;
        var trigger = Trigger.CreateByCount(2, () =>
        {
            completed++;
            return Task.CompletedTask;
        });
        await trigger.Signal();
        Assert.Equal(0, completed);
        // The second signal reaches the count of 2 and runs the completion; the third finds it
        // spent, so completed stays 1.
        await trigger.Signal();
        await trigger.Signal();
        Assert.Equal(1, completed);
        // This trigger has no error callback, so SignalError throws before returning a task.
        Assert.IsType<InvalidOperationException>(Record.Exception(() => { _ = trigger.SignalError(); }));
    }

    [Fact]
    public async Task Completion_error_and_timeout_compete_for_one_shot()
    {
        var runs = new List<string>();
        Func<Task> Run(string name) => () =>
        {
            runs.Add(name);
            return Task.CompletedTask;
        };

        var errorFirst = Trigger.CreateByCount(1, Run("completed"), Run("error"));
        await errorFirst.SignalError();
        await errorFirst.Signal();

        var fired = Wait.Source();
        var expired = Timeout.Start(0, () =>
        {
            fired.SetResult();
            return Task.CompletedTask;
        }, new Sink<Exception>().Agent);
        await fired.Task.Within();
        // The timeout has already expired, so this trigger is spent from the start and "after
        // timeout" never runs.
        await Trigger.CreateByCount(1, Run("after timeout"), expired).Signal();

        var timeout = Timeout.AsInfinite();
        var completedFirst = Trigger.CreateByCount(1, Run("completed"), timeout, Run("error"));
        await completedFirst.Signal();
        await completedFirst.SignalError();
        // Completing first used up the timeout's shot, so it can no longer be cancelled.
        Assert.False(timeout.TryCancel());

        var errorBeforeTimeout = Trigger.CreateByCount(1, Run("completed"), Timeout.AsInfinite(), Run("error"));
        await errorBeforeTimeout.SignalError();
        // Only the winners run: "error" from errorFirst, "completed" from completedFirst and
        // "error" from errorBeforeTimeout.
        Assert.Equal(new[] { "error", "completed", "error" }, runs);
    }

    [Fact]
    public async Task Value_triggers_hand_on_the_first_signal_only()
    {
        var results = new List<string>();
        Trigger<int, string> Create() => Trigger.Create<int, string>(value =>
            {
                results.Add("value " + value);
                return Task.CompletedTask;
            },
            error =>
            {
                results.Add("error " + error);
                return Task.CompletedTask;
            },
            Timeout.AsInfinite());

        var valueFirst = Create();
        await valueFirst.Signal(5);
        await valueFirst.SignalError("late");
        await valueFirst.Signal(6);
        var errorFirst = Create();
        await errorFirst.SignalError("first");
        await errorFirst.Signal(7);
        // Value 5 wins the first trigger and "first" wins the second, so the late signals add
        // nothing.
        Assert.Equal(new[] { "value 5", "error first" }, results);

        var withoutError = Trigger.Create<int, string>(_ => Task.CompletedTask, Timeout.AsInfinite());
        Assert.IsType<InvalidOperationException>(Record.Exception(() => { _ = withoutError.SignalError("error"); }));
    }
}
