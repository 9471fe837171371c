// Stand-in for the networking library (Fusion): plain settable session state; sent payloads go to the
// runner's Outbox, and the host delivers a payload by calling the runner's reliable-data callback.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Fusion
{
    public enum GameMode { Single, Shared, Server, Host, Client }

    /// <summary>A player slot; the default value is "no player" (RawEncoded 0).</summary>
    public readonly struct PlayerRef : IEquatable<PlayerRef>
    {
        public PlayerRef(int rawEncoded) { RawEncoded = rawEncoded; }
        public int RawEncoded { get; }
        public static PlayerRef None => default;
        public bool IsNone => RawEncoded == 0;
        public bool Equals(PlayerRef other) => RawEncoded == other.RawEncoded;
        public override bool Equals(object obj) => obj is PlayerRef other && Equals(other);
        public override int GetHashCode() => RawEncoded;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a.RawEncoded == b.RawEncoded;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a.RawEncoded != b.RawEncoded;
    }

    public readonly struct NetworkId
    {
        public NetworkId(uint raw) { Raw = raw; }
        public uint Raw { get; }
    }

    public class NetworkRunner : UnityEngine.MonoBehaviour
    {
        public NetworkRunner() { }
        public NetworkRunner(nint pointer) : base(pointer) { }
        public bool IsRunning { get; set; }
        public bool IsServer { get; set; }
        public bool IsSinglePlayer { get; set; }
        public GameMode GameMode { get; set; }
        public PlayerRef LocalPlayer { get; set; }

        /// <summary>Every payload sent through this runner, in order, for the host to read (and clear).</summary>
        public List<(PlayerRef Target, bool ToServer, byte[] Data)> Outbox { get; } = new();
        /// <summary>Payloads that reached the game's own handler, i.e. that no patch consumed.</summary>
        public List<(PlayerRef Sender, byte[] Data)> Received { get; } = new();

        public void SendReliableDataToPlayer(PlayerRef player, Il2CppStructArray<byte> data) => Outbox.Add((player, false, ((byte[])data)?.Clone() as byte[]));
        public void SendReliableDataToServer(Il2CppStructArray<byte> data) => Outbox.Add((PlayerRef.None, true, ((byte[])data)?.Clone() as byte[]));

        /// <summary>
        /// Where the library hands a reliable payload from a peer to the game. The host calls it to
        /// deliver a packet; the body is the game's own handler, reached when no patch consumes the payload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fusion_Simulation_ICallbacks_OnReliableData(PlayerRef player, Il2CppStructArray<byte> data) =>
            Received.Add((player, ((byte[])data)?.Clone() as byte[]));
    }

    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        public NetworkObject() { }
        public NetworkObject(nint pointer) : base(pointer) { }
        public NetworkRunner Runner { get; set; }
        public NetworkId Id { get; set; }
        /// <summary>A spawned object is valid; the host clears this to model a despawned one.</summary>
        public bool IsValid { get; set; } = true;
        public PlayerRef StateAuthority { get; set; }
        public bool HasStateAuthority { get; set; }
        public bool HasInputAuthority { get; set; }
    }

    public class SimulationBehaviour : UnityEngine.MonoBehaviour
    {
        public SimulationBehaviour() { }
        public SimulationBehaviour(nint pointer) : base(pointer) { }
        public NetworkRunner Runner { get; set; }
    }

    public class NetworkBehaviour : SimulationBehaviour
    {
        public NetworkBehaviour() { }
        public NetworkBehaviour(nint pointer) : base(pointer) { }
        public NetworkObject Object { get; set; }
    }
}
