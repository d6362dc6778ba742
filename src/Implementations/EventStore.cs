/*
 * Keeps named streams of snapshots in memory, each a list ordered oldest first, and answers
 * queries for the latest snapshot of one stream or for the snapshots of every stream. A stream has
 * to be created before anything is appended to it. A positive snapshotCapacity caps every stream
 * by dropping the oldest entry when a new one would exceed it, while zero or a negative value
 * leaves streams unbounded.
 */
using AgentModel.Contract;
using AgentModel.Messages.EventStore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentModel.Implementations
{
    internal class EventStore : BaseReplyAgent<EventStoreCommand>, IEventStore
    {
        private readonly int _streamCapacity;
        private readonly Dictionary<string, EventStream> _streams;

        internal EventStore(
            IAgent<Exception> errorHandler,
            IAgent<LogMessage> logAgent,
            int snapshotCapacity = -1) : base(errorHandler, null, logAgent)
        {
            _streams = new Dictionary<string, EventStream>();
            _streamCapacity = snapshotCapacity;

            RegisterHandler<AppendSnapshotToStream>(Handle);
            RegisterAskHandler<GetLatestSnapshot, object>(Handle);
            RegisterHandler<CreateEventStream>(Handle);
            RegisterAskHandler<GetAllSnapshots, IEnumerable<object>>(Handle);
            RegisterHandler<RemoveEventStream>(Handle);
        }

        /// <summary>
        /// Removing an unknown name does nothing.
        /// </summary>
        private void Handle(RemoveEventStream command) => _streams.Remove(command.StreamName);

        /// <summary>
        /// Streams are flattened in dictionary order, which is not guaranteed, and oldest first
        /// within each stream; ToArray copies the result, so later appends do not show through.
        /// </summary>
        private IEnumerable<object> Handle(GetAllSnapshots command) => _streams.Values
            .SelectMany(item => item.Items)
            .OfType<SnapshotWrapper>()
            .Select(item => item.Snapshot)
            .ToArray();

        private void Handle(CreateEventStream command)
        {
            var stream = new EventStream(command.StreamName);
            // Dictionary.Add throws ArgumentException when a stream with this name already exists.
            _streams.Add(command.StreamName, stream);
        }

        private object Handle(GetLatestSnapshot command)
        {
            if (_streams.TryGetValue(command.StreamName, out var stream) == false)
            {
                return null;
            }

            // Returns null both for an unknown stream and for a stream that has no snapshots yet.
            return stream.Items.OfType<SnapshotWrapper>().LastOrDefault()?.Snapshot;
        }

        private void Handle(AppendSnapshotToStream command)
        {
            if (_streams.TryGetValue(command.StreamName, out var stream) == false)
            {
                throw new EventStreamNotCreatedException(command.StreamName);
            }

            // With capacity 3 and three items, 3 + 1 > 3 removes the oldest before the add, which
            // leaves three items.
            if (_streamCapacity > 0 && (stream.Items.Count + 1) > _streamCapacity)
            {
                stream.Items.RemoveAt(0);
            }

            stream.Items.Add(new SnapshotWrapper(command.Snapshot));
        }

        private sealed class EventStream
        {
            internal string Name { get; }
            internal List<object> Items { get; }

            internal EventStream(string name, int streamCapacity = -1)
            {
                Name = name;
                Items = streamCapacity > 0 ? new List<object>(streamCapacity) : new List<object>();
            }
        }

        private sealed class SnapshotWrapper
        {
            internal object Snapshot { get; }
            internal SnapshotWrapper(object snapshot) => Snapshot = snapshot;
        }
    }
}
