/*
 * Drives the fox villager feature through the game's own entry points (recruit menu, villager
 * outlet, villager save data, animator states and the network runner's reliable data callback) and
 * reads the results back from FoxVillagers.Summons, FoxVillagers.Foxes, the log and the runner's
 * outbox. Each fact builds its scene with the helpers at the bottom, then advances time with
 * GameWorld.Step, where Step(n, dt) runs n frames of dt seconds. Multiplayer cases swap a fake
 * NetworkRunner into the player manager's session and feed it encoded FoxNpcPacket bytes. Packets
 * the runner sends are decoded again to compare fields.
 */
using System.Collections.Generic;
using System.Linq;
using AskaWolfPrototype.Example;
using Fusion;
using SandSailorStudio.Inventory;
using SandSailorStudio.Storage;
using SSSGame;
using SSSGame.AI;
using SSSGame.Combat;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using Kind = AskaWolfPrototype.FoxNpcPacketKind;

namespace AskaWolfPrototype.Tests;

/// <summary>
/// Objects made through Make without a parent go into World.Objects, as does the spawned villager,
/// so the world base class can keep track of everything a fact builds.
/// </summary>
public class FoxVillagerTests : WorldTest
{
    /// <summary>
    /// The recruit most facts summon. Its fingerprint is the Candidate that summons, requests and
    /// acks carry.
    /// </summary>
    private static readonly Villager.DescriptionData Recruit = new() { definitionID = 3, nameID = 17, perks = new() { perk_0 = 5 } };
    /// <summary>
    /// Differs from Recruit in definitionID and nameID, so the facts can show that a summon
    /// recorded for Recruit is dropped when Other arrives instead.
    /// </summary>
    private static readonly Villager.DescriptionData Other = new() { definitionID = 4, nameID = 9 };

    // ---------------------------------------------------------------- recruit option

    [Fact]
    public void HostConfirmWithMakeFoxRecordsTheSummonAndRunsTheGamesConfirm()
    {
        // With authority the menu confirms locally, without the host round trip used in
        // ClientConfirmAsksTheHostAndConfirmsOnlyOnTheMatchingAck.
        var outlet = Outlet(authority: true);
        var menu = Menu(outlet);
        menu.OnSetup();
        Assert.Equal("Make fox", Option(menu).GetComponentInChildren<TextMeshProUGUI>().text);
        Assert.Contains("Eye of Odin: Make fox option added to recruit confirmation.", Logged);

        Option(menu).isOn = true;
        menu._OnConfirmButtonPressed();
        Assert.Equal(1, menu.confirmed);
        var summon = FoxVillagers.Summons[outlet.GetInstanceID()];
        // Right after the confirm the summon holds Recruit's fingerprint and Fox=true but is not
        // yet Committed. In the recruiting facts it only becomes a fox spawn after
        // Rpc_SetUpcomingVillagerData delivers the matching recruit.
        Assert.Equal((FoxVillagers.Fingerprint(Recruit), true, false), (summon.Candidate, summon.Fox, summon.Committed));
        menu.OnClosed();
        // Closing the menu must remove the added toggle, so a later OnSetup adds exactly one
        // option again.
        Assert.Null(Option(menu));
    }

    [Fact]
    public void ClientConfirmAsksTheHostAndConfirmsOnlyOnTheMatchingAck()
    {
        // The client's outlet is owned by player 1, so confirming cannot run locally and must go
        // through a request to the host.
        var menu = ClientMenu(out var runner);
        menu._OnConfirmButtonPressed();
        // The second press while a request is pending must not send again; the Single assertion
        // below requires exactly one outgoing message.
        menu._OnConfirmButtonPressed();
        var sent = Assert.Single(runner.Outbox);
        Assert.True(sent.ToServer);
        var request = Packets(runner).Single();
        // The request names outlet 600, the recruit's fingerprint, the fox choice and owner 1,
        // which is the outlet's state authority set in Outlet.
        Assert.Equal((Kind.Request, 600u, FoxVillagers.Fingerprint(Recruit), true, 1), (request.Kind, request.ObjectId, request.Candidate, request.Fox, request.Owner));
        Assert.Equal((0, "Confirming recruit..."), (menu.confirmed, menu.deniedMessageText.text));

        // An ack whose serial is one above the request's does not match the pending request, so
        // nothing is confirmed. Only the ack with the same serial releases the game's confirm.
        Deliver(runner, 1, request with { Kind = Kind.Ack, Serial = request.Serial + 1 });
        Assert.Equal(0, menu.confirmed);
        Deliver(runner, 1, request with { Kind = Kind.Ack });
        Assert.Equal(1, menu.confirmed);
    }

    // ---------------------------------------------------------------- recruiting

    [Fact]
    public void CommittedSummonMakesTheSpawnedVillagerAFoxInItsColours()
    {
        var outlet = Outlet(authority: true);
        Summon(outlet, Recruit);
        // Delivering the same recruit that was summoned commits the summon and picks its colours,
        // which are read back before the spawn consumes the summon.
        outlet.Rpc_SetUpcomingVillagerData(Recruit);
        var colors = FoxVillagers.Summons[outlet.GetInstanceID()].Colors;
        outlet.SpawnVillager();
        // The spawned villager keeps the summon's colours, and the summon entry is removed once it
        // has been used.
        Assert.Equal(colors, FoxVillagers.Foxes[Spawned().GetInstanceID()].Colors);
        Assert.Contains($"Fox villager registered: Villager, coat={colors.Coat}, eyes={colors.Eye}; native recruit stats/perks retained.", Logged);
        Assert.Empty(FoxVillagers.Summons);
    }

    [Fact]
    public void SummonForAnotherRecruitOrPastFifteenSecondsIsDropped()
    {
        var outlet = Outlet(authority: true);
        Summon(outlet, Recruit);
        // A different recruit arriving at the outlet drops the pending summon at once.
        outlet.Rpc_SetUpcomingVillagerData(Other);
        Assert.Empty(FoxVillagers.Summons);

        Summon(outlet, Recruit);
        // Sixteen frames of one second each is 16 s, past the fifteen-second limit, so the later
        // matching recruit no longer turns the spawn into a fox.
        GameWorld.Step(16, 1f);
        outlet.Rpc_SetUpcomingVillagerData(Recruit);
        outlet.SpawnVillager();
        // Spawned is still called so the plain villager is kept with the world.
        Spawned();
        Assert.Empty(FoxVillagers.Foxes);
    }

    // ---------------------------------------------------------------- saving

    [Fact]
    public void FoxVillagerIsSavedAndLoadedWithItsColoursAlsoAsALostVillager()
    {
        var fox = Villager(500);
        // FoxSave writes the fox flag and palette the way FoxVillagers.Write does, so this
        // villager loads as fox colours 2 and 3.
        fox.Deserialize(FoxSave(new FoxPalette(2, 3)));
        var saved = fox.Serialize();
        var lost = fox.SerializeAsLostVillager();
        // The save holds FoxVillagers.Key as a boolean element set to true.
        Assert.True(saved.TryGetElement(FoxVillagers.Key, out var flag) && flag.TryCast<DataElementBool>().value);

        var loaded = Villager(501);
        loaded.Deserialize(saved);
        var recalled = Villager(502);
        // The lost-villager path must carry the colours as well, so a recalled villager is a fox
        // again.
        recalled.DeserializeFromLostVillager(lost);
        Assert.Equal(new FoxPalette(2, 3), FoxVillagers.Foxes[loaded.GetInstanceID()].Colors);
        Assert.Equal(new FoxPalette(2, 3), FoxVillagers.Foxes[recalled.GetInstanceID()].Colors);

        // Loading data without the key unregisters the villager, and its next save no longer
        // writes the key.
        loaded.Deserialize(new DataObject());
        Assert.False(FoxVillagers.Foxes.ContainsKey(loaded.GetInstanceID()));
        Assert.False(loaded.Serialize().TryGetElement(FoxVillagers.Key, out _));
    }

    [Fact]
    public void PendingFoxSummonOfAnOutletSurvivesSaveAndLoad()
    {
        var outlet = Outlet(authority: true);
        Summon(outlet, Recruit);
        outlet.Rpc_SetUpcomingVillagerData(Recruit);
        // The colours are read after the commit, so the check below shows that the same palette
        // survives the outlet's Serialize/Deserialize into a fresh outlet.
        var colors = FoxVillagers.Summons[outlet.GetInstanceID()].Colors;

        var loaded = Outlet(authority: true);
        loaded.Deserialize(outlet.Serialize());
        loaded.SpawnVillager();
        Assert.Equal(colors, FoxVillagers.Foxes[Spawned().GetInstanceID()].Colors);
    }

    // ---------------------------------------------------------------- showing

    [Fact]
    public void RegisteredVillagerIsShownAsAFoxInItsColoursWithItsMarkersPortraitAndSpeed()
    {
        var villager = ShownFox(new FoxPalette(2, 3));
        var fox = FoxOf(villager);
        Assert.True(fox.activeInHierarchy);
        // Material slot 1 of the fox mesh carries the eye texture; palette eye 3 is expected to
        // give this pixel colour.
        var eyes = (Texture2D)fox.GetComponent<SkinnedMeshRenderer>().sharedMaterials[1].GetTexture("_BaseMap");
        Assert.Equal(new Color(0.360f, 0.180f, 0.080f), eyes.GetPixel(0, 0));
        // Every renderer under the human geometry, including inactive ones, is hidden with
        // forceRenderingOff instead of being disabled.
        Assert.All(villager.Geometry.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
        // The marker sits its authored 0.3 m above the higher of the fox's mouth + 0.65 and the villager + 1.25.
        Assert.Equal(1.55f, villager.workstationMarker.transform.position.y, 3);
        // The log reports one anchor and the 1.25 m villager base height. The game's own marker
        // showing stays as it was (False).
        Assert.Contains("Fox villager markers: Astrid 500, anchors=1, base height=1.25m, native show=False.", Logged);
        Assert.Equal("AskaWolfPrototype_FoxPortrait", villager.Portrait.name);
        // Only the villager's own controller, and only where this peer has authority, is sped up.
        var mount = Make<CreatureController>("Mount", villager.transform);
        mount.Object = villager.NetworkObject;
        mount.movementSpeed = 4f;
        // 4.6 against the base 4 is a 15% raise, applied only to villager.Controller.
        Assert.Equal((4.6f, 4f), (Speed(villager), mount._GetMovementSpeed()));
        villager.NetworkObject.HasStateAuthority = false;
        // Once the peer loses state authority the speed is back to the base 4.
        Assert.Equal(4f, Speed(villager));
    }

    [Fact]
    public void FoxPlaysTheVillagersMovementToolStatesAttacksAndHits()
    {
        var villager = ShownFox(new FoxPalette(0, 0));
        Assert.Equal("wolf_idle", Clip(villager));
        // Ten frames of 0.1 m each move the villager 1 m, which must read as a trot. Ten still
        // frames afterwards return it to idle.
        for (int i = 0; i < 10; i++) { villager.transform.position += Vector3.forward * 0.1f; GameWorld.Step(); }
        Assert.Equal("wolf_trot", Clip(villager));
        GameWorld.Step(10);
        Assert.Equal("wolf_idle", Clip(villager));

        State(villager, "Actions.Chop.Chop Side 1H");
        GameWorld.Step();
        Assert.Equal("fox_chop_side", Clip(villager));
        // The default state clears the chop, so the clip that follows comes from the melee swing
        // event and not from the animator.
        villager.Geometry.Animator.SetLayerState(0, default);

        villager.GetMeleeManager().OnBeginDamageSwing?.Invoke(new MeleeManager.MeleeWeapon());
        GameWorld.Step();
        Assert.Equal("wolf_attack1", Clip(villager));
        villager.OnTakeDamage?.Invoke(new DamageData());
        GameWorld.Step();
        Assert.Equal("fox_hit", Clip(villager));
        // Thirty-one frames after the hit the reaction has ended and the fox idles again.
        GameWorld.Step(31);
        Assert.Equal("wolf_idle", Clip(villager));
        Assert.Contains("Fox villager animation: Astrid 500 -> fox_hit", Logged);
    }

    [Fact]
    public void FoxFollowsTheVillagersGatheringAndTreatmentSessions()
    {
        var villager = ShownFox(new FoxPalette(0, 0));
        var bush = Make<GatherInteraction>("Berry bush");
        bush.gatherableItem = new ItemInfo { name = "Item_Food_Berries" };
        // An active gather session on a berry bush is expected to raise the fox into its gather
        // pose.
        var gather = new VillagerGatherInteractionConfig.VillagerGatherInteractionSession { SessionState = InteractionSessionState.Active, _startedAction = "Gather", GatherInteraction = bush };
        villager._interactionSession = gather;
        // Reading the session back through GetInteractionSession is how the fox side is expected
        // to learn of it.
        villager.GetInteractionSession();
        GameWorld.Step();
        Assert.Equal("fox_gather_raised", Clip(villager));
        // Clearing the same session object ends the pose on the next frame.
        villager.ClearInteractionSession(gather);
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip(villager));

        // A craft tool comes back to the fox after a pause in the craft longer than its lease.
        var display = Make<CraftInteractionDisplay>("Craft display");
        var tool = Make<MeshRenderer>("Chisel", villager.transform);
        display._leftHandDisplayObj = tool.gameObject;
        display.BeginCraftingSequence(new InteractionSession { Agent = villager, SessionState = InteractionSessionState.Active });
        // Craft, a ten-frame pause in Idle, then Craft again. The test expects the fox back in the
        // craft clip and the chisel shown afterwards.
        foreach (var craft in new[] { "Actions.Crafting.Craft", "Idle", "Actions.Crafting.Craft" })
        {
            State(villager, craft);
            GameWorld.Step(10);
        }
        Assert.Equal("fox_craft_work", Clip(villager));
        Assert.False(tool.forceRenderingOff);

        var bed = Make<HealInteraction>("Bed");
        bed.healOutlet = Make<HealOutlet>("Heal outlet");
        bed.healOutlet.healInteraction_Wounded = bed;
        // The started action has to match the config's restActionName for the heal session to
        // count as the villager resting.
        villager.Geometry._startedActions.Add("Treated");
        var config = new VillagerHealInteractionConfig { restActionName = "Treated" };
        new VillagerHealInteractionConfig.VillagerHealInteractionSession
        { _villager = villager, Agent = villager, Interaction = bed, SessionState = InteractionSessionState.Occupied, Config = config }.Start();
        GameWorld.Step();
        Assert.Equal("fox_lie_down", Clip(villager));
        // Lying down lasts under 31 frames, after which the fox is expected to sleep.
        GameWorld.Step(31);
        Assert.Equal("fox_sleep", Clip(villager));
        Object.Destroy(config); Object.Destroy(bush.gatherableItem);
    }

    [Fact]
    public void HumanLookComesBackWhenDisabledHiddenFailedOrGone()
    {
        var villager = ShownFox(new FoxPalette(1, 1));
        // A tool copied onto the fox before a renderer scan shows again with the human.
        var hand = villager.grabbingHand = Make<Transform>("Hand", villager.Geometry.transform, 1f);
        var axe = Make<MeshRenderer>("Axe", hand);
        // The mesh gets non-empty bounds, which the plug-in may need to treat the axe as a visible
        // tool.
        axe.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
        var point = new EquipPoint { handle = hand };
        var tool = new EquipmentItem { count = 1, equipped = true, equippedObject = axe.gameObject };
        tool.activePoints.Add(point);
        point.currentItem = tool;
        (villager.Equipment = villager.gameObject.AddComponent<EquipmentManager>()).equipPoints.Add(point);
        // Forty frames are enough for the renderer scan to find the equipped axe and hide it.
        GameWorld.Step(40);
        Assert.True(axe.forceRenderingOff);
        // Set is a helper of the world base class. Disabling the plug-in must restore the human at
        // once: fox gone, renderers and marker back, base speed and no portrait.
        Set(Plugin.Enabled, false);
        GameWorld.Step();
        AssertHuman(villager);
        Assert.Equal((4f, null), (Speed(villager), villager.Portrait));

        Plugin.Enabled.Value = true;
        GameWorld.Step();
        Assert.NotNull(FoxOf(villager));
        // Deactivating and reactivating the villager must leave it human straight after
        // SetActive(true), before any further step.
        villager.gameObject.SetActive(false);
        GameWorld.Step();
        villager.gameObject.SetActive(true);
        AssertHuman(villager);

        GameWorld.Step();
        // A lost fox is rebuilt with the human body hidden again at once.
        Object.Destroy(FoxOf(villager));
        // Two frames let the plug-in notice the missing fox and build a new one.
        GameWorld.Step(2);
        Assert.All(villager.Geometry.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
        // A fox rig that cannot be built again makes the rebuild of a lost fox fail.
        WolfVisual.SessionFailed = true;
        try { Object.Destroy(FoxOf(villager)); GameWorld.Step(2); }
        finally { WolfVisual.SessionFailed = false; }
        AssertHuman(villager);
        Assert.Equal((4f, null), (Speed(villager), villager.Portrait));
        Assert.Contains(Logged, line => line.StartsWith("Fox villager visual failed; native appearance restored"));

        Object.Destroy(villager.gameObject);
        // Destroying the villager object must remove its registration.
        GameWorld.Step();
        Assert.Empty(FoxVillagers.Foxes);
    }

    [Fact]
    public void MarkerDiagnosticsLogEachChangeOfAVillagersMarkersOnce()
    {
        var villager = ShownFox(new FoxPalette(0, 0));
        // Villagers are looked at every three seconds.
        GameWorld.Step(100);
        var before = Diagnostics().ToList();
        Assert.Equal("fox=True; show=False", before.Last());
        villager._showMarker = true;
        GameWorld.Step(200);
        // Exactly one new line must appear after the marker flag changes: the old lines plus
        // "show=True".
        Assert.Equal(before.Append("fox=True; show=True"), Diagnostics());
    }

    // ---------------------------------------------------------------- sharing

    [Fact]
    public void HostSendsFoxVillagerStatesFiveTimesASecondAndItsOutletsSummonEachSecond()
    {
        var runner = Session(server: true, local: 1);
        // Player 2 is the only remote peer, so every message goes to target 2.
        Player(2);
        Villager(500).Deserialize(FoxSave(new FoxPalette(2, 3)));
        var outlet = Outlet(authority: true);
        Summon(outlet, Recruit);
        outlet.Rpc_SetUpcomingVillagerData(Recruit);
        var summon = FoxVillagers.Summons[outlet.GetInstanceID()];

        // Five 0.2 s frames and one 0.1 s frame make 1.1 s. Villager states go out with serials 1
        // to 5 and the outlet state once.
        GameWorld.Step(5, 0.2f);
        GameWorld.Step(1, 0.1f);
        // Every encoded packet is expected to be 56 bytes long.
        Assert.All(runner.Outbox, o => Assert.Equal((2, 56), (o.Target.RawEncoded, o.Data.Length)));
        var sent = Packets(runner);
        Assert.Equal(Enumerable.Range(1, 5).Select(i => (500u, (uint)i, true, (byte)2, (byte)3, "wolf_idle", 1)),
            sent.Where(p => p.Kind == Kind.Villager).Select(p => (p.ObjectId, p.Serial, p.Fox, p.Coat, p.Eye, FoxCoopProtocol.Clips[p.Clip], p.Owner)));
        var state = Assert.Single(sent, p => p.Kind == Kind.Outlet);
        // The outlet state carries serial 5 together with the committed summon's candidate, fox
        // flag and colours.
        Assert.Equal((600u, 5u, summon.Candidate, true, summon.Colors), (state.ObjectId, state.Serial, state.Candidate, state.Fox, new FoxPalette(state.Coat, state.Eye)));
    }

    [Fact]
    public void ClientRegistersTheSharedFoxFollowsItForThreeSecondsAndTakesTheOutletsSummon()
    {
        var runner = Session(server: false, local: 2);
        var villager = Villager(500, authority: false);
        var outlet = Outlet(authority: false);
        // One three-second frame lets the plug-in find the villager and outlet before packets name
        // them by network id 500 and 600.
        Scan();
        // A villager state from the host (player 1) with colours 4 and 5, the chop clip at time
        // 0.5 and yaw 90.
        Deliver(runner, 1, new FoxNpcPacket(Kind.Villager, 500, 1, 0, true, 4, 5, FoxCoopProtocol.ClipId("fox_chop_side"), 7, 0.5f, 90f, 1));
        Deliver(runner, 1, new FoxNpcPacket(Kind.Outlet, 600, 5, 77, true, 1, 2, 0, 0, 0f, 0f, 1));
        GameWorld.Step();
        Assert.Equal(new FoxPalette(4, 5), FoxVillagers.Foxes[villager.GetInstanceID()].Colors);
        var shown = FoxVillagers.Foxes[villager.GetInstanceID()].Visual.Snapshot(500, 1, 1);
        // After one step the clip time is the received 0.5 advanced by 1/30, compared within the
        // Close tolerances.
        Assert.Equal(("fox_chop_side", 0.5f + 1f / 30f, 90f), (FoxCoopProtocol.Clips[shown.Clip], shown.Time, shown.Yaw), Close);
        var summon = FoxVillagers.Summons[outlet.GetInstanceID()];
        Assert.Equal((77ul, true, true, new FoxPalette(1, 2)), (summon.Candidate, summon.Fox, summon.Committed, summon.Colors));
        // The client neither answers nor relays, and the fox packets are not handed on to the
        // game's own receive queue.
        Assert.Empty(runner.Outbox);
        Assert.Empty(runner.Received);

        // An outlet state with Fox=false and a higher serial clears the summon.
        Deliver(runner, 1, new FoxNpcPacket(Kind.Outlet, 600, 10, 0, false, 0, 0, 0, 0, 0f, 0f, 1));
        Assert.Empty(FoxVillagers.Summons);
        // A shared state is followed for three seconds; then the fox moves on its own.
        GameWorld.Step(87);
        Assert.Equal("fox_chop_side", Clip(villager));
        GameWorld.Step(3);
        Assert.Equal("wolf_idle", Clip(villager));
    }

    [Fact]
    public void HostRelaysAcceptedStatesToTheOtherPlayersOnly()
    {
        var runner = Session(server: true, local: 1);
        Player(2); Player(3);
        var villager = Villager(500, authority: false, owner: 2);
        Scan();
        // The outbox is emptied so the single message below can only be the relay.
        runner.Outbox.Clear();
        var state = new FoxNpcPacket(Kind.Villager, 500, 1, 0, true, 1, 1, 0, 1, 0f, 0f, 2);
        // The sender is player 2, which owns villager 500, so the host accepts the state and
        // registers the fox.
        Deliver(runner, 2, state);
        var relayed = Assert.Single(runner.Outbox);
        // The relay goes to player 3 only, never back to the sender, and carries the same bytes.
        Assert.Equal(3, relayed.Target.RawEncoded);
        Assert.Equal(FoxVillagerProtocol.Encode(state), relayed.Data);
        Assert.True(FoxVillagers.Foxes.ContainsKey(villager.GetInstanceID()));
    }

    [Fact]
    public void HostAnswersTheRequestOfANearbyLivingPlayerOnlyWithAnAck()
    {
        var runner = Session(server: true, local: 1);
        var player = Player(2);
        var outlet = Outlet(authority: true);
        Scan();
        // A request from player 2, who stands at the origin with the outlet, asking for colours 4
        // and 1.
        var request = new FoxNpcPacket(Kind.Request, 600, 9, FoxVillagers.Fingerprint(Recruit), true, 4, 1, 0, 0, 0f, 0f, 1);
        Deliver(runner, 2, request);
        var ack = Assert.Single(runner.Outbox);
        Assert.Equal(2, ack.Target.RawEncoded);
        // The ack is the request with only Kind changed, so the client can match it by serial.
        Assert.Equal(FoxVillagerProtocol.Encode(request with { Kind = Kind.Ack }), ack.Data);
        Assert.Equal(new FoxPalette(4, 1), FoxVillagers.Summons[outlet.GetInstanceID()].Colors);

        FoxVillagers.Summons.Clear();
        // At 31 m from the outlet the request is refused. A dead player at the outlet is refused
        // too.
        player.transform.position = new Vector3(31f, 0f, 0f);
        Deliver(runner, 2, request);
        player.transform.position = Vector3.zero;
        player.IsDead = true;
        Deliver(runner, 2, request);
        // Neither refusal sends anything, and no summon is recorded.
        Assert.Single(runner.Outbox);
        Assert.Empty(FoxVillagers.Summons);
    }

    // ---------------------------------------------------------------- the rules the jobs rest on

    [Fact]
    public void UnansweredClientRequestTimesOutAfterEightSecondsAndALateAckIsIgnored()
    {
        var menu = ClientMenu(out var runner);
        menu._OnConfirmButtonPressed();
        // Seven one-second frames are under the eight-second limit, so the menu still waits.
        GameWorld.Step(7, 1f);
        Assert.Equal("Confirming recruit...", menu.deniedMessageText.text);
        // Two more seconds make nine. The request times out without submitting or charging the
        // game's summon.
        GameWorld.Step(2, 1f);
        Assert.StartsWith("Fox summon did not sync.", menu.deniedMessageText.text);
        Assert.Contains("Fox summon confirmation timed out; native summon was not submitted or charged.", Logged);
        // An ack arriving after the timeout is ignored.
        Deliver(runner, 1, Packets(runner).Single() with { Kind = Kind.Ack });
        Assert.Equal(0, menu.confirmed);
    }

    [Fact]
    public void ClientAckIsRefusedWhenTheFoxOptionChangedWhileWaiting()
    {
        var menu = ClientMenu(out var runner);
        menu._OnConfirmButtonPressed();
        // Turning the option off while waiting makes the ack refused, and the menu asks for a new
        // confirm.
        Option(menu).isOn = false;
        Deliver(runner, 1, Packets(runner).Single() with { Kind = Kind.Ack });
        Assert.Equal((0, "Recruit selection changed. Confirm again to summon this recruit."), (menu.confirmed, menu.deniedMessageText.text));
    }

    [Fact]
    public void MenuWithSeveralChoicesSummonsTheToggledChoiceAndSkipsPanelsPastThem()
    {
        var outlet = Outlet(authority: true);
        // Only two choices exist for three panels, so panel 2 has no recruit behind it.
        outlet.upcomingVillagerChoices = new[] { Other, Recruit };
        var menu = Menu(outlet, choices: 3);
        for (int i = 0; i < 3; i++) menu._choicePanels.Add(Make<SelectVillagerMenu.ChoicePanel>("Choice", menu.transform));
        menu.OnSetup();
        Option(menu).isOn = true;
        // Panel 2 is toggled first and records no summon, yet the game's confirm still runs. Then
        // panel 1 is toggled as well, and the test expects Recruit, the choice at index 1, to be
        // summoned.
        foreach (int chosen in new[] { 2, 1 })
        {
            menu._choicePanels[chosen].toggle = Make<Toggle>("Chosen", menu.transform);
            menu._choicePanels[chosen].toggle.isOn = true;
            menu._OnConfirmButtonPressed();
            Assert.Equal(chosen == 2 ? null : FoxVillagers.Fingerprint(Recruit), FoxVillagers.Summons.Values.SingleOrDefault()?.Candidate);
        }
        Assert.Equal(2, menu.confirmed);
    }

    [Fact]
    public void SkinningHarvestShowsTheChopAsTheSkinPullUntilItsSessionIsReturned()
    {
        var villager = ShownFox(new FoxPalette(0, 0));
        State(villager, "Actions.Chop.Chop Side 1H");
        // The moveset's name marks this harvest as skinning, which the test expects to show the
        // chop as the skin pull.
        var harvest = new VillagerHarvestInteractionConfig.VillagerHarvestInteractionSession { _villager = villager, _moveset = new Moveset { name = "Moveset_HarvestSkinning" } };
        villager._interactionSession = harvest;
        villager.GetInteractionSession();
        GameWorld.Step();
        Assert.Equal("fox_skin_pull", Clip(villager));
        // Clearing with a different session object must not end the skin pull.
        villager.ClearInteractionSession(new VillagerHarvestInteractionConfig.VillagerHarvestInteractionSession());
        GameWorld.Step();
        Assert.Equal("fox_skin_pull", Clip(villager));
        villager.ClearInteractionSession(harvest);
        GameWorld.Step();
        // Once the real session is returned, the animator's chop state is shown as the plain chop
        // again.
        Assert.Equal("fox_chop_side", Clip(villager));
        Object.Destroy(harvest._moveset);
    }

    [Fact]
    public void PacketsFailingTheProtocolOrWithoutAuthorityAreIgnored()
    {
        var runner = Session(server: false, local: 2);
        var villager = Villager(500, authority: false);
        Scan();
        var state = new FoxNpcPacket(Kind.Villager, 500, 5, 0, true, 1, 1, 0, 1, 0f, 0f, 1);
        // Byte 8 is changed, and a byte inside the packet that is otherwise zero is set. Both
        // copies must be rejected.
        var wrongVersion = FoxVillagerProtocol.Encode(state); wrongVersion[8] = 2;
        var padded = FoxVillagerProtocol.Encode(state); padded[50] = 1;
        // Also rejected: a time of 121 and the packet cut to 55 bytes. None of these reach the
        // game's receive queue either.
        foreach (var bytes in new[] { wrongVersion, padded, FoxVillagerProtocol.Encode(state with { Time = 121f }), FoxVillagerProtocol.Encode(state)[..55] })
            Deliver(runner, 1, bytes);
        // Player 3 has no authority over villager 500, so its state is ignored. So is a state
        // naming owner 3, and one with Fox=false.
        Deliver(runner, 3, state);
        Deliver(runner, 1, state with { Owner = 3 });
        Deliver(runner, 1, state with { Fox = false });
        Assert.Empty(FoxVillagers.Foxes);
        Assert.Empty(runner.Received);
        // Bytes that are not a fox packet are passed through to the game's own receive path.
        Deliver(runner, 1, new byte[] { 1, 2, 3 });
        Assert.Single(runner.Received);

        Deliver(runner, 1, state);
        // Serial 4 is older than the accepted serial 5, so the change of coat to 5 is ignored.
        Deliver(runner, 1, state with { Serial = 4, Coat = 5 });
        Assert.Equal(new FoxPalette(1, 1), FoxVillagers.Foxes[villager.GetInstanceID()].Colors);
    }

    // ---------------------------------------------------------------- reading what the plug-in shows and sends

    private static GameObject FoxOf(Villager villager) => villager.Geometry.transform.parent.Find("AskaFox_Visual")?.gameObject;

    /// <summary>
    /// Reads the clip index from the visual's current snapshot and turns it into the clip name.
    /// </summary>
    private static string Clip(Villager v) => FoxCoopProtocol.Clips[FoxVillagers.Foxes[v.GetInstanceID()].Visual.Snapshot(1, 1, 0).Clip];

    private static float Speed(Villager villager) => ((CreatureController)villager.Controller)._GetMovementSpeed();

    /// <summary>
    /// The plug-in's toggle sits beside the confirm button, so null means the option is absent.
    /// </summary>
    private static Toggle Option(SelectVillagerMenu menu) => menu.ConfirmButton.parent.Find("Fox summon option")?.GetComponent<Toggle>();

    private static void AssertHuman(Villager villager)
    {
        Assert.Null(FoxOf(villager));
        Assert.All(villager.Geometry.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));
        // 2.5 is the marker's height as built in Villager, with no fox lift.
        Assert.Equal(2.5f, villager.workstationMarker.transform.position.y, 3);
    }

    /// <summary>
    /// Drops the first "; " segment of each diagnostic line and keeps the next two, the fox and
    /// show flags.
    /// </summary>
    private IEnumerable<string> Diagnostics() => Logged.Where(l => l.StartsWith("Fox marker diagnostic: Astrid 500"))
        .Select(l => string.Join("; ", l.Split("; ").Skip(1).Take(2)));

    private static List<FoxNpcPacket> Packets(NetworkRunner runner) =>
        runner.Outbox.Select(o => FoxVillagerProtocol.TryDecode(o.Data, out var p) ? p : default).ToList();

    /// <summary>
    /// Clip names must match exactly, times within 1e-3 and yaw within 1e-2.
    /// </summary>
    private static readonly IEqualityComparer<(string, float, float)> Close = EqualityComparer<(string, float, float)>.Create(
        (a, b) => a.Item1 == b.Item1 && Mathf.Abs(a.Item2 - b.Item2) < 1e-3f && Mathf.Abs(a.Item3 - b.Item3) < 1e-2f);

    // ---------------------------------------------------------------- the game's side

    private static void Deliver(NetworkRunner runner, int sender, FoxNpcPacket packet) => Deliver(runner, sender, FoxVillagerProtocol.Encode(packet));
    /// <summary>
    /// Feeds the bytes in through the runner's reliable data callback, as if sent by the given
    /// player.
    /// </summary>
    private static void Deliver(NetworkRunner runner, int sender, byte[] data) => runner.Fusion_Simulation_ICallbacks_OnReliableData(new PlayerRef(sender), data);

    /// <summary>One frame long enough for the plug-in's three-second look-up of villagers and outlets.</summary>
    private static void Scan() => GameWorld.Step(1, 3f);

    /// <summary>
    /// Sets layer 0 to the hashed state path, 20% of the way through.
    /// </summary>
    private static void State(Villager villager, string state) =>
        villager.Geometry.Animator.SetLayerState(0, new AnimatorStateInfo { fullPathHash = Animator.StringToHash(state), normalizedTime = 0.2f });

    private T Make<T>(string name, Transform parent = null, float height = 0f) where T : Component
    {
        var obj = new GameObject(name);
        // Child objects go with their parent; top-level ones are kept in World.Objects.
        if (parent != null) obj.transform.SetParent(parent, false); else World.Objects.Add(obj);
        obj.transform.localPosition = new Vector3(0f, height, 0f);
        // Reuses a component the object already has. Make<Transform> returns the built-in
        // Transform instead of adding a second one.
        return obj.GetComponent<T>() ?? obj.AddComponent<T>();
    }

    private static NetworkObject Network(GameObject obj, uint id, bool authority, int owner)
    {
        var network = obj.AddComponent<NetworkObject>();
        network.Id = new NetworkId(id);
        // The owner becomes StateAuthority, while HasStateAuthority tells whether this peer holds
        // it. The two are set independently, so a peer can know the owner without being it.
        network.StateAuthority = new PlayerRef(owner);
        network.HasStateAuthority = authority;
        return network;
    }

    /// <summary>A villager as spawned: geometry (animator, body, helmet), melee manager, marker, network object, controller.</summary>
    private Villager Villager(uint id, bool authority = true, int owner = 1)
    {
        var villager = Make<Villager>("Astrid " + id);
        // Geometry sits under a "Model" transform, the parent that FoxOf searches for the fox.
        var geometry = Make<CharacterGeometry>("Geometry", Make<Transform>("Model", villager.transform));
        geometry.Animator = geometry.gameObject.AddComponent<Animator>();
        Make<SkinnedMeshRenderer>("Body", geometry.transform);
        // The helmet at 1.7 m is a second renderer that must be hidden along with the body.
        Make<MeshRenderer>("Helmet", geometry.transform, 1.7f);
        villager.Geometry = geometry;
        villager.gameObject.AddComponent<MeleeManager>();
        villager.workstationMarkerIcon = Make<SpriteRenderer>("Workstation marker", villager.transform, 2.5f);
        villager.workstationMarker = villager.workstationMarkerIcon.gameObject;
        villager.NetworkObject = Network(villager.gameObject, id, authority, owner);
        var controller = villager.gameObject.AddComponent<CreatureController>();
        controller.Object = villager.NetworkObject;
        // Base speed 4 is the value the speed facts compare against.
        controller.movementSpeed = 4f;
        villager.Controller = controller;
        return villager;
    }

    /// <summary>A fox villager that the game loaded from its save, shown for a few frames.</summary>
    private Villager ShownFox(FoxPalette colors)
    {
        var villager = Villager(500);
        villager.Deserialize(FoxSave(colors));
        // Three frames give the plug-in time to build and show the fox.
        GameWorld.Step(3);
        return villager;
    }

    private static DataObject FoxSave(FoxPalette colors)
    {
        var data = new DataObject();
        FoxVillagers.Write(data, true, colors);
        return data;
    }

    /// <summary>The villager the population manager made, kept with the world so it goes with it.</summary>
    private Villager Spawned()
    {
        // The population manager names the villager it spawns "Villager"; Single fails if there is
        // none or more than one.
        var villager = Object.FindObjectsOfType<Villager>().Single(v => v.name == "Villager");
        World.Objects.Add(villager.gameObject);
        return villager;
    }

    private VillagerOutlet Outlet(bool authority)
    {
        // The outlet relies on a single PopulationManager, so one is only made if the scene lacks
        // it.
        if (Object.FindObjectOfType<PopulationManager>() == null) Make<PopulationManager>("Population");
        var outlet = Make<VillagerOutlet>("Outlet");
        // Every outlet gets network id 600 and owner 1; packets and requests in the facts address
        // it by that id.
        outlet.Object = Network(outlet.gameObject, 600, authority, 1);
        outlet.upcomingVillagerData = Recruit;
        return outlet;
    }

    private SelectVillagerMenu Menu(VillagerOutlet outlet, int choices = 1)
    {
        var menu = Make<SelectVillagerMenu>("Recruit menu");
        menu.gameObject.AddComponent<RectTransform>();
        // nrOfChoices decides between the single recruit and the choice panels.
        menu._params = new SelectVillagerMenu.Params { outlet = outlet, nrOfChoices = choices };
        menu._generatedSingleData = Recruit;
        menu.ConfirmButton = Make<Button>("Confirm", menu.transform).gameObject.AddComponent<RectTransform>();
        menu.deniedMessageText = Make<TextMeshProUGUI>("Denied", menu.transform);
        return menu;
    }

    /// <summary>The host confirms the recruit with "Make fox" on, as a player does in the menu.</summary>
    private void Summon(VillagerOutlet outlet, Villager.DescriptionData recruit)
    {
        var menu = Menu(outlet);
        // The recruit is set before OnSetup, so the menu works with this recruit and not the
        // default Recruit.
        menu._generatedSingleData = recruit;
        menu.OnSetup();
        Option(menu).isOn = true;
        menu._OnConfirmButtonPressed();
        // Closing removes the toggle before the next menu for the same outlet is built.
        menu.OnClosed();
    }

    /// <summary>A client's recruit menu with "Make fox" on, for an outlet that the host (player 1) owns.</summary>
    private SelectVillagerMenu ClientMenu(out NetworkRunner runner)
    {
        runner = Session(server: false, local: 2);
        var outlet = Outlet(authority: false);
        // The outlet must know the runner it sends its request through.
        outlet.Runner = runner;
        // One step runs with the client session in place before the menu is built.
        GameWorld.Step();
        var menu = Menu(outlet);
        menu.OnSetup();
        Option(menu).isOn = true;
        return menu;
    }

    private PlayerCharacter Player(int reference) =>
        World.Spawn(World.Definition(GameWorld.HumanDefinitionName), local: false, reference: reference, objectId: (uint)(99 + reference));

    private NetworkRunner Session(bool server, int local)
    {
        var runner = Make<NetworkRunner>("Runner");
        runner.IsRunning = true; runner.IsServer = server;
        // Host or client mode follows the server flag, and the local player decides who sends and
        // who receives.
        runner.GameMode = server ? GameMode.Host : GameMode.Client;
        runner.LocalPlayer = new PlayerRef(local);
        // Putting the runner in the player manager's session makes it the one used for sending and
        // receiving.
        World.Manager._session = new PlayerManager.NetworkSession { runner = runner };
        return runner;
    }
}
