/*
 * Base for the unhandled-message exceptions; it keeps the message object alongside the text so
 * callers can inspect it.
 */
using System;

#nullable enable

namespace AgentModel
{
    public class UnhandledMessageException : Exception
    {
        public object UnhandledMessage { get; }

        public UnhandledMessageException(string text, object message) : base(text)
        {
            UnhandledMessage = message;
        }
    }
}
