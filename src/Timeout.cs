using System;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Contract;
using FunctionalProgramming;
using static FunctionalProgramming.Prelude;

namespace AgentModel
{
    public sealed class Timeout
    {
        /// <summary>
        /// 0 until the first of cancel or fire claims it with a compare-exchange to 1; whichever
        /// loses does nothing, so each can succeed only once.
        /// </summary>
        int _isCompleted;
        readonly Action _cancel;

        public static Timeout AsInfinite()
        {
            return new(cancel: () => {});
        }

        Timeout(Action cancel)
        {
            _cancel = cancel;
        }

        public bool TryCancel()
        {
            return Some(Unit.Default)
                .Where(_ => Interlocked.CompareExchange (ref _isCompleted, 1, 0) == 0)
                .Tap(_ => _cancel())
                .Match(Some: _ => true, None: () => false);
        }

        public static Timeout Start(int timeout, Func<Task> callback, IAgent<Exception> errorHandler)
        {
            if (timeout < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }

            Timer? timer = null;
            // The timer is assigned after these closures are built, so a cancel, or a firing of a
            // zero timeout, that runs before the assignment finds it null and disposes nothing.
            var t = new Timeout(() => timer?.Dispose());
            timer = new Timer(state => Some(Unit.Default)
                .Where(_ => Interlocked.CompareExchange (ref t._isCompleted, 1, 0) == 0)
                .Tap(_ => timer?.Dispose())
                .Tap(_ => TryCatch(callback)
                         .MatchError(errorHandler.Send)), null, timeout, System.Threading.Timeout.Infinite);
            return t;
        }
    }
}
