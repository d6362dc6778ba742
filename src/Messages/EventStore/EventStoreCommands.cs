/*
 * Defines the command messages an event store accepts. Each one is immutable and carries a stream
 * name, and an append also carries a snapshot. GetAllSnapshots holds no data and, having no access
 * modifier, is visible only inside this assembly.
 */
#nullable enable
namespace AgentModel.Messages.EventStore
{
    public abstract class EventStoreCommand { }

    public sealed class CreateEventStream : EventStoreCommand
    {
        public string StreamName { get; }

        public CreateEventStream(string streamName)
        {
            StreamName = streamName;
        }
    }

    public sealed class AppendSnapshotToStream : EventStoreCommand
    {
        public string StreamName { get; }

        public object Snapshot { get; }

        /// <summary>
        /// The snapshot is typed as object, so a value of any type can be appended; neither
        /// argument is checked for null.
        /// </summary>
        public AppendSnapshotToStream(string streamName, object snapshot)
        {
            StreamName = streamName;
            Snapshot = snapshot;
        }
    }

    public sealed class RemoveEventStream : EventStoreCommand
    {
        public string StreamName { get; }

        public RemoveEventStream(string streamName)
        {
            StreamName = streamName;
        }
    }

    public sealed class GetLatestSnapshot : EventStoreCommand
    {
        public string StreamName { get; }

        public GetLatestSnapshot(string streamName)
        {
            StreamName = streamName;
        }
    }

    sealed class GetAllSnapshots : EventStoreCommand { }
}
