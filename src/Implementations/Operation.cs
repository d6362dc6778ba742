/*
 * Names three internal states: idle, sending a write, and sending a read.
 */
namespace AgentModel.Implementations;

internal enum Operation {
    Idle,
    SendWrite,
    SendRead,
}
