/*
 * Holds the task source that a message's sender can await; Complete uses TrySetResult, so calls
 * after the first change nothing.
 */
using System.Threading.Tasks;

namespace AgentModel.Messages;

public class CompletionHeader
{
    internal TaskCompletionSource CompletionSource { get; }

    public CompletionHeader()
    {
        CompletionSource = new TaskCompletionSource();
    }

    internal CompletionHeader(TaskCompletionSource completionSource)
    {
        CompletionSource = completionSource;
    }

    public void Complete() =>
        CompletionSource.TrySetResult();
}
