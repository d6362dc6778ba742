/*
 * Plain exception with a parameterless constructor and a message-only constructor, and no added
 * state.
 */
#nullable enable

using System;

namespace AgentModel
{
    public class UpdateAggregateInRepositoryException : Exception
    {
        public UpdateAggregateInRepositoryException()
        {
        }

        public UpdateAggregateInRepositoryException(string message) : base(message)
        {
        }
    }
}
