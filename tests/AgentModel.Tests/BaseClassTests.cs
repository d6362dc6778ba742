/*
 * Tests the base classes that build agents by registering handlers per message type: BaseAgent and
 * BaseReplyAgent with their typed forms, ReadOnlyRepositoryAgent, ManyReadOneWriteAgent, and
 * MessageRegistrator used on its own. Each private subclass registers its handlers in its
 * constructor, before any message is sent. The tests then send or ask and check which handler ran,
 * what came back and where unhandled messages went. The many-read-one-write checks live in one
 * helper, run once per store through a start function that returns its ask, send and stop calls.
 */
using System.Collections.Concurrent;
using AgentModel.Implementations;

namespace AgentModel.Tests;

public class BaseClassTests
{
    private sealed class Greeter : BaseAgent
    {
        /// <summary>
        /// The handler completes greeted, so the test can await the greeting instead of polling for
        /// it.
        /// </summary>
        public Greeter(IAgent<Exception> errors, TaskCompletionSource<string> greeted) : base(errors)
            => RegisterHandler<string>(name => greeted.SetResult("hello " + name));
    }

    private sealed class TypedGreeter : BaseAgent<object>
    {
        private readonly TaskCompletionSource<UnhandledMessageException> _unhandled;

        public TypedGreeter(IAgent<Exception> errors, TaskCompletionSource<UnhandledMessageException> unhandled) : base(errors)
        {
            _unhandled = unhandled;
            RegisterHandler<string>(_ => { });
        }

        /// <summary>
        /// Overriding UnhandledMessage keeps unhandled messages away from the error agent; the test
        /// later finds the error sink empty.
        /// </summary>
        protected override Task UnhandledMessage(UnhandledMessageException exception)
        {
            _unhandled.SetResult(exception);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Agent_base_classes_route_registered_messages_and_report_unhandled_ones()
    {
        var errors = new Sink<Exception>();
        var greeted = new TaskCompletionSource<string>();
        var greeter = new Greeter(errors.Agent, greeted);
        await greeter.Send("ann");
        Assert.Equal("hello ann", await greeted.Task.Within());

        // Only string has a handler, so 5 goes to the error agent as an UnhandledCommandException
        // that carries the message.
        await greeter.Send(5);
        Assert.Equal(5, Assert.IsType<UnhandledCommandException>(await errors.Next()).UnhandledMessage);

        var unhandled = new TaskCompletionSource<UnhandledMessageException>();
        var typed = new TypedGreeter(errors.Agent, unhandled);
        await typed.Send(7);
        Assert.Equal(7, (await unhandled.Task.Within()).UnhandledMessage);
        await typed.Stop().CompletionTask.Within();
        // The one earlier error was already read, so an empty sink here shows the typed agent's 7
        // went only to the override.
        Assert.False(errors.TryNext(out _));
    }

    private sealed class Calculator : BaseReplyAgent
    {
        public Calculator(IAgent<Exception> errors) : base(errors)
        {
            RegisterAskHandler<int, int>(number => number * 2);
            // The ask returns the async handler's awaited result: "abc" gives 3.
            RegisterAskHandler<string, int>(async text =>
            {
                await Task.Yield();
                return text.Length;
            });
        }
    }

    private sealed class TypedCalculator : BaseReplyAgent<object>
    {
        public TypedCalculator(IAgent<Exception> errors) : base(errors)
            => RegisterAskHandler<int, int>(number => number * 3);
    }

    private sealed class Account : AggregateRoot<int>
    {
        /// <summary>
        /// The id is fixed so the repository test can recognise the returned aggregate by it.
        /// </summary>
        public override int UniqueId => 1;
    }

    private sealed class Accounts : ReadOnlyRepositoryAgent<Account, int>
    {
        public Accounts(IAgent<Exception> errors) : base(errors)
            => RegisterAskHandler<int, Account>(_ => new Account());
    }

    [Fact]
    public async Task Reply_base_classes_answer_asks_and_fail_unhandled_ones()
    {
        var errors = new Sink<Exception>();
        var calculator = new Calculator(errors.Agent);
        Assert.Equal(6, await calculator.Ask<int>(3));
        Assert.Equal(3, await calculator.Ask<int>("abc"));
        // 1.5 is a double, which matches neither the int handler nor the string handler, so the
        // ask fails with UnhandledAskMessageException.
        await Assert.ThrowsAsync<UnhandledAskMessageException>(() => calculator.Ask<int>(1.5));

        var typed = new TypedCalculator(errors.Agent);
        Assert.Equal(9, await typed.Ask<int>(3));
        await Assert.ThrowsAsync<UnhandledAskMessageException>(() => typed.Ask<int>("x"));

        var accounts = new Accounts(errors.Agent);
        // The int 1 is the key given to the registered ask handler, which ignores it and returns a
        // new Account whose id is always 1.
        Assert.Equal(1, (await accounts.Ask<Account>(1)).UniqueId);
    }

    private class Animal;

    private sealed class Dog : Animal;

    [Fact]
    public async Task Registrators_take_the_first_match_become_and_route_unhandled_messages()
    {
        var calls = new List<string>();
        var registrator = new MessageRegistrator("owner");
        // Animal is registered before Dog and the first matching registration wins, so a Dog goes
        // to the Animal handler and the Dog handler never runs.
        registrator.RegisterHandler<Animal>(_ => calls.Add("animal"));
        registrator.RegisterHandler<Dog>(_ => calls.Add("dog"));
        registrator.RegisterAskHandler<Dog, string>(_ => "woof");
        await registrator.Handle(new Dog());
        await Assert.ThrowsAsync<UnhandledCommandException>(() => registrator.Handle(1));
        await Assert.ThrowsAsync<UnhandledAskMessageException>(() => registrator.HandleAsk(1));

        // Become drops the command handlers and installs only those registered inside the action.
        // Dog now reaches the new handler and Animal has none, yet the Dog ask handler registered
        // earlier still answers.
        registrator.Become(() => registrator.RegisterHandler<Dog>(_ => calls.Add("new dog")));
        await registrator.Handle(new Dog());
        Assert.Equal("woof", await registrator.HandleAsk(new Dog()));
        await Assert.ThrowsAsync<UnhandledCommandException>(() => registrator.Handle(new Animal()));

        // Once this handler is set, a command or ask with no match goes to it instead of throwing,
        // and the ask then returns null.
        registrator.RegisterUnhandledMessageHandler(exception =>
        {
            calls.Add("unhandled " + exception.UnhandledMessage);
            return Task.CompletedTask;
        });
        await registrator.Handle(2);
        Assert.Null(await registrator.HandleAsk(3));
        // The first Dog produced only "animal" and the second only "new dog".
        Assert.Equal(new[] { "animal", "new dog", "unhandled 2", "unhandled 3" }, calls);

        var typed = new MessageRegistrator<Animal>("typed owner");
        typed.RegisterHandler<Animal>(_ => calls.Add("typed animal"));
        typed.RegisterHandler<Dog>(_ => calls.Add("typed dog"));
        await typed.Handle(new Dog());
        typed.Become(() => typed.RegisterHandler<Dog>(_ => calls.Add("typed new dog")));
        await typed.Handle(new Dog());
        await Assert.ThrowsAsync<UnhandledCommandException>(() => typed.Handle(new Animal()));
        // Skip(4) steps over the untyped registrator's four entries; the typed one also takes the
        // first match and keeps only the Become handler afterwards.
        Assert.Equal(new[] { "typed animal", "typed new dog" }, calls.Skip(4));
    }

    private sealed class Store : ManyReadOneWriteAgent
    {
        public Store(IAgent<Exception> errors, Func<string, Task<int>> read, Action<int> write) : base(errors)
        {
            // The type arguments are inferred from the delegates, so asks with a string key are
            // reads and int sends are writes.
            RegisterAskHandler(read);
            RegisterHandler(write);
        }
    }

    private sealed class TypedStore : ManyReadOneWriteAgent<object>
    {
        public TypedStore(IAgent<Exception> errors, Func<string, Task<int>> read, Action<int> write) : base(errors)
        {
            RegisterAskHandler(read);
            RegisterHandler(write);
        }
    }

    /// <summary>
    /// Reads "a" and "b" run together; the write sent while they run waits for both, and the read
    /// "c" asked after the write waits for it. A failing read fails its ask, and neither a failing
    /// read nor a failing write holds up the read "d".
    /// </summary>
    private static async Task ReadsRunTogetherAndAWriteRunsAlone(
        Func<Func<string, Task<int>>, Action<int>, (Func<string, Task<int>> Ask, Func<int, Task> Send, Func<StopWaiting> Stop)> start)
    {
        var events = new ConcurrentQueue<string>();
        var a = Wait.Source();
        var b = Wait.Source();
        var gate = Wait.Source();
        // Reads of "a" and "b" meet each other and then wait on gate, so both must be running at
        // once. "c" and "d" return straight away, and every read returns its key's length, 1.
        var store = start(async key =>
        {
            if (key == "fail") throw new InvalidOperationException("read");
            if (key != "c" && key != "d")
            {
                await (key == "a" ? Wait.Meet(a, b) : Wait.Meet(b, a));
                await gate.Task;
            }

            events.Enqueue(key);
            return key.Length;
        }, value => events.Enqueue(value < 0 ? throw new InvalidOperationException("write") : "write " + value));

        var readA = store.Ask("a");
        var readB = store.Ask("b");
        // Both reads have reached their meeting point, so the write is sent while they are still
        // running.
        await Task.WhenAll(a.Task, b.Task).Within();
        await store.Send(1);
        var readC = store.Ask("c");
        // Opening the gate last lets "a" and "b" finish only after the write and the read "c" are
        // already queued.
        gate.SetResult();

        Assert.Equal(new[] { 1, 1, 1 }, await Task.WhenAll(readA, readB, readC).Within());
        // The read for "fail" throws before enqueuing anything, and its ask fails with the same
        // exception type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.Ask("fail").Within());
        await store.Send(-1);
        Assert.Equal(1, await store.Ask("d").Within());
        await store.Stop().CompletionTask.Within();
        // The first two events are "a" and "b" in either order and are skipped. The rest show the
        // write ran after them, "c" after the write, and "d" despite the failed read and write.
        Assert.Equal(new[] { "write 1", "c", "d" }, events.Skip(2));
    }

    [Fact]
    public async Task Many_read_one_write_agents_run_reads_together_and_writes_alone()
    {
        var errors = new Sink<Exception>();
        await ReadsRunTogetherAndAWriteRunsAlone((read, write) =>
        {
            var store = new Store(errors.Agent, read, write);
            // Each store is adapted to the same tuple shape so that one helper can test both.
            return (store.Ask<int>, value => store.Send(value), store.Stop);
        });
        await ReadsRunTogetherAndAWriteRunsAlone((read, write) =>
        {
            var store = new TypedStore(errors.Agent, read, write);
            return (key => store.Ask<int>(key), value => store.Send(value), store.Stop);
        });
    }
}
