/*
 * Keeps co-op peers in sync on Fox state over the Fusion runner's reliable data channel. Tick
 * binds the current runner and resets all static state when the runner stops or changes. Every
 * 0.25 s it also drives a FoxMovement per valid player, prunes stale entries and warns about
 * silent remote peers. Send does nothing until Tick has bound a runner; it then snapshots the
 * local WolfController and sends it to every peer directly (server or shared mode) or to the
 * server. A Harmony prefix routes payloads carrying the Fox magic to Receive, which validates,
 * buffers and applies the state, and on the server relays it onward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AskaWolfPrototype;

// Every peer sends its own Fox state; the server relays validated states to the
// other peers, and each received state is kept in a buffer keyed by its owner.
internal static class FoxCoop
{
    static readonly FoxCoopStateBuffer Buffer = new();
    /// <summary>
    /// Keyed by the player character's Unity instance id, not the network owner; Tick disposes and
    /// drops entries whose character no longer appears.
    /// </summary>
    static readonly Dictionary<int, FoxMovement> Movement = new();
    /// <summary>
    /// Scratch set of instance ids found by the current scan, rebuilt on each Tick pass.
    /// </summary>
    static readonly HashSet<int> Seen = new();
    /// <summary>
    /// Holds owners already warned about missing state, plus keys of the form -sender-1000 so each
    /// sender's malformed-payload warning is logged once.
    /// </summary>
    static readonly HashSet<int> Warned = new();
    /// <summary>
    /// Unscaled time at which a remote owner was first seen without any buffered state.
    /// </summary>
    static readonly Dictionary<int, float> Waiting = new();
    /// <summary>
    /// Reused scratch list, since the dictionaries cannot be changed while they are being
    /// enumerated.
    /// </summary>
    static readonly List<int> Removed = new();
    /// <summary>
    /// Runner the static state belongs to; null means no bound session, and Receive ignores any
    /// other runner.
    /// </summary>
    static Fusion.NetworkRunner? _runner;
    static float _nextSend, _nextScan;
    /// <summary>
    /// Pre-incremented in Send, so the first state sent in a session carries sequence 1.
    /// </summary>
    static uint _sequence;
    static bool _loggedTransportError;

    internal static SSSGame.PlayerManager? Manager;
    static Dictionary<int, (FoxNetState State, float Received)> States => Buffer.Entries;

    internal static SSSGame.PlayerCharacter? Local => SSSGame.PlayerEntity.Instance?.Agent?.GetCharacter();

    /// <summary>
    /// Resolution order: the manager entry for this character, then the local PlayerEntity agent if
    /// it owns the character, then a component on the player or its children, inactive ones
    /// included.
    /// </summary>
    internal static SSSGame.PlayerInteractionAgent? Agent(SSSGame.PlayerCharacter? player)
    {
        if (player == null) return null;
        if (Manager?._players is not null)
            foreach (var item in Manager._players)
                if (item?.playerCharacter == player)
                {
                    var candidate = item.playerInteractionAgent?.TryCast<SSSGame.PlayerInteractionAgent>();
                    if (candidate != null) return candidate;
                }
        var entity = SSSGame.PlayerEntity.Instance?.Agent;
        return entity != null && entity.GetCharacter() == player ? entity
            : player.GetComponent<SSSGame.PlayerInteractionAgent>()
              ?? player.GetComponentInChildren<SSSGame.PlayerInteractionAgent>(true);
    }

    /// <summary>
    /// Lazily yields only entries that have a character and a valid network object.
    /// </summary>
    internal static IEnumerable<SSSGame.PlayerCharacter> Players()
    {
        if (Manager?._players is not null)
            foreach (var item in Manager._players)
                if (item?.playerCharacter != null && item.playerObject != null && item.playerObject.IsValid)
                    yield return item.playerCharacter;
    }

    /// <summary>
    /// True when the character has authority itself, or its valid network object has state or input
    /// authority.
    /// </summary>
    internal static bool MaySimulate(SSSGame.PlayerCharacter? player)
    {
        Fusion.NetworkObject? network = player?.NetworkObject;
        return player != null && (player.HasAuthority || network != null && network.IsValid
            && (network.HasStateAuthority || network.HasInputAuthority));
    }

    /// <summary>
    /// Searches buffered states by network object id rather than owner; age is seconds since
    /// receipt, e.g. received at 10.0 with the clock at 10.3 gives 0.3.
    /// </summary>
    internal static bool TryState(SSSGame.PlayerCharacter? player, out FoxNetState state, out float age)
    {
        state = default;
        age = 0;
        Fusion.NetworkObject? network = player?.NetworkObject;
        if (network == null || !network.IsValid) return false;
        foreach (var item in States.Values)
            if (item.State.ObjectId == network.Id.Raw)
            {
                state = item.State;
                age = UnityEngine.Time.unscaledTime - item.Received;
                return true;
            }
        return false;
    }

    internal static void Tick()
    {
        Fusion.NetworkRunner? runner = Manager?._session?.runner;
        if (runner == null || !runner.IsRunning)
        {
            // _runner is set only while a session is bound, so the clear and Reset run once when a
            // session ends, not on every call.
            if (_runner != null) { Plugin.Behaviour?.ClearPlayers(); Reset(); }
            return;
        }
        // A new runner means a new session, so states and movement from the old one are discarded
        // before binding.
        if (runner != _runner)
        {
            Plugin.Behaviour?.ClearPlayers();
            Reset();
            _runner = runner;
            Plugin.Logger.LogInfo($"Fox co-op session: mode={runner.GameMode}, local player={runner.LocalPlayer.RawEncoded}, protocol=1.");
        }
        // Unscaled time keeps the 0.25 s scan running while the game's time scale is changed.
        if (UnityEngine.Time.unscaledTime < _nextScan) return;
        _nextScan = UnityEngine.Time.unscaledTime + 0.25f;
        Seen.Clear();
        foreach (SSSGame.PlayerCharacter player in Players())
        {
            int key = player.GetInstanceID();
            Seen.Add(key);
            if (!Movement.TryGetValue(key, out FoxMovement? movement)) Movement[key] = movement = new FoxMovement();
            movement.Tick(player);
            // Only Fox characters that this peer may simulate get the simulation profile.
            if (WolfSelection.IsFox(player) && MaySimulate(player)) WolfStats.EnsureSimulationProfile(player);
        }
        Removed.Clear();
        // Each FoxMovement is disposed before its entry is removed.
        foreach (var entry in Movement) if (!Seen.Contains(entry.Key)) { entry.Value.Dispose(); Removed.Add(entry.Key); }
        foreach (int key in Removed) Movement.Remove(key);
        Removed.Clear();
        // Drops buffered states whose owner and object id no longer match a valid player, e.g.
        // after that player's object is replaced.
        foreach (var entry in States)
        {
            int owner = entry.Key; var item = entry.Value;
            if (Find(owner, item.State.ObjectId) == null) Removed.Add(entry.Key);
        }
        foreach (int owner in Removed) States.Remove(owner);
        if (Manager?._players is not null && !runner.IsSinglePlayer)
            foreach (var item in Manager._players)
            {
                if (item?.playerObject == null || !item.playerObject.IsValid || item.reference == runner.LocalPlayer) continue;
                int owner = item.reference.RawEncoded;
                // Once any state from the owner is buffered, its waiting timer is cleared.
                if (States.ContainsKey(owner)) { Waiting.Remove(owner); continue; }
                if (!Waiting.TryGetValue(owner, out float since)) Waiting[owner] = UnityEngine.Time.unscaledTime;
                else if (UnityEngine.Time.unscaledTime - since > 20f && Warned.Add(owner))
                    Plugin.Logger.LogWarning($"Fox co-op: no compatible state from player {owner}. Both players need ASKA Fox 0.6.49; inspect both logs if it is installed.");
            }
    }

    internal static void Send(WolfController local)
    {
        if (_runner == null || !_runner.IsRunning || _runner.IsSinglePlayer || UnityEngine.Time.unscaledTime < _nextSend) return;
        SSSGame.PlayerCharacter? player = Local;
        Fusion.NetworkObject? network = player?.NetworkObject;
        // Sends only when the manager lists this character under the local player reference with
        // its current object id.
        if (network == null || !network.IsValid || Find(_runner.LocalPlayer.RawEncoded, network.Id.Raw) != player) return;
        FoxNetState state = local.Snapshot(player, _runner.LocalPlayer.RawEncoded, network.Id.Raw, ++_sequence);
        // Visible states go out every 0.10 s (ten per second), hidden ones once per second.
        _nextSend = UnityEngine.Time.unscaledTime + (state.Visible ? 0.10f : 1f);
        try
        {
            byte[] bytes = FoxCoopProtocol.Encode(state);
            // The server or a shared-mode peer sends to each other peer itself; clients send to
            // the server, which relays in Receive.
            if (_runner.IsServer || _runner.GameMode == Fusion.GameMode.Shared) Broadcast(bytes, _runner.LocalPlayer.RawEncoded);
            else _runner.SendReliableDataToServer(bytes);
        }
        catch (Exception ex) { TransportError(ex); }
    }

    /// <summary>
    /// Matches owner and object id together, so a stale pair yields null even if the owner is still
    /// present.
    /// </summary>
    static SSSGame.PlayerCharacter? Find(int owner, uint objectId)
    {
        if (Manager?._players is null) return null;
        foreach (var item in Manager._players)
            if (item?.reference.RawEncoded == owner && item.playerObject != null && item.playerObject.IsValid
                && item.playerObject.Id.Raw == objectId) return item.playerCharacter;
        return null;
    }

    /// <summary>
    /// Skips the local player and exceptOwner, so a relayed state is never echoed back to the peer
    /// that sent it.
    /// </summary>
    static void Broadcast(byte[] bytes, int exceptOwner)
    {
        if (Manager?._players is null) return;
        foreach (var item in Manager._players)
            if (item?.playerObject != null && item.playerObject.IsValid && item.reference != _runner!.LocalPlayer
                && item.reference.RawEncoded != exceptOwner) _runner!.SendReliableDataToPlayer(item.reference, bytes);
    }

    static void Receive(Fusion.NetworkRunner? runner, Fusion.PlayerRef sender, byte[] bytes)
    {
        if (runner == null || runner != _runner || !runner.IsRunning) return;
        if (!FoxCoopProtocol.TryDecode(bytes, out FoxNetState state))
        {
            if (Warned.Add(-sender.RawEncoded - 1000)) Plugin.Logger.LogWarning("Fox co-op rejected incompatible or malformed state. Install matching Fox builds on every peer.");
            return;
        }
        // True only on a non-server client outside shared mode when the payload has no sender or
        // comes from the master player, the path server relays take.
        bool trustedSource = !runner.IsServer && runner.GameMode != Fusion.GameMode.Shared
            && (sender.IsNone || sender == Manager?.MasterPlayer?.reference);
        SSSGame.PlayerCharacter? player = Find(state.Owner, state.ObjectId);
        // Drops states for unknown owner and object pairs and any state claiming to be the local
        // player's.
        if (player == null || state.Owner == runner.LocalPlayer.RawEncoded
            || !FoxCoopProtocol.MatchesOwner(sender.RawEncoded, state.Owner,
                state.ObjectId, state.Owner, player.NetworkObject.Id.Raw, trustedSource)) return;
        if (!Buffer.Accept(state, UnityEngine.Time.unscaledTime, out bool firstState)) return;
        WolfSelection.SetIdentity(player, state.Fox, new FoxPalette(state.Coat, state.Eye));
        // firstState from the buffer limits this log to the first accepted state per owner.
        if (firstState) Plugin.Logger.LogInfo(
            $"Fox co-op recognized player {state.Owner}, object {state.ObjectId}: Fox={state.Fox}, coat={state.Coat}, eyes={state.Eye}.");
        // Relays the original bytes unchanged to every other peer.
        if (runner.IsServer) Broadcast(bytes, state.Owner);
    }

    internal static void Reset()
    {
        foreach (FoxMovement movement in Movement.Values) movement.Dispose();
        Movement.Clear();
        // Clearing Warned lets warnings appear again in the next session.
        States.Clear(); Seen.Clear(); Waiting.Clear(); Warned.Clear();
        _runner = null;
        _nextScan = _nextSend = 0;
        _sequence = 0;
        _loggedTransportError = false;
    }

    static void TransportError(Exception ex)
    {
        // Only the first transport error per session is logged; later ones are swallowed silently.
        if (_loggedTransportError) return;
        _loggedTransportError = true;
        Plugin.Logger.LogError("Fox co-op transport error; local gameplay remains active: " + ex);
    }

    [HarmonyLib.HarmonyPatch(typeof(Fusion.NetworkRunner), "Fusion_Simulation_ICallbacks_OnReliableData")]
    static class ReliableData
    {
        // Payloads that do not start with the Fox magic continue to the game.
        static bool Prefix(Fusion.NetworkRunner __instance, Fusion.PlayerRef __0,
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>? __1)
        {
            // Payloads shorter than the magic cannot be Fox data and are left for the game.
            if (__1 is null || __1.Length < FoxCoopProtocol.Magic.Length)
                return true;
            for (int i = 0; i < FoxCoopProtocol.Magic.Length; i++)
                if (__1[i] != FoxCoopProtocol.Magic[i])
                    return true;
            try
            {
                // Payloads with the magic but the wrong size are dropped without decoding.
                if (__1.Length == FoxCoopProtocol.Size)
                    FoxCoop.Receive(__instance, __0, __1.ToArray());
            }
            catch (Exception ex) { FoxCoop.TransportError(ex); }
            // Returning false keeps every magic-prefixed payload away from the game's own handler.
            return false;
        }
    }
}
