/*
 * Hands out cancellation token sources and cancels all live ones on request, with every state
 * change made by handlers of messages that the public methods send to the agent itself. Each
 * source stays in a list until its DisposableCancellation is disposed, which sends a message that
 * removes and disposes it. In watching mode a Cancel also latches a flag, so sources created later
 * start out already canceled; StartWatching and StopWatching both clear that flag.
 */
using AgentModel.Contract;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AgentModel.Implementations
{
    public class CancellationAgent : BaseReplyAgent, ICancellationAgent
    {
        private readonly List<CancellationTokenSource> _cancellationCollection;
        /// <summary>
        /// _isWatching decides whether Cancel latches _isCanceled, and _isCanceled makes new
        /// sources start canceled until watching is started or stopped again.
        /// </summary>
        private bool _isWatching;
        private bool _isCanceled;
        public CancellationAgent(IAgent<Exception> errorHandler) : base(errorHandler)
        {
            _cancellationCollection = new List<CancellationTokenSource>();
            RegisterHandler<CancelCommand>(Handle);
            RegisterAskHandler<CreateCancellationSourceCommand, DisposableCancellation>(Handle);
            RegisterHandler<DisposeCommand>(Handle);
            RegisterHandler<StartWatchingCommand>(Handle);
            RegisterHandler<StopWatchingCommand>(Handle);
        }

        private void Handle(StopWatchingCommand command)
        {
            _isWatching = false;
            _isCanceled = false;
        }

        private void Handle(StartWatchingCommand command)
        {
            _isWatching = true;
            _isCanceled = false;
        }

        /// <summary>
        /// Goes through Ask so the source is created and registered inside the agent's handler, not
        /// on the caller's thread.
        /// </summary>
        public async Task<DisposableCancellation> CreateCancellationSource() => 
            await Self.Ask<DisposableCancellation>(new CreateCancellationSourceCommand());

        public Task Cancel() => Self.Send(new CancelCommand());
        public Task StartWatching() => Self.Send(StartWatchingCommand.Instance);
        public Task StopWatching() => Self.Send(StopWatchingCommand.Instance);

        private void Handle(DisposeCommand command)
        {
            // Removed before disposal so a later Cancel loop never touches a disposed source.
            _cancellationCollection.Remove(command.TokenSource);
            command.TokenSource.Dispose();
        }

        private DisposableCancellation Handle(CreateCancellationSourceCommand command)
        {
            var cancellation = new CancellationTokenSource();
            // A cancel latched in watching mode also covers sources created after it: the new
            // token is already canceled when handed out.
            if (_isCanceled)            
                cancellation.Cancel();

            _cancellationCollection.Add(cancellation);
            // The dispose callback only sends a message; removal and disposal happen later, when
            // the agent handles it.
            return new DisposableCancellation(() => Self.Send(new DisposeCommand(cancellation)), cancellation.Token);
        }

        private void Handle(CancelCommand command)
        {
            // Outside watching mode only sources that exist now are canceled, and nothing is
            // remembered for later ones.
            if(_isWatching)
                _isCanceled = true;
            foreach(var source in _cancellationCollection)
            {
                source.Cancel();
            }
        }

        private sealed class DisposeCommand
        {
            public CancellationTokenSource TokenSource { get; }

            public DisposeCommand(CancellationTokenSource tokenSource)
            {
                TokenSource = tokenSource;
            }
        }

        private sealed class CancelCommand
        {
        }

        private sealed class CreateCancellationSourceCommand
        {
        }
        private sealed class StartWatchingCommand
        {
            /// <summary>
            /// One shared instance, built on first use, since the command carries no data.
            /// </summary>
            private static readonly Lazy<StartWatchingCommand> _lazy = new Lazy<StartWatchingCommand>(() => new StartWatchingCommand());
            private StartWatchingCommand(){}
            public static StartWatchingCommand Instance => _lazy.Value;
        }
        private sealed class StopWatchingCommand
        {
            private static readonly Lazy<StopWatchingCommand> _lazy = new Lazy<StopWatchingCommand>(() => new StopWatchingCommand());
            private StopWatchingCommand(){}
            public static StopWatchingCommand Instance => _lazy.Value;
        }
    }

    public readonly struct DisposableCancellation : IDisposable
    {
        private readonly Func<Task> _dispose;

        public CancellationToken Token { get; }

        internal DisposableCancellation(Func<Task> dispose, CancellationToken token)
        {
            _dispose = dispose;
            Token = token;
        }

        /// <summary>
        /// The Task from the dispose message is discarded, so Dispose returns before the source is
        /// actually removed.
        /// </summary>
        public void Dispose() => _dispose.Invoke();
    }
}
