using AgentModel;

// An error agent receives what the other agents' handlers throw.
var errors = Agent.Start<Exception>("errors", ex =>
{
    Console.WriteLine($"error: {ex.Message}");
    return Task.CompletedTask;
});

// A reply agent keeps a running total: sent numbers are added, and asking for "total" answers it.
var total = 0;
var counter = Agent.Start(
    "counter",
    message =>
    {
        total += (int)message;
        return Task.CompletedTask;
    },
    message => Task.FromResult<object>($"{message} = {total}"),
    errors.Send);

foreach (var number in new[] { 1, 2, 3, 4 })
    await counter.Send(number);

Console.WriteLine(await counter.Ask<string>("total"));

await counter.Stop().CompletionTask;
await errors.Stop().CompletionTask;
