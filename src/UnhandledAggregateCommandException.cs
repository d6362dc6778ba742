/*
 * Exception for a command that was not handled; its text comes from formatting a resource string
 * with the command.
 */
using System;

#nullable enable

namespace AgentModel
{
    public class UnhandledAggregateCommandException : Exception
    {
        public UnhandledAggregateCommandException(object command)
            : base(string.Format(Properties.Resources.UnhandledAggregateCommand, command))
        {
        }
    }
}
