/*
 * Declares two enums: the connection security modes and the event kinds.
 */
namespace WorkspaceRelay
{
    public enum SecurityMode { None, StartTls, SslImplicit }

    public enum EventKind { Sent, Queue, Error, Info }
}
