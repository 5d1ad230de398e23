/*
 * A phase paired with a message for the current connection state.
 */
namespace Obvirex.Core;

public sealed record ConnectionStatus(ConnectionPhase Phase, string Message);
