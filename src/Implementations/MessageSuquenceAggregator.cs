/*
 * Collects messages that belong to one sequence and passes each finished sequence, in order, to a
 * result callback. Each static factory creates a dictionary keyed by MessageSequenceId and
 * captured by the agent's handler, so partial sequences live only inside that agent. A sequence
 * ends in one of two ways. Either its count matches the length given in each header, or the
 * message marked last has arrived along with all the messages before it. The dictionary entry is
 * then removed.
 */
using AgentModel.Contract;
using AgentModel.Messages;

namespace AgentModel.Implementations;

public class MessageSuquenceAggregator : IAgent
{
    private readonly IAgent _self;

    /// <summary>
    /// The handler receives plain objects that the factories cast to the message type, so a message
    /// of another type fails inside the handler.
    /// </summary>
    private MessageSuquenceAggregator(string                name,
                                      Func<object, Task>    handle,
                                      IAgent<Exception>     errorHandler,
                                      IAgent<LogMessage>? logAgent = null)
    {

        _self = Start(name,
                      handle,
                      errorHandler.Send,
                      logAgent is null ? null : logAgent.Send);
    }

    public static IAgent StartWhereMessageWithEndIndicator<TMessage>(string             name,
                                                                     Func<IEnumerable<TMessage>, Task> handleAggregationResult,
                                                                     IAgent<Exception>  errorHandler,
                                                                     IAgent<LogMessage>? logAgent = null)
        where TMessage : Message<HeaderWithEndIndicator>
    {
        // For each sequence, holds the expected count, which is -1 until the last message is seen,
        // and the messages received so far.
        Dictionary<Guid, (int, List<TMessage>)> messageSuquences = new();

        return new MessageSuquenceAggregator(name,
                                             msg => HandleMessageWithEndIndicator((TMessage) msg,
                                                                                  messageSuquences,
                                                                                  handleAggregationResult),
                                             errorHandler,
                                             logAgent);
    }

    public static IAgent StartWhereMessageWithLengthIndicator<TMessage>(string             name,
                                                                        Func<IEnumerable<TMessage>, Task> handleAggregationResult,
                                                                        IAgent<Exception>  errorHandler,
                                                                        IAgent<LogMessage>? logAgent = null)
        where TMessage : Message<HeaderWithLengthIndicator>
    {
        Dictionary<Guid, List<TMessage>> messageSuquences = new();

        return new MessageSuquenceAggregator(name,
                                             msg => HandleMessageWithLengthIndicator((TMessage) msg,
                                                                                     messageSuquences,
                                                                                     handleAggregationResult),
                                             errorHandler,
                                             logAgent);
    }

    private static async Task HandleMessageWithLengthIndicator<TMessage>(TMessage msg,
                                                                         Dictionary<Guid, List<TMessage>> messageSuquences,
                                                                         Func<IEnumerable<TMessage>, Task> handleAggregationResult)
        where TMessage : Message<HeaderWithLengthIndicator>
    {
        // For the first message of a sequence, the default list is not yet in the dictionary,
        // hence the store-back below.
        var messages = messageSuquences.GetValueOrDefault(msg.Header.MessageSequenceId, new List<TMessage>());
        messages.Add(msg);
        messageSuquences[msg.Header.MessageSequenceId] = messages;

        // Compared with the count in the current message's header. Example: with MessageCount 3
        // and messages numbered 2, 1, 3, the count reaches 3 after the third, and the callback
        // receives 1, 2, 3.
        if (messages.Count == msg.Header.MessageCount)
        {
            // Sorted only when every message has a number; otherwise arrival order is kept.
            IEnumerable<TMessage> aggregatedMessages = messages.All(item => item.Header.MessageNumber is not null)
                                                           ? messages.OrderBy(item => item.Header.MessageNumber)
                                                           : messages;

            await handleAggregationResult(aggregatedMessages);

            // Removed only after the callback completes, so a later message with the same id
            // starts a new sequence.
            messageSuquences.Remove(msg.Header.MessageSequenceId);
        }
    }

    private static async Task HandleMessageWithEndIndicator<TMessage>(TMessage msg,
                                                                      Dictionary<Guid, (int Expected, List<TMessage>)> messageSuquences,
                                                                      Func<IEnumerable<TMessage>, Task> handleAggregationResult)
        where TMessage : Message<HeaderWithEndIndicator>
    {
        var (expected, messages) =
            messageSuquences.GetValueOrDefault(msg.Header.MessageSequenceId, (-1, new List<TMessage>()));

        // The last message's number becomes the expected length, so the sequence completes only
        // when the number of received messages equals it, as with numbers 1 to n.
        if (msg.Header.IsLastMessage)
            expected = msg.Header.MessageNumber;

        messages.Add(msg);
        messageSuquences[msg.Header.MessageSequenceId] = (expected, messages);

        // Example: messages 1, 3 (last), 2 arrive. Expected stays -1 after 1, becomes 3 after 3
        // with count 2, and after 2 the count of 3 matches, so 1, 2, 3 are delivered. While
        // expected is -1, no count matches.
        if (messages.Count == expected)
        {
            await handleAggregationResult(messages.OrderBy(item => item.Header.MessageNumber));

            messageSuquences.Remove(msg.Header.MessageSequenceId);
        }
    }

    public string Name => _self.Name;

    public Task Send(object message) => _self.Send(message);

    public StopWaiting Stop() => _self.Stop();
}
