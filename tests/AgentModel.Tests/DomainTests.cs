/*
 * Tests the domain-model pieces: an aggregate that runs registered commands and records events,
 * the chain of domain event handlers in DomainHandlers, specifications, message stashes, entity
 * and value-object equality, and Disposable. The Account aggregate records one Deposited event per
 * Deposit it executes. The handler tests pass those recorded events, or a TestEvent wrapping one
 * event and a handler chain, to DomainHandlers and read the outcome from shared queues and Sink
 * agents.
 */
using System.Collections.Concurrent;

namespace AgentModel.Tests;

public class DomainTests
{
    private sealed class Deposited(int amount) : DomainEvent
    {
        public int Amount { get; } = amount;
    }

    private sealed class Closed : DomainEvent;

    private sealed class Deposit(int amount) : AggregateCommand
    {
        public int Amount { get; } = amount;
    }

    private sealed class Close : AggregateCommand;

    private sealed class Account : AggregateRoot<Guid>
    {
        public override Guid UniqueId { get; } = Guid.NewGuid();

        public int Balance { get; private set; }

        /// <summary>
        /// Only Deposit is registered, so Close has no handler; each deposit both changes the
        /// balance and records one Deposited event.
        /// </summary>
        public Account() => RegisterHandler<Deposit>(deposit =>
        {
            Balance += deposit.Amount;
            RecordEvent(new Deposited(deposit.Amount));
        });
    }

    [Fact]
    public void Aggregate_runs_registered_commands_and_records_their_events()
    {
        var account = new Account();
        account.Execute(new Deposit(5));
        Assert.Equal(5, account.Balance);
        Assert.Equal(5, Assert.IsType<Deposited>(Assert.Single(account.GetRecordedEvents())).Amount);
        // An unregistered command makes Execute throw UnhandledAggregateCommandException
        // synchronously.
        Assert.Throws<UnhandledAggregateCommandException>(() => account.Execute(new Close()));
    }

    [Fact]
    public async Task Domain_handlers_run_the_matching_chain_newest_first()
    {
        var errors = new Sink<Exception>();
        var domain = new DomainHandlers(errors.Agent, new Sink<LogMessage>().Agent);
        var calls = new ConcurrentQueue<string>();
        var queued = new Sink<int>();
        // RegisterHandler starts the chain and each Add call returns a new head over the previous
        // one; events reach only the links of their own type, so the Closed link never runs.
        var oldest = domain.RegisterHandler<Deposited>(deposited => queued.Agent.Send(deposited.Amount));
        var head = oldest
            .AddTransactionalHandler<Closed>(_ => calls.Enqueue("closed"), domain)
            .AddTransactionalHandler<Deposited>(deposited => calls.Enqueue("transactional " + deposited.Amount), domain);

        var account = new Account();
        account.Execute(new Deposit(3));
        account.Execute(new Deposit(4));
        // The transactional handlers have finished when this returns, so calls can be checked at
        // once. The queued handler's amounts arrive later through the queued sink, in recorded
        // order, 3 then 4.
        await head.SendAllRecordedEvents(account);
        Assert.Equal(new[] { "transactional 3", "transactional 4" }, calls);
        Assert.Equal(3, await queued.Next());
        Assert.Equal(4, await queued.Next());
        // Sending the recorded events also clears them from the aggregate.
        Assert.Empty(account.GetRecordedEvents());
    }

    [Fact]
    public async Task Domain_handler_errors_reach_the_error_handler_and_test_events_complete_when_all_ran()
    {
        var errors = new Sink<Exception>();
        var domain = new DomainHandlers(errors.Agent, new Sink<LogMessage>().Agent);
        var calls = new ConcurrentQueue<string>();
        // The chain holds a failing handler, a handler that yields and then records, and a failing
        // transactional handler as its head.
        var head = domain.RegisterHandler<Deposited>(_ => Task.FromException(new InvalidOperationException("queued")))
            .AddHandler<Deposited>(async _ =>
            {
                await Task.Yield();
                calls.Enqueue("queued");
            }, domain);
        head = domain.AddTransactionalHandler<Deposited>(_ => Task.FromException(new InvalidOperationException("transactional")), head);

        // TestEvent wraps one event together with the chain it should run through; its Completion
        // lets the test wait until every handler has run.
        var test = new DomainHandlers.TestEvent(new DomainEventWrapper(head, new Deposited(1)));
        await domain.Send(test);
        await test.Completion.Within();
        // The two failing handlers did not stop the working one.
        Assert.Equal(new[] { "queued" }, calls);
        var messages = new[] { (await errors.Next()).Message, (await errors.Next()).Message };
        // The two errors may arrive in either order, so they are sorted before comparing.
        Assert.Equal(new[] { "queued", "transactional" }, messages.Order());

        var none = new DomainHandlers.TestEvent(new DomainEventWrapper(head, new Closed()));
        await domain.Send(none);
        // Completion still finishes when no handler in the chain takes Closed.
        await none.Completion.Within();

        // A bare event, not wrapped with a chain, is reported to the error agent as an
        // InvalidOperationException.
        await domain.Send(new Closed());
        Assert.IsType<InvalidOperationException>(await errors.Next());
    }

    private sealed class Positive : ISpecification<int>
    {
        public bool IsSatisfied(int entity) => entity > 0;
    }

    private sealed class Even : ISpecification<int>
    {
        public bool IsSatisfied(int entity) => entity % 2 == 0;
    }

    [Fact]
    public void Specifications_combine_with_and_or_not()
    {
        var and = new AndSpecification<int>(new Positive(), new Even());
        var or = new OrSpecification<int>(new Positive(), new Even());
        var not = new NotSpecification<int>(new Positive());
        // And needs both: 2 passes, 3 is odd, -2 is not positive. Or needs one: 3 is positive, -2
        // is even, -3 is neither.
        Assert.Equal(new[] { true, false, false }, new[] { 2, 3, -2 }.Select(and.IsSatisfied));
        Assert.Equal(new[] { true, true, false }, new[] { 3, -2, -3 }.Select(or.IsSatisfied));
        Assert.Equal(new[] { false, true }, new[] { 1, -1 }.Select(not.IsSatisfied));
        // With no parts, And holds for every value and Or holds for none.
        Assert.True(new AndSpecification<int>().IsSatisfied(0));
        Assert.False(new OrSpecification<int>().IsSatisfied(0));
    }

    [Fact]
    public async Task Message_stashes_send_in_stash_order_and_empty()
    {
        var received = new List<object>();
        var agent = Agent.Start("stash", message =>
        {
            received.Add(message);
            return Task.CompletedTask;
        });
        var stash = new MessageStash();
        var typedStash = new MessageStash<object>();
        var typed = Agent.Start<object>("typed stash", message =>
        {
            received.Add(message);
            return Task.CompletedTask;
        });
        foreach (var message in new object[] { 1, 2, 3 }) stash.Stash(message);
        typedStash.Stash("a");
        typedStash.Stash("b");

        // Each stash sends its messages in the order they were stashed; each agent is stopped
        // before the next step, so the list order is final.
        await stash.UnstashAllTo(agent);
        await agent.Stop().CompletionTask.Within();
        await typedStash.UnstashAllTo(typed);
        await typed.Stop().CompletionTask.Within();
        Assert.Equal(new object[] { 1, 2, 3, "a", "b" }, received);

        // Both agents are already stopped; these calls are expected to finish because the first
        // unstash left both stashes empty.
        await stash.UnstashAllTo(agent);
        await typedStash.UnstashAllTo(typed);

        var counted = 0;
        var counter = Agent.Start("counter", _ => Task.FromResult(Interlocked.Increment(ref counted)));
        var typedCounter = Agent.Start<object>("typed counter", _ => Task.FromResult(Interlocked.Increment(ref counted)));
        // Two long-running tasks stash into both stashes at the same time, 20,000 numbers each, to
        // check that concurrent Stash calls lose nothing.
        await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Factory.StartNew(() =>
        {
            for (var number = 0; number < 20_000; number++)
            {
                stash.Stash(number);
                typedStash.Stash(number);
            }
        }, TaskCreationOptions.LongRunning)));
        await stash.UnstashAllTo(counter);
        await typedStash.UnstashAllTo(typedCounter);
        await Task.WhenAll(counter.Stop().CompletionTask, typedCounter.Stop().CompletionTask).Within();
        // 2 tasks × 20,000 numbers × 2 stashes gives 80,000 increments, counted through
        // Interlocked by both counters.
        Assert.Equal(80_000, counted);
    }

    private sealed class Person(int id, string name) : Entity<int>
    {
        public override int UniqueId { get; } = id;

        public string Name { get; } = name;
    }

    private sealed class Money(decimal amount, string currency) : ValueObject<Money>
    {
        protected override IEnumerable<object> GetEqualityAttributes() => [amount, currency];
    }

    [Fact]
    public void Entities_equal_by_id_and_value_objects_by_attributes()
    {
        // Entities compare by UniqueId alone: the same id with different names is equal and hashes
        // alike.
        Assert.True(new Person(1, "ann") == new Person(1, "bob"));
        Assert.True(new Person(1, "ann") != new Person(2, "ann"));
        Assert.Equal(new Person(1, "ann").GetHashCode(), new Person(1, "bob").GetHashCode());
        Assert.False(new Person(1, "ann").Equals(null));

        // Value objects compare by the attributes they list; Money lists amount and currency, so
        // only the currency tells these apart.
        Assert.True(new Money(1, "EUR") == new Money(1, "EUR"));
        Assert.True(new Money(1, "EUR") != new Money(1, "USD"));
        Assert.Equal(new Money(1, "EUR").GetHashCode(), new Money(1, "EUR").GetHashCode());
        Assert.False(new Money(1, "EUR").Equals(null));
    }

    [Fact]
    public void Disposable_runs_its_action_once()
    {
        var runs = 0;
        // A second Dispose does not run the action again.
        var disposable = Disposable.Create(() => runs++);
        disposable.Dispose();
        disposable.Dispose();
        Assert.Equal(1, runs);
        Disposable.Empty.Dispose();
    }
}
