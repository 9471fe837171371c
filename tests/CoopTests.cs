/*
 * Drives the fox co-op layer through a simulated Fusion session. Each test builds a NetworkRunner
 * as host, client or shared peer, spawns local and remote player characters, and steps the world.
 * It then checks the runner's Outbox, which holds the packets the plugin sent, and its Received
 * list, which holds payloads passed on to the game's own receivers. Deliver feeds bytes into the
 * runner's reliable-data callback, so the plugin's validation, relaying and saving all run. Packet
 * builds a state and the Int, UInt and Float readers decode sent ones at fixed offsets. Calling
 * Session again replaces the player manager's session, which starts a fresh session mid-test.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text;
using AskaWolfPrototype.Example;
using Fusion;
using SandSailorStudio.Storage;
using SSSGame;
using SSSGame.Combat;
using UnityEngine;
using Xunit;

namespace AskaWolfPrototype.Tests;

public class CoopTests : WorldTest
{
    /// <summary>
    /// Exact warning text; tests count its occurrences to prove it is logged once per sender, not
    /// once per bad packet.
    /// </summary>
    private const string Rejected = "Fox co-op rejected incompatible or malformed state. Install matching Fox builds on every peer.";

    [Fact]
    public void HostSendsTheLocalFoxStateToEveryOtherValidPlayerTenTimesASecondAndOnceWhenHidden()
    {
        var runner = Session(GameMode.Host, server: true);
        // Coat 3 and eye 5 reappear as bytes 10 and 11 of every state this player sends.
        var local = LocalFox(coat: 3, eye: 5);
        Remote(2, 200); Remote(3, 300);
        // Player 4's network object is invalid, so the target list below must hold only players 2
        // and 3.
        Remote(4, 400).NetworkObject.IsValid = false;
        GameWorld.Step(40);
        // A 10-point hit gives the hit field at offset 40 a nonzero value, which must fall in 0.01
        // to 0.3.
        local.OnTakeDamage?.Invoke(new DamageData { result = 10f });
        for (int i = 0; i < 2; i++) { EngineHost.Press(Plugin.FoxPreviewKey.Value); GameWorld.Step(); }
        // Clearing and then waiting for the next send makes the checked packet reflect the state
        // after the hit and key presses.
        runner.Outbox.Clear();
        while (runner.Outbox.Count == 0) GameWorld.Step();

        var fox = GameWorld.FoxVisual(local);
        Assert.Equal(new[] { 2, 3 }, runner.Outbox.Select(p => p.Target.RawEncoded).OrderBy(t => t));
        var b = runner.Outbox[0].Data;
        // Layout checked here and built by Packet: magic 0-7, version 8, flags 9, coat 10, eye 11,
        // clip index 12, owner 16, object id 20, sequence 24, animation 28, playback time 32, yaw
        // 36, hit 40; bytes 13-15 and 44-47 stay zero.
        Assert.Equal(48, b.Length);
        Assert.Equal("ASKAFOX\0", Encoding.ASCII.GetString(b, 0, 8));
        Assert.Equal("wolf_walk", Clip);
        // Flags 3 sets the fox bit (1) and the visible bit (2), and clip index 1 names wolf_walk.
        Assert.Equal(new byte[] { 1, 3, 3, 5, 1 }, b[8..13]); // version, fox and visible, coat, eye, clip
        // Owner 1 and object 100 are the local player's reference and object id; the sequence at
        // 24 is not checked because it depends on how many sends came before.
        Assert.Equal((1, 100u, LocalVisual.Animation), (Int(b, 16), UInt(b, 20), UInt(b, 28)));
        Assert.Equal(LocalVisual.PlaybackTime, Float(b, 32), 4);
        Assert.Equal(fox.transform.eulerAngles.y, Float(b, 36), 3);
        Assert.InRange(Float(b, 40), 0.01f, 0.3f);

        runner.Outbox.Clear();
        // 100 steps of 0.01 s make one second, so at ten sends a second player 2 gets 9 or 10
        // packets depending on where the send timer stood.
        GameWorld.Step(100, 0.01f);
        Assert.InRange(runner.Outbox.Count(p => p.Target.RawEncoded == 2), 9, 10);

        // The toggle key hides the fox; five settling steps come before the count starts.
        EngineHost.Press(Plugin.ToggleKey.Value);
        GameWorld.Step(5);
        runner.Outbox.Clear();
        GameWorld.Step(75);
        var hidden = runner.Outbox.Where(p => p.Target.RawEncoded == 2).ToList();
        // While hidden, sending slows: 75 steps give player 2 exactly two packets, each with flags
        // 1, meaning the fox bit without the visible bit.
        Assert.Equal(2, hidden.Count);
        Assert.All(hidden, p => Assert.Equal(1, p.Data[9]));
    }

    [Fact]
    public void ClientSendsToTheServerAndASharedPeerToEachOtherPlayer()
    {
        var runner = Session(GameMode.Client, server: false);
        LocalFox(coat: 0, eye: 0);
        Remote(2, 200); Remote(3, 300);
        GameWorld.Step(40);
        Assert.NotEmpty(runner.Outbox);
        // A client that is not the server addresses every state to the server with no player
        // target.
        Assert.All(runner.Outbox, p => Assert.True(p.ToServer && p.Target.IsNone));

        // Switching the same runner to Shared drops the server leg, and the peer sends one packet
        // to each other player.
        runner.GameMode = GameMode.Shared;
        runner.Outbox.Clear();
        GameWorld.Step(3);
        Assert.Equal(new[] { 2, 3 }, runner.Outbox.Select(p => p.Target.RawEncoded).OrderBy(t => t));
        Assert.DoesNotContain(runner.Outbox, p => p.ToServer);
    }

    [Fact]
    public void StateFromItsOwnerShowsThatPlayersFoxAndTheServerRelaysIt()
    {
        var runner = Session(GameMode.Host, server: true);
        // The local player here is a human, so only the remote player's fox can appear.
        World.Spawn(World.Definition(GameWorld.HumanDefinitionName));
        var owner = Remote(2, 200); Remote(3, 300);
        GameWorld.Step(5);
        // No state has arrived yet, so player 2 has no fox visual.
        Assert.Null(GameWorld.FoxVisual(owner));
        runner.Outbox.Clear();
        var packet = Packet(2, 200, 1, coat: 2, eye: 4, clip: "fox_sit", time: 0.4f, yaw: 90f);
        // Receive time is recorded because the remote clip's playback time advances by the time
        // elapsed since arrival.
        float received = Time.unscaledTime;
        Deliver(runner, 2, packet);
        GameWorld.Step(10);

        var fox = GameWorld.FoxVisual(owner);
        // The fox is shown and the player's human body is hidden.
        Assert.True(fox.activeInHierarchy && GameWorld.HumanHidden(owner));
        // The received coat and eye are written into player 2's save record, as Saved reads them
        // back.
        Assert.Equal((true, 2, 4), Saved(owner));
        // The eye index chooses the texture on the second material slot of the fox mesh.
        var eyes = fox.GetComponent<SkinnedMeshRenderer>().sharedMaterials[1].GetTexture("_BaseMap") as Texture2D;
        Assert.Equal(new Color(0.650f, 0.710f, 0.750f), eyes.GetPixel(0, 0));
        var visual = RemoteVisual(owner);
        Assert.Equal("fox_sit", visual.ClipName);
        // Elapsed time is capped at 0.3 s; for example, 0.5 s after arrival the clip stands at 0.4
        // + 0.3 = 0.7.
        Assert.Equal(0.4f + Mathf.Min(Time.unscaledTime - received, 0.3f), visual.PlaybackTime, 3);
        Assert.Equal(90f, fox.transform.eulerAngles.y, 2);
        Assert.Contains("Fox co-op recognized player 2, object 200: Fox=True, coat=2, eyes=4.", Logged);
        // The host relays the unchanged bytes once, only to player 3, never back to the sender.
        Assert.Equal(new[] { (3, packet) }, runner.Outbox.Where(p => p.Data.SequenceEqual(packet)).Select(p => (p.Target.RawEncoded, p.Data)));

        // A new session drops remote state: player 2's fox is removed and the human body shown
        // again.
        Session(GameMode.Host, server: true);
        GameWorld.Step(2);
        Assert.Null(GameWorld.FoxVisual(owner));
        Assert.False(GameWorld.HumanHidden(owner));
    }

    [Fact]
    public void MalformedStatesAreRefusedAndWarnedOncePerSender()
    {
        var runner = Session(GameMode.Host, server: true);
        World.Spawn(World.Definition(GameWorld.HumanDefinitionName));
        var owner = Remote(2, 200); Remote(3, 300);
        GameWorld.Step(2);
        // Each faulty packet gets a newer sequence, so its refusal comes from the fault, not from
        // being stale.
        uint sequence = 0;
        // Version, an unknown flag bit, coat, eye and clip out of their lists, padding, time, yaw and hit out of range.
        var faults = new Action<byte[]>[]
        {
            b => b[8] = 2, b => b[9] = 7, b => b[10] = 6, b => b[11] = 6, b => b[12] = (byte)FoxCoopProtocol.Clips.Length,
            b => b[13] = 1, b => b[47] = 1, b => Write(b, 32, 120.5f), b => Write(b, 32, float.NaN), b => Write(b, 36, -1f),
            b => Write(b, 36, float.PositiveInfinity), b => Write(b, 40, 0.71f),
        };
        // Each fault is applied alone to an otherwise valid packet; the valid defaults (time 0.2,
        // yaw 45, hit 0.7) bound the refused values from the other side.
        foreach (var fault in faults)
        {
            var packet = Packet(2, 200, ++sequence);
            fault(packet);
            Deliver(runner, 2, packet);
        }
        // A 47-byte packet, one short of the fixed length.
        Deliver(runner, 2, Packet(2, 200, ++sequence)[..47]);
        // Player 3 sends only an unknown flag bit, which earns that sender its own single warning.
        Deliver(runner, 3, Packet(3, 300, 1, flags: 4));
        GameWorld.Step(5);

        Assert.Null(GameWorld.FoxVisual(owner));
        Assert.False(Saved(owner).Fox);
        // Two warnings in all: one for the thirteen bad packets from player 2 and one from player
        // 3.
        Assert.Equal(2, Logged.Count(line => line == Rejected));
        // Fox packets, refused or not, are never handed on to the game's own receivers.
        Assert.Empty(runner.Received);
    }

    [Fact]
    public void StatesForUnknownOrLocalPlayersFromOthersOrNotNewerAreIgnored()
    {
        var runner = Session(GameMode.Host, server: true);
        var local = World.Spawn(World.Definition(GameWorld.HumanDefinitionName));
        var owner = Remote(2, 200); Remote(3, 300);
        GameWorld.Step(2);
        // Object 999 does not match player 2's object 200.
        Deliver(runner, 2, Packet(2, 999, 1));
        // A state claiming the local player is never applied, even from the local reference.
        Deliver(runner, 1, Packet(1, 100, 1));
        // On the host, only the owner may send its own state; player 3 speaking for player 2 is
        // ignored.
        Deliver(runner, 3, Packet(2, 200, 1));
        GameWorld.Step(5);
        Assert.False(Saved(local).Fox);
        Assert.False(Saved(owner).Fox);
        Assert.Null(GameWorld.FoxVisual(owner));

        // Sequence 5 is applied; a repeated 5 and an older 4 are ignored, so coat stays 1 until
        // sequence 6 arrives.
        Deliver(runner, 2, Packet(2, 200, 5, coat: 1));
        Deliver(runner, 2, Packet(2, 200, 5, coat: 2));
        Deliver(runner, 2, Packet(2, 200, 4, coat: 3));
        Assert.Equal((true, 1, 1), Saved(owner));
        Deliver(runner, 2, Packet(2, 200, 6, coat: 4));
        Assert.Equal((true, 4, 1), Saved(owner));

        // A client takes another player's state only as the server (the master player) relays it.
        runner = Session(GameMode.Client, server: false);
        // Reference 3 becomes the master player, the only peer besides the owner a client accepts
        // another player's state from.
        World.Manager.MasterPlayer = World.Manager._players.First(p => p.reference.RawEncoded == 3);
        GameWorld.Step();
        // Sequence 1 is accepted after 6 was seen, so sequence tracking starts again with the new
        // session.
        Deliver(runner, 2, Packet(2, 200, 1, coat: 5));
        Assert.Equal((true, 5, 1), Saved(owner));
        // Player 4 is neither owner nor master, so its state is ignored.
        Deliver(runner, 4, Packet(2, 200, 2, coat: 2));
        Assert.Equal((true, 5, 1), Saved(owner));
        Deliver(runner, 3, Packet(2, 200, 3, coat: 3));
        Assert.Equal((true, 3, 1), Saved(owner));
        // A client never relays another player's state onward.
        Assert.DoesNotContain(runner.Outbox, p => UInt(p.Data, 20) == 200);
    }

    [Fact]
    public void OtherPayloadsPassToTheirOwnReceivers()
    {
        var runner = Session(GameMode.Host, server: true);
        World.Spawn(World.Definition(GameWorld.HumanDefinitionName));
        Remote(2, 200);
        var obj = new GameObject("Outlet");
        World.Objects.Add(obj);
        var outlet = obj.AddComponent<VillagerOutlet>();
        outlet.Object = obj.AddComponent<NetworkObject>();
        outlet.Object.Id = new NetworkId(500); outlet.Object.HasStateAuthority = true;
        // The outlet is a networked object with id 500 under this peer's state authority, the
        // target of the request below.
        GameWorld.Step(100); // the villagers' lookup of outlets is renewed every 3 s

        // A payload without a fox header must reach the game's receivers unchanged.
        var game = Encoding.ASCII.GetBytes("ASKA-game-payload");
        Deliver(runner, 2, game);
        // A 56-byte message with another header: version 1, kind 1 (request), object 500 at offset
        // 16 and value 9 at offset 20.
        var request = new byte[56];
        Encoding.ASCII.GetBytes("ASKAFXN\0").CopyTo(request, 0);
        request[8] = 1; request[9] = 1; // version, kind: request
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(16), 500);
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(20), 9);
        runner.Outbox.Clear();
        Deliver(runner, 2, request);

        Assert.Equal(game, runner.Received.Single().Data);
        // The reply goes only to sender 2, with kind 2 and the same value 9 echoed at offset 20.
        var ack = runner.Outbox.Single();
        Assert.Equal((2, "ASKAFXN\0", (byte)2, 9u), (ack.Target.RawEncoded, Encoding.ASCII.GetString(ack.Data, 0, 8), ack.Data[9], UInt(ack.Data, 20)));
        // Neither payload is mistaken for malformed fox state.
        Assert.DoesNotContain(Rejected, Logged);
    }

    private NetworkRunner Session(GameMode mode, bool server, int local = 1)
    {
        var obj = new GameObject("Runner");
        World.Objects.Add(obj);
        var runner = obj.AddComponent<NetworkRunner>();
        runner.IsRunning = true; runner.GameMode = mode; runner.IsServer = server; runner.LocalPlayer = new PlayerRef(local);
        // Replacing the manager's session makes the plugin use this runner; earlier runner objects
        // stay in World.Objects.
        World.Manager._session = new PlayerManager.NetworkSession { runner = runner };
        return runner;
    }

    /// <summary>The local player, spawned as a fox and given its saved colours as a save load does.</summary>
    private PlayerCharacter LocalFox(int coat, int eye)
    {
        var player = World.Spawn(World.Definition(GameWorld.FoxDefinitionName));
        var record = new DataObject();
        record.AddElement(WolfSelection.FoxSaveKey, true);
        record.AddElement(FoxCustomization.CoatKey, coat);
        record.AddElement(FoxCustomization.EyeKey, eye);
        player.Deserialize(record);
        return player;
    }

    /// <summary>
    /// A non-local human with the given player reference and object id; it shows a fox only from
    /// received state.
    /// </summary>
    private PlayerCharacter Remote(int reference, uint objectId) =>
        World.Spawn(World.Definition(GameWorld.HumanDefinitionName), false, reference, objectId);

    /// <summary>
    /// Calls the runner's reliable-data callback directly, as a packet arriving from the sender
    /// would.
    /// </summary>
    private static void Deliver(NetworkRunner runner, int sender, byte[] data) =>
        runner.Fusion_Simulation_ICallbacks_OnReliableData(new PlayerRef(sender), data);

    /// <summary>A state laid out as the protocol documents it: 48 bytes, little-endian.</summary>
    private static byte[] Packet(int owner, uint objectId, uint sequence, byte flags = 3, int coat = 1, int eye = 1,
        string clip = "wolf_walk", uint animation = 1, float time = 0.2f, float yaw = 45f, float hit = 0.7f)
    {
        var b = new byte[48];
        Encoding.ASCII.GetBytes("ASKAFOX\0").CopyTo(b, 0);
        // A clip name missing from FoxCoopProtocol.Clips gives index -1, which the byte cast turns
        // into 255.
        b[8] = 1; b[9] = flags; b[10] = (byte)coat; b[11] = (byte)eye; b[12] = (byte)Array.IndexOf(FoxCoopProtocol.Clips, clip);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(16), owner);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(20), objectId);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(24), sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(28), animation);
        BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(32), time);
        BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(36), yaw);
        BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(40), hit);
        return b;
    }

    /// <summary>The fox identity the game saves for a player (through the patched Serialize).</summary>
    private static (bool Fox, int Coat, int Eye) Saved(PlayerCharacter player)
    {
        var record = player.Serialize();
        // A missing coat or eye key reads as -1 and a missing fox key as false, so an unsaved
        // player reads (false, -1, -1).
        int Value(string key) => record.TryGetElement(key, out var e) ? ((DataElementInt)e).value : -1;
        return (record.TryGetElement(WolfSelection.FoxSaveKey, out var fox) && ((DataElementBool)fox).value,
            Value(FoxCustomization.CoatKey), Value(FoxCustomization.EyeKey));
    }

    /// <summary>The fox visual of a remote player's controller (the behaviour keeps them privately).</summary>
    private static WolfVisual RemoteVisual(PlayerCharacter player)
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        // Reads private fields by name: the behaviour's remote controllers keyed by character
        // instance id, then that controller's visual.
        var remotes = (IDictionary)typeof(WolfBehaviour).GetField("_remotes", Private).GetValue(Plugin.Behaviour);
        return (WolfVisual)typeof(WolfController).GetField("_visual", Private).GetValue(remotes[player.GetInstanceID()]);
    }

    private static void Write(byte[] b, int at, float value) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(at), value);
    private static int Int(byte[] b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at));
    private static uint UInt(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
    /// <summary>
    /// Reads the raw 32 bits as an int and reinterprets them, so NaN and infinity survive intact.
    /// </summary>
    private static float Float(byte[] b, int at) => BitConverter.Int32BitsToSingle(Int(b, at));
}
