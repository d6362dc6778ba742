/*
 * Defines immutable message headers that tag a message with a correlation id or place it in a
 * numbered sequence. The end of a sequence is marked either by a last-message flag or by a total
 * count.
 */
using System;

namespace AgentModel.Messages;

public sealed class HeaderWithCorrelationId<TId>
{
    public TId CorrelationId { get; }

    public HeaderWithCorrelationId(TId id)
    {
        CorrelationId = id;
    }
}

public sealed class HeaderWithEndIndicator
{
    public Guid MessageSequenceId { get; }

    public int MessageNumber { get; }

    public bool IsLastMessage { get; }

    public HeaderWithEndIndicator(Guid messageSequenceId, int messageNumber, bool isLastMessage)
    {
        MessageSequenceId = messageSequenceId;
        MessageNumber = messageNumber;
        IsLastMessage = isLastMessage;
    }
}

public sealed class HeaderWithLengthIndicator
{
    public Guid MessageSequenceId { get; }

    public int? MessageNumber { get; }

    public int MessageCount { get; }

    /// <summary>
    /// messageNumber defaults to null, so a header can carry only the sequence id and the total
    /// count.
    /// </summary>
    public HeaderWithLengthIndicator(Guid messageSequenceId, int messageCount, int? messageNumber = null)
    {
        MessageSequenceId = messageSequenceId;
        MessageNumber = messageNumber;
        MessageCount = messageCount;
    }
}
