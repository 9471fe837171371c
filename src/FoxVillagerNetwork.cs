/*
 * Keeps fox-styled villagers and summon choices at villager outlets in step across a Fusion
 * session, using fixed-size packets sent as reliable data. The owner of each object broadcasts its
 * state on a throttled timer through SendStates. A client asks an outlet's owner for a summon with
 * Request and gets an Ack back. A Harmony prefix on the runner's reliable-data callback takes
 * every packet that starts with the protocol prefix and passes it to Receive, which checks
 * authority and updates the shared FoxVillagers tables. A second patch swaps the portrait of a
 * registered fox villager.
 */
namespace AskaWolfPrototype;

using System;
using System.Linq;
using Fusion;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using UnityEngine;

/// <summary>
/// Owns the per-session send state and routes incoming packets to the matching FoxVillagers table,
/// relaying them when this peer is the server.
/// </summary>
internal static class FoxVillagerNetwork {
    /// <summary>
    /// The runner the shared state was built for; Receive drops packets from any other runner.
    /// </summary>
    private static NetworkRunner _runner;
    private static float _nextSend;
    /// <summary>
    /// Counts up once per SendStates round, so that receivers can drop stale villager updates.
    /// </summary>
    private static uint _serial;
    internal static void Reset() {
        FoxVillagers.Reset();
        _runner = null;
        _serial = 0;
        _nextSend = 0.0f;
    }
    internal static void Tick() {
        NetworkRunner runner = FoxCoop.Manager?._session?.runner;
        // A changed runner means a new or ended session. Fox state is cleared only if a previous
        // runner existed, while the timer and serial always restart.
        if (runner != _runner) {
            if (_runner != null) FoxVillagers.Reset();
            _runner = runner;
            _nextSend = 0.0f;
            _serial = 0;
        }
        FoxSummonPanel.Tick();
    }
    internal static void Request(VillagerOutlet outlet, FoxNpcPacket p) {
        NetworkRunner runner = outlet.Runner;
        Il2CppStructArray<byte> packet = FoxVillagerProtocol.Encode(p);
        // In Shared mode there is no server, so the request goes straight to the outlet's state
        // authority; otherwise the server relays it.
        if (runner.GameMode == GameMode.Shared) runner.SendReliableDataToPlayer(outlet.Object.StateAuthority, packet);
        else runner.SendReliableDataToServer(packet);
    }
    /// <summary>
    /// `except` lets the server skip the peer a relayed packet came from, so it is not echoed back.
    /// </summary>
    private static void Broadcast(byte[] bytes, PlayerRef except = default) {
        if (_runner == null || !_runner.IsRunning || _runner.IsSinglePlayer) return;
        // A client in a server-based mode cannot reach other peers directly, so it sends to the
        // server, whose Receive relays the packet onward.
        if (!_runner.IsServer && _runner.GameMode != GameMode.Shared) {
            _runner.SendReliableDataToServer(bytes);
            return;
        }
        if (FoxCoop.Manager?._players == null) return;
        foreach (PlayerManager.Player player in FoxCoop.Manager._players) {
            // Players without a valid spawned object are skipped, as are the local player and
            // `except`.
            if (player?.playerObject == null || !player.playerObject.IsValid) continue;
            if (player.reference == _runner.LocalPlayer || player.reference == except) continue;
            _runner.SendReliableDataToPlayer(player.reference, bytes);
        }
    }
    internal static void SendStates() {
        // Sends at most every 0.2 seconds of unscaled time, so pausing or slowing the game does
        // not change the rate.
        if (_runner == null || !_runner.IsRunning || _runner.IsSinglePlayer || Time.unscaledTime < _nextSend) return;
        _nextSend = Time.unscaledTime + 0.2f;
        uint serial = ++_serial;
        foreach (FoxVillagers.Entry entry in FoxVillagers.Foxes.Values) {
            NetworkObject obj = entry.Villager?.NetworkObject;
            // Only the state authority speaks for a villager; other peers receive the state
            // instead.
            if (obj == null || !obj.IsValid || !obj.HasStateAuthority) continue;
            FoxVillagerVisual visual = entry.Visual;
            // With no visual there is nothing to snapshot, so only the colours go out, with
            // animation, time and yaw set to zero.
            FoxNpcPacket packet = visual == null
                ? new(FoxNpcPacketKind.Villager, obj.Id.Raw, serial, 0, true, (byte)entry.Colors.Coat, (byte)entry.Colors.Eye, 0, 0, 0f, 0f, obj.StateAuthority.RawEncoded)
                : visual.Snapshot(obj.Id.Raw, serial, obj.StateAuthority.RawEncoded);
            byte[] bytes = FoxVillagerProtocol.Encode(packet);
            Broadcast(bytes);
        }
        // Outlet state goes out every fifth round, which is about once a second at the 0.2 s rate.
        if (serial % 5 != 0) return;
        foreach (VillagerOutlet outlet in FoxVillagers.Outlets.Values) {
            if (outlet == null || outlet.Object == null || !outlet.Object.IsValid || !outlet.Object.HasStateAuthority) continue;
            FoxVillagers.Summons.TryGetValue(outlet.GetInstanceID(), out FoxVillagers.Summon summon);
            // A summon counts as committed only while its candidate still matches the fingerprint
            // of the outlet's current upcoming villager. Otherwise Fox=false is sent, and
            // receivers remove their copy of the summon.
            bool committed = summon != null && summon.Committed && summon.Candidate == FoxVillagers.Fingerprint(outlet.upcomingVillagerData);
            byte[] bytes = FoxVillagerProtocol.Encode(new FoxNpcPacket(FoxNpcPacketKind.Outlet, outlet.Object.Id.Raw, serial, committed ? summon.Candidate : 0, committed && summon.Fox, (byte)(committed ? summon.Colors.Coat : 0), (byte)(committed ? summon.Colors.Eye : 0), 0, 0, 0f, 0f, outlet.Object.StateAuthority.RawEncoded));
            Broadcast(bytes);
        }
    }
    /// <summary>
    /// Accepts a packet about obj only when another peer owns obj, the claimed owner matches its
    /// current state authority, and the sender is either that owner or, on a server-mode client,
    /// the server relaying it (no sender, or the master player).
    /// </summary>
    private static bool Authority(NetworkRunner runner, PlayerRef sender, NetworkObject obj, int claimed) {
        if (obj == null || !obj.IsValid || obj.HasStateAuthority || claimed != obj.StateAuthority.RawEncoded) return false;
        bool relayedByMaster = !runner.IsServer && runner.GameMode != GameMode.Shared
            && (sender.IsNone || FoxCoop.Manager?.MasterPlayer?.reference == sender);
        return relayedByMaster || sender == obj.StateAuthority;
    }
    private static void Receive(NetworkRunner runner, PlayerRef sender, FoxNpcPacket p) {
        if (runner != _runner || !runner.IsRunning) return;
        if (p.Kind == FoxNpcPacketKind.Request) {
            if (!FoxVillagers.Outlets.TryGetValue(p.ObjectId, out VillagerOutlet outlet) || outlet == null || outlet.Object == null || !outlet.Object.HasStateAuthority) return;
            PlayerCharacter player = null;
            if (FoxCoop.Manager?._players != null) {
                foreach (PlayerManager.Player current in FoxCoop.Manager._players) {
                    if (current != null && current.reference == sender) player = current.playerCharacter;
                }
            }
            // 900 is 30 squared, so a request from a dead player or one more than 30 units from
            // the outlet is ignored.
            if (player == null || player.IsDead || (player.transform.position - outlet.transform.position).sqrMagnitude > 900.0f) return;
            FoxVillagers.Intent(outlet, p);
            // The ack echoes the request's fields so that Acknowledges can match them. It is sent
            // only to the requester and returns before the relay below.
            runner.SendReliableDataToPlayer(sender, FoxVillagerProtocol.Encode(p with {
                Kind = FoxNpcPacketKind.Ack,
                Owner = outlet.Object.StateAuthority.RawEncoded,
            }));
            return;
        } else if (p.Kind == FoxNpcPacketKind.Ack) {
            if (FoxVillagers.Outlets.TryGetValue(p.ObjectId, out VillagerOutlet outlet) && outlet != null && Authority(runner, sender, outlet.Object, p.Owner)) FoxSummonPanel.Acknowledge(p);
            return;
        } else if (p.Kind == FoxNpcPacketKind.Outlet) {
            if (!FoxVillagers.Outlets.TryGetValue(p.ObjectId, out VillagerOutlet outlet) || outlet == null || !Authority(runner, sender, outlet.Object, p.Owner)) return;
            // Fox=false means the owner has no committed fox summon, so the local copy is removed.
            if (p.Fox) {
                FoxVillagers.Summons[outlet.GetInstanceID()] = new() {
                    Outlet = outlet,
                    Fox = true,
                    Candidate = p.Candidate,
                    Colors = new(p.Coat, p.Eye),
                    Committed = true,
                };
            } else {
                FoxVillagers.Summons.Remove(outlet.GetInstanceID());
            }
        } else if (p.Kind == FoxNpcPacketKind.Villager) {
            if (!p.Fox || !FoxVillagers.Live.TryGetValue(p.ObjectId, out Villager villager) || villager == null || !Authority(runner, sender, villager.NetworkObject, p.Owner)) return;
            // An update from the same owner is dropped unless its serial is newer than the last
            // one stored, which keeps reordered or relayed duplicates from rolling state back.
            if (FoxVillagers.Foxes.TryGetValue(villager.GetInstanceID(), out FoxVillagers.Entry current)
                && current.Villager == villager
                && current.HasRemote
                && current.Remote.Owner == p.Owner
                && !FoxCoopProtocol.Newer(p.Serial, current.Remote.Serial)) return;
            FoxVillagers.Register(villager, new(p.Coat, p.Eye));
            FoxVillagers.Entry entry = FoxVillagers.Foxes[villager.GetInstanceID()];
            entry.Remote = p;
            entry.Received = Time.unscaledTime;
            entry.HasRemote = true;
        }
        // The server forwards the Outlet and Villager packets it accepted to every other peer,
        // since clients in server mode only talk to the server.
        if (runner.IsServer) Broadcast(FoxVillagerProtocol.Encode(p), sender);
    }
    [HarmonyPatch(typeof(NetworkRunner), "Fusion_Simulation_ICallbacks_OnReliableData")]
    private static class ReceiveHook {
        private static bool Prefix(NetworkRunner __instance, PlayerRef __0, Il2CppStructArray<byte> __1) {
            // Returning true lets the game's own handler run on packets without the prefix.
            if (__1 == null || __1.Length < FoxVillagerProtocol.Magic.Length) return true;
            for (int i = 0; i < FoxVillagerProtocol.Magic.Length; i++) if (__1[i] != FoxVillagerProtocol.Magic[i]) return true;
            // Any packet with the prefix is consumed, even one that has the wrong size or fails to
            // decode, so the game never sees it.
            WolfSelection.Guard("fox villager network", () => { if (__1.Length == FoxVillagerProtocol.Size && FoxVillagerProtocol.TryDecode(__1.ToArray(), out FoxNpcPacket p)) Receive(__instance, __0, p); });
            return false;
        }
    }
}
[HarmonyPatch(typeof(Villager), nameof(Villager.Portrait), MethodType.Getter)]
internal static class FoxVillagerPortrait {
    /// <summary>
    /// Replaces the portrait only when the plugin is enabled, the instance is the villager stored
    /// in its fox entry, and that entry has not Failed. Errors are logged so the original portrait
    /// survives.
    /// </summary>
    private static void Postfix(Villager __instance, ref Sprite __result) {
        try {
            if (!(Plugin.Enabled?.Value ?? false) || __instance == null || !FoxVillagers.Foxes.TryGetValue(__instance.GetInstanceID(), out FoxVillagers.Entry entry) || entry.Villager != __instance) return;
            if (!entry.Failed) __result = FoxPortrait.Get();
        } catch (Exception error) { Plugin.Logger.LogWarning("Fox villager portrait skipped: " + error.Message); }
    }
}
/// <summary>
/// One wire message. Which fields matter depends on Kind: Candidate and the colours for outlet
/// summons, Clip, Animation, Time and Yaw for villager visuals, and Owner for the claimed state
/// authority's encoded player.
/// </summary>
internal readonly record struct FoxNpcPacket(FoxNpcPacketKind Kind, uint ObjectId, uint Serial,
    ulong Candidate, bool Fox, byte Coat, byte Eye, byte Clip, uint Animation, float Time,
    float Yaw, int Owner);
internal static class FoxVillagerProtocol {
    /// <summary>
    /// Layout: bytes 0–7 prefix, 8 version, 9 kind, 10 fox flag, 11 coat, 12 eye, 13 clip, 14–15
    /// zero, 16 object id, 20 serial, 24 candidate (8 bytes), 32 animation, 36 time, 40 yaw, 44
    /// owner, 48–55 zero. Multi-byte fields are little-endian.
    /// </summary>
    internal const int Size = 56;
    internal static readonly byte[] Magic = new byte[] {
        (byte)'A', (byte)'S', (byte)'K', (byte)'A', (byte)'F', (byte)'X', (byte)'N', 0
    };
    internal static bool IsOurs(ReadOnlySpan<byte> b) => b.Length >= Magic.Length && b[..Magic.Length].SequenceEqual(Magic);
    internal static byte[] Encode(FoxNpcPacket p) {
        var b = new byte[Size];
        Magic.CopyTo(b, 0);
        b[8] = 1;
        b[9] = (byte)p.Kind;
        b[10] = p.Fox ? (byte)1 : (byte)0;
        b[11] = p.Coat;
        b[12] = p.Eye;
        b[13] = p.Clip;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(16), p.ObjectId);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(20), p.Serial);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(24), p.Candidate);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(32), p.Animation);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(36), BitConverter.SingleToInt32Bits(p.Time));
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(40), BitConverter.SingleToInt32Bits(p.Yaw));
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(44), p.Owner);
        return b;
    }
    internal static bool TryDecode(ReadOnlySpan<byte> b, out FoxNpcPacket p) {
        p = default;
        // Rejects a wrong version, a kind outside 1–4, indexes outside the palette and clip
        // tables, and nonzero padding, so a malformed packet cannot index past those arrays.
        if (b.Length != Size || !IsOurs(b) || b[8] != 1 || b[9] < 1 || b[9] > 4 || b[10] > 1
            || b[11] >= FoxPalette.Coats.Length || b[12] >= FoxPalette.Eyes.Length
            || b[13] >= FoxCoopProtocol.Clips.Length || b[14] != 0 || b[15] != 0
            || System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(b[48..]) != 0) return false;
        uint id = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b[16..]);
        float time = BitConverter.Int32BitsToSingle(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b[36..]));
        float yaw = BitConverter.Int32BitsToSingle(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b[40..]));
        // Also rejects a zero object id and any time outside 0–120 or yaw outside 0–360 degrees,
        // including NaN and infinity.
        if (id == 0 || !float.IsFinite(time) || time < 0 || time > 120 || !float.IsFinite(yaw) || yaw < 0 || yaw > 360) return false;
        p = new((FoxNpcPacketKind)b[9], id, System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b[20..]),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(b[24..]), b[10] != 0, b[11], b[12],
            b[13], System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b[32..]),
            time, yaw, System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(b[44..]));
        return true;
    }
    /// <summary>
    /// True only when the ack answers this exact request, matching serial, object, candidate, fox
    /// flag and colours, and the local selection still equals what was acknowledged.
    /// </summary>
    internal static bool Acknowledges(FoxNpcPacket request, FoxNpcPacket ack, ulong selected, bool fox)
        => ack.Kind == FoxNpcPacketKind.Ack && request.Serial == ack.Serial && request.ObjectId == ack.ObjectId
            && request.Candidate == ack.Candidate && request.Fox == ack.Fox && request.Coat == ack.Coat
            && request.Eye == ack.Eye && selected == ack.Candidate && fox == ack.Fox;
    /// <summary>
    /// An uncommitted choice can still commit until its deadline, inclusive of `now == expires`.
    /// </summary>
    internal static bool CanCommit(ulong requested, ulong selected, bool committed, float expires, float now)
        => requested == selected && (committed || now <= expires);
    internal static bool CanSpawn(ulong requested, ulong current, bool committed, bool fox)
        => committed && fox && requested == current;
    /// <summary>
    /// 64-bit FNV-1a hash over each int's four bytes, lowest byte first. With no fields it returns
    /// the offset basis unchanged, and field order changes the result.
    /// </summary>
    internal static ulong Fingerprint(params int[] fields) {
        ulong h = 14695981039346656037;
        foreach (int field in fields) {
            for (int i = 0; i < sizeof(int); i++) {
                h ^= (byte)(field >> (8 * i));
                h *= 1099511628211;
            }
        }
        return h;
    }
}
