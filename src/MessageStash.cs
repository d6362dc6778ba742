using System.Collections.Immutable;
using AgentModel.Contract;
using FunctionalProgramming;

namespace AgentModel;

/// <summary>
/// Provides the ability to "stash" away messages for later processing when no message handler is available to receive such a message.
/// </summary>
public sealed class MessageStash
{
    /// <summary>
    /// Messages are kept newest first; UnstashAllTo reverses the list so they are resent in the
    /// order they arrived.
    /// </summary>
    private FList<object> _messages;

    public MessageStash() => _messages = FList<object>.Empty;

    /// <summary>
    /// Stash a message till later processing
    /// </summary>
    /// <param name="message">message to stash</param>
    public void Stash(object message) => ImmutableInterlocked.Update(ref _messages, messages => messages.AddFirst(message));

    /// <summary>
    /// Provides the ability to unstash all collected messages to a specific agent
    /// </summary>
    /// <param name="agent">agent receiving all the previously stashed messages</param>
    public Task UnstashAllTo(IAgent agent)
    {
        // Swapping in an empty list takes every message stashed so far and leaves the stash empty
        // for the next round.
        // Each message goes through Send, so a stopped agent makes the returned task fail.
        return Interlocked.Exchange(ref _messages, FList.Empty).Reverse().ForEach(agent.Send);
    }
}

/// <summary>
/// Provides the ability to "stash" away messages for later processing when no message handler is available to receive such a message.
/// </summary>
/// <typeparam name="TMessage">Type of message that the agent handles</typeparam>
public sealed class MessageStash<TMessage>
{
    private FList<TMessage> _messages;

    public MessageStash() => _messages = FList<TMessage>.Empty;

    /// <summary>
    /// Stash a message till later processing
    /// </summary>
    /// <param name="message">message to stash</param>
    public void Stash(TMessage message) => ImmutableInterlocked.Update(ref _messages, messages => messages.AddFirst(message));

    /// <summary>
    /// Provides the ability to unstash all collected messages to a specific agent
    /// </summary>
    /// <param name="agent">agent receiving all the previously stashed messages</param>
    public Task UnstashAllTo(IAgent<TMessage> agent)
    {
        // The list is reversed so the first message stashed is the first one resent.
        return Interlocked.Exchange(ref _messages, FList.Empty).Reverse().ForEach(agent.Send);
    }
}
