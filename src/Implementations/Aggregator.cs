using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentModel.Contract;
using AgentModel.Messages;

namespace AgentModel.Implementations
{
    /// <summary>
    /// Gives a guarantee of sequential execution: a message of another type than the previous one,
    /// or one waiting for previous messages, is not sent to a runner (another agent)
    /// until all the previous messages are completed.
    /// </summary>
    internal sealed class Aggregator : IAgent<MessageWithCompletion>
    {
        /// <summary>
        /// Only Send touches this state and awaits between steps, so callers must not overlap Send
        /// calls on one instance.
        /// </summary>
        private Type? _lastMessageType;
        private readonly IAgent<MessageWithCompletion> _runner;
        private readonly List<TaskCompletionSource> _taskSources = new();

        public Aggregator(IAgent<MessageWithCompletion> runner)
        {
            _runner = runner;
        }

        public string Name => Agent.NameFromType(this);

        public async Task Send(MessageWithCompletion message)
        {
            // Groups are keyed on the runtime type of the original message, not on the wrapper.
            var newMessageType = message.OriginalMessage.GetType();
            if (_lastMessageType is { } lastMessageType)
            {
                // the messages is from a new group
                if (lastMessageType != newMessageType || message.WaitingPreviousMessages)
                {
                    // Holds back a new group until every message sent in the previous group has
                    // signalled completion. If a handler never completes its header, this wait
                    // never ends.
                    await Task.WhenAll(_taskSources.Select(item => item.Task));
                    _taskSources.Clear();
                }
            }

            _lastMessageType = newMessageType;
            // The completion is recorded before forwarding, so a fast runner that completes at
            // once is still awaited correctly.
            _taskSources.Add(message.Header.CompletionSource);

            await _runner.Send(message);
        }

        public StopWaiting Stop() => _runner.Stop();
    }
}
