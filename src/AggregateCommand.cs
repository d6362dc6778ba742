/*
 * Empty abstract base marking the types an aggregate root can execute as commands.
 */
namespace AgentModel;

public abstract class AggregateCommand
{
    protected AggregateCommand()
    {
    }
}
