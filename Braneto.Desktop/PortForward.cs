using Braneto.Shared;

namespace Braneto.Desktop;

/// A saved port-forward — a persistent SSH tunnel run through the same `ssh` client as an
/// interactive session. Forwards deliberately stay constrained to safe SSH tokens and fixed
/// kinds so JSON cannot create arbitrary command arguments.
internal sealed record PortForward(string Id, string Name, string Target, string Kind = ForwardKinds.Local,
    int ListenPort = SshConnections.DefaultListenPort, string DestHost = "localhost", int? DestPort = null,
    bool AutoStart = false);
