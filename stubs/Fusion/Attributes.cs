// Stand-in for Fusion's code attributes: [Networked], [Capacity], [Rpc] and the weaver's markers. Nothing weaves here; the runner reads them by reflection.
using System;

namespace Fusion
{
    /// <summary>Marks a networked property. Here an auto-property is its own plain storage.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class NetworkedAttribute : Attribute
    {
    }

    /// <summary>The element count of a networked collection; the behaviour sizes the collection from it at spawn.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CapacityAttribute : Attribute
    {
        public int Length { get; }

        public CapacityAttribute(int _length)
        {
            Length = _length;
        }
    }

    [Flags]
    public enum RpcSources
    {
        StateAuthority = 1,
        InputAuthority = 2,
        Proxies = 4,
        All = StateAuthority | InputAuthority | Proxies,
    }

    [Flags]
    public enum RpcTargets
    {
        StateAuthority = 1,
        InputAuthority = 2,
        Proxies = 4,
        All = StateAuthority | InputAuthority | Proxies,
    }

    /// <summary>Marks a remote procedure call. In one process the method is simply called.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcAttribute : Attribute
    {
        public RpcSources Sources { get; }
        public RpcTargets Targets { get; }
        public bool InvokeLocal { get; set; } = true;

        public RpcAttribute() : this(RpcSources.All, RpcTargets.All)
        {
        }

        public RpcAttribute(RpcSources sources, RpcTargets targets)
        {
            Sources = sources;
            Targets = targets;
        }
    }

    /// <summary>Marks code the Fusion weaver generated.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class WeaverGeneratedAttribute : Attribute
    {
    }

    /// <summary>The weaved size of a network struct, in 4-byte words.</summary>
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NetworkStructWeavedAttribute : Attribute
    {
        public int WordCount { get; }

        public NetworkStructWeavedAttribute(int _wordCount)
        {
            WordCount = _wordCount;
        }
    }
}
