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
        public int channel = Channels.Reliable;
        public bool requiresAuthority = true;
    }

    /// <summary>Server → all observing clients call. Here the call runs the method directly.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute
    {
        public int channel = Channels.Reliable;
        public bool includeOwner = true;
    }

    /// <summary>Server → one client call. Here the call runs the method directly.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute
    {
        public int channel = Channels.Reliable;
    }

    /// <summary>Server-only method (the project's code carries its own NetworkServer.active guard).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerAttribute : Attribute { }

    /// <summary>Client-only method.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientAttribute : Attribute { }

    /// <summary>Server-only callback (no warning when called elsewhere).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerCallbackAttribute : Attribute { }

    /// <summary>Client-only callback (no warning when called elsewhere).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientCallbackAttribute : Attribute { }

    /// <summary>Channel ids accepted by the send calls; this in-process transport is always reliable and ordered.</summary>
    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }
}
