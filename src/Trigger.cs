/*
 * Builds one-shot completion signals for code that waits on several results or on one outcome.
 * CreateByCount gives each trigger its own closure with a shared counter and a triggered flag.
 * Every Signal atomically increments the counter, and once the count is reached the completion
 * callback runs. The success and error paths both claim the same flag with CompareExchange, so at
 * most one callback ever runs. Timeout variants also require timeout.TryCancel() to return true
 * before a callback runs. Trigger<T, TError> applies the same first-wins rule to single signals
 * that carry an argument.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FunctionalProgramming;

namespace AgentModel
{
    public readonly struct Trigger
    {
        private readonly Func<Task> _incrementFunc;
        /// <summary>
        /// Holds Some only for the overloads that take errorFunc; otherwise SignalError throws.
        /// </summary>
        private readonly Option<Lazy<Task>> _errorFunc;

        private Trigger(
            Func<Task> incrementFunc,
            Option<Lazy<Task>> errorFunc)
        {
            _incrementFunc = incrementFunc;
            _errorFunc = errorFunc;
        }

        public Task Signal() =>
            _incrementFunc.Invoke();

        /// <summary>
        /// The Lazy caches its result, so repeated SignalError calls return the first evaluation
        /// and never rerun the callback.
        /// </summary>
        public Task SignalError() =>
            _errorFunc.Match(func => func.Value, () => throw new InvalidOperationException());

        /// <summary>
        /// For example, with count 3 the first two Signal calls increment to 1 and 2 and stop at
        /// the Where. The third call reaches 3, which is at least 3, so it evaluates completedLazy.
        /// A fourth call reads the cached lazy value, so completedFunc does not run again. With a
        /// count of zero or less, the first Signal completes.
        /// </summary>
        public static Trigger CreateByCount(int count, Func<Task> completedFunc)
        {
            var resultCount = 0;
            var triggered = 0;

            // The Lazy and the CompareExchange on triggered together allow completedFunc to be
            // invoked at most once, even when several threads cross the count at the same time.
            var completedLazy = new Lazy<Task>(() => 
                Prelude.Some(Unit.Default)
                    .Where(_ => Interlocked.CompareExchange(ref triggered, 1, 0) == 0)
                    .Tap(_ => completedFunc.Invoke()));

            return new Trigger(
                () =>
                    Prelude.Some(Interlocked.Increment(ref resultCount))
                        .Where(current => current >= count)
                        .Tap(_ => completedLazy.Value),
                Prelude.None);
        }

        /// <summary>
        /// The error path and the completion path share triggered, so whichever evaluates first
        /// wins; after an early SignalError, reaching the count no longer runs completedFunc.
        /// </summary>
        public static Trigger CreateByCount(int count, Func<Task> completedFunc, Func<Task> errorFunc)
        {
            var resultCount = 0;
            var triggered = 0;

            var completedLazy = new Lazy<Task>(() => 
                Prelude.Some(Unit.Default)
                    .Where(_ => Interlocked.CompareExchange(ref triggered, 1, 0) == 0)
                    .Tap(_ => completedFunc.Invoke()));

            var errorLazy = new Lazy<Task>(() => 
                Prelude.Some(Unit.Default)
                    .Where(_ => Interlocked.CompareExchange(ref triggered, 1, 0) == 0)
                    .Tap(_ => errorFunc.Invoke()));

            return new Trigger(
                () =>
                    Prelude.Some(Interlocked.Increment(ref resultCount))
                        .Where(current => current >= count)
                        .Tap(_ => completedLazy.Value),
                errorLazy);
        }

        public static Trigger CreateByCount(int count, Func<Task> completedFunc, Timeout timeout)
        {
            var resultCount = 0;
            var triggered = 0;

            // The flag is claimed before TryCancel is tried, so if cancelling the timeout fails,
            // neither this callback nor the error callback will ever run.
            var completedLazy = new Lazy<Task>(() => 
                Prelude.Some(Unit.Default)
                    .Where(_ => Interlocked.CompareExchange(ref triggered, 1, 0) == 0)
                    .Where(_ => timeout.TryCancel())
                    .Tap(_ => completedFunc.Invoke()));

            return new Trigger(
                () =>
                    Prelude.Some(Interlocked.Increment(ref resultCount))
                        .Where(current => current >= count)
                        .Tap(_ => completedLazy.Value),
                Prelude.None);
        }

        public static Trigger CreateByCount(int count, Func<Task> completedFunc, Timeout timeout, Func<Task> errorFunc)
        {
            var resultCount = 0;
            var triggered = 0;

            var completedLazy = new Lazy<Task>(() => 
                Prelude.Some(Unit.Default)
                    .Where(_ => Interlocked.CompareExchange(ref triggered, 1, 0) == 0)
                    .Where(_ => timeout.TryCancel())
                    .Tap(_ => completedFunc.Invoke()));

            var errorLazy = new Lazy<Task>(() => 
                Prelude.Some(Unit.Default)
                    .Where(_ => Interlocked.CompareExchange(ref triggered, 1, 0) == 0)
                    .Where(_ => timeout.TryCancel())
                    .Tap(_ => errorFunc.Invoke()));

            return new Trigger(
                () =>
                    Prelude.Some(Interlocked.Increment(ref resultCount))
                        .Where(current => current >= count)
                        .Tap(_ => completedLazy.Value),
                errorLazy);
        }

        /// <summary>
        /// Each call evaluates afresh without a Lazy, but the shared flag still lets only the first
        /// Signal or SignalError invoke its callback, and only after the timeout has been
        /// cancelled.
        /// </summary>
        public static Trigger<T, TError> Create<T, TError>(
            Func<T, Task> completedFunc,
            Func<TError, Task> errorFunc,
            Timeout timeout)
        {
            var triggered = 0;

            return new Trigger<T, TError>(
                arg =>
                    Prelude.Some(Unit.Default)
                        .Where(_ => Interlocked.CompareExchange(ref triggered, 1, 0) == 0)
                        .Where(_ => timeout.TryCancel())
                        .Tap(_ => completedFunc.Invoke(arg))
                        .Ignore(),
                arg =>
                    Prelude.Some(Unit.Default)
                        .Where(_ => Interlocked.CompareExchange(ref triggered, 1, 0) == 0)
                        .Where(_ => timeout.TryCancel())
                        .Tap(_ => errorFunc.Invoke(arg))
                        .Ignore());
        }

        /// <summary>
        /// This overload gives the trigger no error callback, so only Signal can complete it.
        /// </summary>
        public static Trigger<T, TError> Create<T, TError>(
            Func<T, Task> completedFunc,
            Timeout timeout)
        {
            var triggered = 0;

            return new Trigger<T, TError>(
                arg =>
                    Prelude.Some(Unit.Default)
                        .Where(_ => Interlocked.CompareExchange(ref triggered, 1, 0) == 0)
                        .Where(_ => timeout.TryCancel())
                        .Tap(_ => completedFunc.Invoke(arg))
                        .Ignore());
        }
    }

    public readonly struct Trigger<T, TError>
    {
        private readonly Func<T, Task> _completedFunc;
        private readonly Option<Func<TError, Task>> _errorFunc;

        internal Trigger(Func<T, Task> completedFunc, Func<TError, Task>? errorFunc = null)
        {
            _completedFunc = completedFunc;
            _errorFunc = errorFunc;
        }

        public Task Signal(T arg) =>
            _completedFunc.Invoke(arg);

        /// <summary>
        /// Throws InvalidOperationException when no error function is held.
        /// </summary>
        public Task SignalError(TError arg) =>
            _errorFunc.Match(func => func.Invoke(arg), () => throw new InvalidOperationException());
    }
}
