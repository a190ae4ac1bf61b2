/*
 * Immutable record pairing a process id with a session id, status and waiting text.
 */
namespace Braneto.Desktop;

internal sealed record ClaudeAgent(int Pid, string SessionId, string Status, string WaitingFor);
