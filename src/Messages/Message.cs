#nullable enable
using System;
using System.Threading.Tasks;

namespace AgentModel.Messages;

/// <summary>
/// Message type contains a header and a message.
/// </summary>
/// <remarks>
/// Headers can contain some additional information useful for routing (to final recipient), logging,
/// authorization (right to send a message or receive a response), request cancellation, delay of execution,
/// limiting operations, etc.
/// </remarks>
public class Message<THeader>
{
    public THeader Header { get; }

    public Message(THeader header)
    {
        Header = header;
    }
}

/// <summary>
/// Pairs the original message with its handler; the aggregator uses the header to know when it has
/// finished.
/// </summary>
public sealed class MessageWithCompletion : Message<CompletionHeader>
{
    public object OriginalMessage { get; }

    /// <summary>
    /// When true, the message starts a new group even if its type matches the previous one.
    /// </summary>
    public bool WaitingPreviousMessages { get; }

    public Func<object, Task> Handler { get; }

    public MessageWithCompletion(
        CompletionHeader header,
        object originalMessage,
        Func<object, Task> handler,
        bool waitingPreviousMessages)
        : base(header)
    {
        OriginalMessage = originalMessage;
        WaitingPreviousMessages = waitingPreviousMessages;
        Handler = handler;
    }
}
