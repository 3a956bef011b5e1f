// Stand-in for Mirror's code-generation attributes ([SyncVar], [Command], [ClientRpc], [TargetRpc], [Server], ...), written for this project's callers.
// There is no weaver: a [Command]/[ClientRpc]/[TargetRpc] call simply runs the method in this process (host mode),
// and [SyncVar] fields are watched by NetworkLoop, which calls the hook with (old, new) when the value changes.
using System;

namespace Mirror
{
    /// <summary>Marks a field whose changes are reported to the hook method named by <see cref="hook"/> with (old, new).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    /// <summary>Client → server call. Here the call runs the method directly.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        public bool requiresAuthority = true;
    }

    /// <summary>Server → all observing clients call. Here the call runs the method directly.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute
    {
    }

    /// <summary>Server → one client call. Here the call runs the method directly.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute
    {
    }

    /// <summary>Server-only method (the project's code carries its own NetworkServer.active guard).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerAttribute : Attribute { }

    /// <summary>Channel ids accepted by the send calls; this in-process transport is always reliable and ordered.</summary>
    public static class Channels
    {
        public const int Reliable = 0;
    }
}
