/*
 * Checks how the local fox visual shows what the player holds and how its root is moved at work
 * stations. Fox spawns a fox player, gives its interaction agent a hand and off-hand under the
 * character geometry and steps 40 frames so the visual exists; every test starts there. Item
 * builds meshes whose centre lies half a unit ahead of the pivot, so bounds checks show whether an
 * item was placed by its visual centre. Held things are either copied under the visual root with a
 * " mouth visual" name, found by Copy, or the source object is moved to a socket and later
 * returned and hidden. Station tests set animator states through State and compare the visual root
 * against the station's points.
 */
using System.Linq;
using AskaWolfPrototype.Example;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.Combat;
using UnityEngine;
using Xunit;

namespace AskaWolfPrototype.Tests;

/// <summary>What the fox holds (carried copies, short-lived props, food, the equipped item) and where it stands at work stations.</summary>
public class FoxPropsTests : WorldTest
{
    // The point of the fox's root that carpentry matches to the log's contact point.
    private static readonly Vector3 Wrist = new(0f, 0.005f, 0.345f);
    /// <summary>
    /// Set by Fox and used by every helper that needs the player, its agent or its hands.
    /// </summary>
    private PlayerCharacter _player;
    private PlayerInteractionAgent _agent;
    private Transform _hand, _offHand;

    /// <summary>
    /// An equipped tool is shown as a copy centred on the mouth, turned 90 degrees about y, while
    /// the original is hidden; unequipping removes the copy and shows the original again.
    /// </summary>
    [Fact]
    public void HeldToolIsCopiedToTheMouthAndItsSourceShowsAgainWhenUnequipped()
    {
        // HideEquipment off means the original is shown again once the copy goes.
        Set(Plugin.HideEquipment, false);
        Fox();
        var axe = Item("Axe", _hand);
        var item = Equip(_hand, axe);
        GameWorld.Step();
        var copy = Copy("Axe");
        Near(Mouth.position, copy.bounds.center);
        // The copy's rotation is the mouth socket's turned 90 degrees about y.
        Facing(Mouth.rotation * Quaternion.Euler(0f, 90f, 0f), copy.transform.rotation);
        // The original axe stays in the hand, only hidden, while its copy shows.
        Assert.True(axe.GetComponent<Renderer>().forceRenderingOff);
        Assert.Contains(Logged, l => l.StartsWith("Animal continuous held display: Axe; mesh parts=1; tool=True; shield=False"));

        item.equipped = false;
        GameWorld.Step();
        Assert.Null(Copy("Axe"));
        Assert.False(axe.GetComponent<Renderer>().forceRenderingOff);

        // With HideEquipment on, a tool copied before a renderer scan shows again once the fox is off.
        Set(Plugin.HideEquipment, true);
        // Re-equipping with HideEquipment on and stepping 40 frames hides the axe again; F10 then
        // turns the fox off, and two frames later the axe shows.
        item.equipped = true;
        GameWorld.Step(40);
        Assert.True(axe.GetComponent<Renderer>().forceRenderingOff);
        EngineHost.Press(KeyCode.F10);
        GameWorld.Step(2);
        Assert.False(axe.GetComponent<Renderer>().forceRenderingOff);
    }

    /// <summary>
    /// A shield copy sits at the ShieldSide point at 0.65 scale, and a bow copy in the mouth gets
    /// its own three-point string line. Unequipping the bow removes that line and shows the
    /// original string.
    /// </summary>
    [Fact]
    public void ShieldRidesAtTheSideAtReducedScaleAndABowKeepsItsThreePointString()
    {
        Set(Plugin.HideEquipment, false);
        Fox();
        var shield = Item("Shield", _offHand);
        shield.AddComponent<MeleeObject>().isShield = true;
        var bow = Item("Bow", _hand);
        var ranged = bow.AddComponent<RangedWeapon>();
        // The original string and its three anchors are children of the bow, so their positions
        // are in bow space.
        ranged.stringRenderer = Child(bow.transform, "String").gameObject.AddComponent<LineRenderer>();
        ranged.localStringPoint0 = Child(bow.transform, "Top", new Vector3(0f, 0.5f, 0f));
        ranged.localStringPointArrow = Child(bow.transform, "Nock", new Vector3(0f, 0f, -0.2f));
        ranged.localStringPoint1 = Child(bow.transform, "Bottom", new Vector3(0f, -0.5f, 0f));
        Equip(_offHand, shield);
        var bowItem = Equip(_hand, bow);
        GameWorld.Step();

        var side = Copy("Shield");
        Near(LocalVisual.ShieldSide.position, side.bounds.center);
        Near(Vector3.one * 0.65f, side.transform.lossyScale);
        Near(Mouth.position, Copy("Bow").bounds.center);
        var line = BowString();
        var points = new[] { ranged.localStringPoint0, ranged.localStringPointArrow, ranged.localStringPoint1 };
        Assert.Equal(3, line.positionCount);
        // The copy's line holds the three anchors in bow-local space, in top, nock, bottom order.
        for (int i = 0; i < 3; i++) Near(bow.transform.InverseTransformPoint(points[i].position), line.GetPosition(i));
        Assert.True(line.enabled);
        // The original string renderer is hidden while the copy's line shows.
        Assert.True(ranged.stringRenderer.forceRenderingOff);

        bowItem.equipped = false;
        GameWorld.Step();
        Assert.Null(BowString());
        Assert.False(ranged.stringRenderer.forceRenderingOff);
    }

    /// <summary>
    /// Only loads tied to the player's restricted container are copied into the mouth, each turned
    /// 180 degrees about y. Log sits in a slot holding that container, Plank in a slot targeting
    /// it, and the Bundle is equipped from it. Stone's slot only holds the other container, and
    /// Stale sits in the carry slot but its item belongs to the other container; neither gets a
    /// copy.
    /// </summary>
    [Fact]
    public void LoadsOfTheRestrictedContainersAreCopiedWithThePlainPose()
    {
        Fox();
        ItemContainer carry = new(), belt = new();
        ((CharacterInventory)_player.Inventory).restrictedContainers.Add(carry);
        var carrySlot = Slot("CarrySlot", carry, null, "Log");
        // A leftover display instance whose item belongs to the belt container, though its slot
        // holds the carry container.
        carrySlot._instances.Add(new ItemPrefabStackSlot.DisplayStack { item = new Item { count = 1, Container = belt }, gameObject = Item("Stale", carrySlot.transform) });
        Slot("BeltSlot", belt, null, "Stone");
        Slot("LoadSlot", belt, carry, "Plank");
        // An equipped item counts too when its container is the restricted one.
        Equip(_hand, Item("Bundle", _hand), carry);
        GameWorld.Step(16); // slots are looked up again twice a second

        foreach (var name in new[] { "Log", "Plank", "Bundle" })
        {
            var copy = Copy(name);
            Near(Mouth.position, copy.bounds.center);
            Facing(Mouth.rotation * Quaternion.Euler(0f, 180f, 0f), copy.transform.rotation);
        }
        Assert.Contains(Logged, l => l.StartsWith("Animal continuous held display: Bundle; mesh parts=1; tool=False"));
        Assert.Null(Copy("Stone"));
        Assert.Null(Copy("Stale"));
    }

    /// <summary>
    /// An item spawned directly under a hand is moved to the mouth and shown for about a second,
    /// then returned to the hand and hidden. An item spawned elsewhere is not touched.
    /// </summary>
    [Fact]
    public void ItemSpawnedUnderAHandRidesInTheMouthForASecondThenIsHidden()
    {
        Fox();
        var template = Item("Berries", null);
        World.Objects.Add(template);
        var info = new ItemInfo { spawnObject = template };
        var picked = info.SpawnObject(_hand);
        var elsewhere = info.SpawnObject(Geometry); // not a pickup handle: left where the game put it
        GameWorld.Step();
        Near(Mouth.position, Centre(picked));
        Facing(Mouth.rotation * Quaternion.Euler(0f, 180f, 0f), picked.transform.rotation);
        // In the mouth the item is the original object itself and stays visible.
        Assert.False(picked.GetComponent<Renderer>().forceRenderingOff);
        Near(Geometry.position, elsewhere.transform.position);

        // After thirty more frames it is back at the hand and, with HideEquipment on, hidden.
        GameWorld.Step(30);
        Near(_hand.position, picked.transform.position);
        Assert.True(picked.GetComponent<Renderer>().forceRenderingOff);

        // With HideEquipment off the item comes back to the hand visible, as mesh equipment stays.
        Set(Plugin.HideEquipment, false);
        // With HideEquipment off, the item still goes back to the hand afterwards but stays
        // visible.
        var shown = info.SpawnObject(_hand);
        GameWorld.Step(33); // past its second, and the frames after its release
        Near(_hand.position, shown.transform.position);
        Assert.False(shown.GetComponent<Renderer>().forceRenderingOff);
    }

    /// <summary>
    /// Stack instances set up inside the pickup window ride in the mouth; one set up before the
    /// window opened stays on its slot. After the window they return and are hidden.
    /// </summary>
    [Fact]
    public void StackInstancesRideOnTheFoxOnlyInsideThePickupWindow()
    {
        Fox();
        var slot = Child(Geometry, "Back").gameObject.AddComponent<ItemPrefabStackSlot>();
        slot.handle = slot.transform;
        // Early is set up before any transfer, so it is outside the window.
        var early = Stack(slot, new ItemPrefabStackSlot.DisplayStack(), "Early");
        var inventory = (CharacterInventory)_player.Inventory;
        inventory.character = _player;
        inventory.TakeItems(new ItemInfo(), 1); // a transfer opens the one-second pickup window
        var wood = Stack(slot, new ItemPrefabStackSlot.DisplayStack(), "Wood");
        var handSlot = Child(_hand, "HandSlot").gameObject.AddComponent<EquipmentStackSlot>();
        handSlot.handle = handSlot.transform;
        // Equipment stacks set up in a hand slot ride in the mouth during the window just like
        // item stacks.
        var torch = Stack(handSlot, new EquipmentStackSlot.EquipmentStack { _eqManager = Equipment }, "Torch");
        GameWorld.Step();
        Near(Mouth.position, Centre(wood));
        Near(Mouth.position, Centre(torch));
        Near(slot.transform.position, early.transform.position);

        // Thirty frames later the window is over: wood is back on its slot and both are hidden.
        GameWorld.Step(30);
        Near(slot.transform.position, wood.transform.position);
        Assert.True(wood.GetComponent<Renderer>().forceRenderingOff);
        Assert.True(torch.GetComponent<Renderer>().forceRenderingOff);
    }

    /// <summary>
    /// While a tracked craft session is active, the craft display's hand objects sit on the working
    /// paw and the craft clip plays. Once the session ends they go back to the hand, hidden.
    /// </summary>
    [Fact]
    public void CraftDisplayHandObjectsRideOnTheWorkingPawWhileTheCraftRuns()
    {
        Fox();
        // An active session with a volume target, renting this agent, is what the plug-in tracks
        // as a running craft.
        var craft = new PlayerCraftInteractionConfig.PlayerCraftInteractionSession
        {
            SessionState = InteractionSessionState.Active, _volumeTarget = 1f, Agent = _agent
        };
        Rent(craft);
        var display = Thing("CraftDisplay", Vector3.zero).AddComponent<CraftInteractionDisplay>();
        var left = display._leftHandDisplayObj = Item("Chisel", _offHand);
        var right = display._rightHandDisplayObj = Item("Mallet", _hand);
        display.BeginCraftingSequence(craft);
        GameWorld.Step(12); // renewed every frame, well past the 0.25 s lease
        Assert.Equal("fox_craft_work", Clip);
        // ItemSocket(true) is the working paw; the mouth is ItemSocket(false).
        var paw = LocalVisual.ItemSocket(true);
        Near(paw.position, Centre(left));
        Near(paw.position, Centre(right));
        Facing(paw.rotation * Quaternion.Euler(0f, 90f, 0f), right.transform.rotation);

        // Ending the session lets the lease run out, and nine frames later the mallet is back at
        // the hand.
        craft.SessionState = InteractionSessionState.None;
        GameWorld.Step(9);
        Near(_hand.position, right.transform.position);
        Assert.True(right.GetComponent<Renderer>().forceRenderingOff);
    }

    /// <summary>
    /// Food shown by the consumable displayer goes to the mouth while the eat clip plays, and back
    /// to the hand when it is no longer shown.
    /// </summary>
    [Fact]
    public void FoodTheDisplayerShowsGoesToTheMouthWhileEating()
    {
        Fox();
        var displayer = Child(_player.transform, "FoodDisplay").gameObject.AddComponent<ConsumableDisplayer>();
        displayer.equipmentManager = Equipment;
        var food = displayer._displayObject = Item("Berries", _hand);
        displayer.IsShowingItem = true;
        displayer.ShowConsumableItem();
        var meal = new Consumable { ConsumableInfo = new ConsumableInfo { moveSet = new Moveset { attackActionName = "Eat", displayDuration = 2f } } };
        // Playing the consume animation must report success on the player's object.
        Assert.True(meal._TryPlayConsumeAnimation(_player.gameObject));
        GameWorld.Step(2);
        Assert.Equal("fox_eat", Clip);
        Near(Mouth.position, Centre(food));
        Facing(Mouth.rotation * Quaternion.Euler(0f, 90f, 0f), food.transform.rotation);

        // Once the displayer stops showing the food, the next frame returns it to the hand.
        displayer.IsShowingItem = false;
        GameWorld.Step();
        Near(_hand.position, food.transform.position);
    }

    /// <summary>
    /// An item just equipped through the equipment manager is shown in the mouth, visible, for
    /// about a second, then returned to the hand and hidden.
    /// </summary>
    [Fact]
    public void JustEquippedItemShowsInTheMouthForOneSecond()
    {
        Fox();
        var sword = Item("Sword", _hand);
        Equipment._displayObject = sword;
        // The equip event uses the manager's display object, here the sword.
        Equipment._OnItemEquipped(new EquipmentItem());
        GameWorld.Step();
        Near(Mouth.position, Centre(sword));
        Assert.False(sword.GetComponent<Renderer>().forceRenderingOff);

        GameWorld.Step(31);
        Near(_hand.position, sword.transform.position);
        Assert.True(sword.GetComponent<Renderer>().forceRenderingOff);
    }

    /// <summary>
    /// Carpentry moves the root so the wrist meets the top of the log of the station whose session
    /// started, even when another station is nearer, and blends back to zero after the session
    /// ends.
    /// </summary>
    [Fact]
    public void CarpentryPullsTheFoxToTheLogOfTheStationWhoseSessionStartedAndBlendsOut()
    {
        Fox();
        var chosen = Carpenter(new Vector3(0f, 0f, 1.5f), new Vector3(0.3f, 0.4f, 0.9f));
        // The log's top, 0.1 above the contact point, is the surface the paw meets.
        chosen.carpentries[0].rootObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0.3f, 0.45f, 0.9f), new Vector3(0.2f, 0.1f, 1f)) };
        chosen.carpentries[0].rootObject.AddComponent<MeshRenderer>();
        Carpenter(new Vector3(0f, 0f, 1f), new Vector3(-0.3f, 0.4f, 0.9f)); // nearer, but not the session's
        var session = new InteractionSession
        {
            SessionState = InteractionSessionState.Running, Agent = _agent, Interaction = chosen
        };
        chosen._OnStartSession(session);
        State("Actions.Carpentry.Carpentry Idle");
        // Root offset = target - Wrist = (0.3, 0.495, 0.555).
        var pull = new Vector3(0.3f, 0.5f, 0.9f) - Wrist;
        GameWorld.Step();
        Assert.Equal("fox_carpentry_idle", Clip);
        // After the first frame the root has covered 4/30 of the pull.
        Near(pull * (4f / 30f), Root.position);
        GameWorld.Step(7); // 0.25 s in all
        Near(pull, Root.position);

        // Finishing the session and clearing the state blends the root back to zero within eight
        // frames.
        chosen._OnFinishSession(session);
        State(null);
        GameWorld.Step(8);
        Near(Vector3.zero, Root.position);
    }

    /// <summary>
    /// With no tracked session, carpentry uses the side of the closest station whose match point is
    /// within two units. A station at 2.2 is skipped until its match point comes nearer.
    /// </summary>
    [Fact]
    public void WithoutATrackedSessionCarpentryUsesTheNearestSideWithinTwoUnits()
    {
        Fox();
        Carpenter(new Vector3(0f, 0f, 1.5f), new Vector3(0.3f, 0.4f, 0.9f));
        var far = Carpenter(new Vector3(0f, 0f, 2.2f), new Vector3(-0.3f, 0.4f, 0.9f));
        PastStationScan();
        State("Actions.Carpentry.Carpentry Idle");
        GameWorld.Step(10);
        // No mesh on this log, so the contact point is the target: (0.3, 0.4, 0.9) - Wrist = (0.3,
        // 0.395, 0.555).
        Near(new Vector3(0.3f, 0.4f, 0.9f) - Wrist, Root.position);

        // Moving the far station's match point to z 1 makes it nearest, and the next lookup
        // switches to its contact point.
        far.carpentries[0].sides[0].mtPos.position = new Vector3(0f, 0f, 1f);
        GameWorld.Step(25); // the side is looked up again every 0.75 s
        Near(new Vector3(-0.3f, 0.4f, 0.9f) - Wrist, Root.position);
    }

    /// <summary>
    /// At an anvil the root steps toward the strike point, stopping 0.35 short and at most 0.3
    /// along. A station whose container is not named anvilContainer is ignored.
    /// </summary>
    [Fact]
    public void AtTheAnvilTheFoxStepsTowardTheStrikePointButStopsShortAndOnlyAtKnownAnvils()
    {
        Fox();
        var anvil = Thing("Anvil", Vector3.zero).AddComponent<AnvilInteraction>();
        anvil.hitFxPos = Child(anvil.transform, "HitFx", new Vector3(0f, 0.8f, 1f));
        anvil.bloomBlockContainer = Child(anvil.transform, "anvilContainer");
        PastStationScan();
        State("Actions.Anvil");
        GameWorld.Step(6);
        Assert.Equal("fox_anvil_tap", Clip);
        // Strike point at z 1: 1 - 0.35 = 0.65 is capped to 0.3.
        Near(new Vector3(0f, 0f, 0.3f), Root.position); // at most 0.3

        Rerun(() => anvil.hitFxPos.localPosition = new Vector3(0f, 0.8f, 0.5f), "Actions.Anvil", 6);
        // Strike point at z 0.5: 0.5 - 0.35 = 0.15, under the cap.
        Near(new Vector3(0f, 0f, 0.15f), Root.position); // 0.35 short of the point

        // Renaming the bloom container makes it an unknown station, so the root stays put.
        Rerun(() => anvil.bloomBlockContainer.gameObject.name = "chest", "Actions.Anvil", 6);
        Near(Vector3.zero, Root.position);
    }

    /// <summary>
    /// At the bellows the root is placed on the board bone at an offset picked by the rig's tier
    /// name, and faces along the board. HeightOffset is added along the board's up.
    /// </summary>
    [Fact]
    public void AtTheBellowsTheFoxIsPosedOnTheBoardOfItsTier()
    {
        Fox();
        var bellows = Thing("Bellows", new Vector3(0f, 0f, 1.5f)).AddComponent<BellowsInteraction>();
        bellows.matchTargetPos = Child(bellows.transform, "Match", new Vector3(0f, 0f, -0.5f));
        var rig = Child(bellows.transform, "Bellows_t1");
        bellows.bellowsAnimator = rig.gameObject.AddComponent<Animator>();
        var board = Child(Child(rig, "b_bellows_down"), "b_bellows_arm", new Vector3(0f, 0.2f, 0f));
        board.localRotation = Quaternion.Euler(-20f, 180f, 0f);
        // Up is the board's (0, -0.31, 1) direction in world space; the root's forward is its (0,
        // -1, -0.31).
        Vector3 up = board.TransformDirection(new Vector3(0f, -0.31f, 1f)).normalized;
        PastStationScan();
        State("Actions.Bellows.Bellows Idle Up");
        GameWorld.Step(6);
        Assert.Equal("fox_bellows_up", Clip);
        Near(board.TransformPoint(new Vector3(0.01f, 1.02f, 0.39f)), Root.position);
        Facing(Quaternion.LookRotation(board.TransformDirection(new Vector3(0f, -1f, -0.31f)).normalized, up), Root.rotation);

        Set(Plugin.HeightOffset, 0.1f);
        // Renaming the rig to tier 2 selects the second offset, and the height offset of 0.1 is
        // added along up.
        Rerun(() => rig.gameObject.name = "Bellows_t2", "Actions.Bellows.Bellows Idle Up", 6);
        Near(board.TransformPoint(new Vector3(-0.01f, 1.68f, 0.56f)) + up * 0.1f, Root.position);
    }

    /// <summary>
    /// At the research table, during a confirmed study session, the root moves toward the
    /// decomposition spot by at most 0.35 and blends back out after the state ends.
    /// </summary>
    [Fact]
    public void AtTheResearchTableTheFoxMovesTowardTheDecompositionSpot()
    {
        Fox();
        var table = Thing("StudyTable", new Vector3(0f, 0f, 1f)).AddComponent<StudyInteraction>();
        table.matchTarget = table._itemDecompositionLocation = table.transform;
        // A started, confirmed session with a studied item is what counts as studying.
        Rent(new PlayerStudyInteractionConfig.PlayerStudyInteractionSession
        {
            SessionState = InteractionSessionState.Started, _confirmed = true, _studiedItem = new ItemInfo(), Agent = _agent
        });
        PastStationScan();
        State("Actions.Religion.Shaman Praying");
        GameWorld.Step(11);
        Assert.Equal("fox_research", Clip);
        // The table is 1 away, so the move is capped at 0.35.
        Near(new Vector3(0f, 0f, 0.35f), Root.position); // at most 0.35

        State(null);
        GameWorld.Step();
        Near(new Vector3(0f, 0f, 0.35f * 0.9f), Root.position); // out over a third of a second
        GameWorld.Step(10);
        Near(Vector3.zero, Root.position);
    }

    private void Fox()
    {
        _player = World.Spawn(World.Definition(GameWorld.FoxDefinitionName));
        _agent = FoxCoop.Agent(_player);
        // The hand sits at (0.3, 1, 0.2) and the off-hand at (-0.3, 1, 0.2) under the geometry, so
        // returns to the hand are easy to tell from mouth positions.
        _agent.grabbingHand = _hand = Child(Geometry, "Hand", new Vector3(0.3f, 1f, 0.2f));
        _agent.grabbingOffHand = _offHand = Child(Geometry, "OffHand", new Vector3(-0.3f, 1f, 0.2f));
        // Forty frames let the fox visual be built before any test uses LocalVisual.
        GameWorld.Step(40);
    }

    private Transform Geometry => _player.GetCharacterMovement().characterGeometry.transform;
    private EquipmentManager Equipment => _player.GetComponent<EquipmentManager>();
    /// <summary>
    /// The mouth socket of the local fox visual.
    /// </summary>
    private static Transform Mouth => LocalVisual.ItemSocket(false);
    private static Transform Root => LocalVisual.Root.transform;

    /// <summary>
    /// Puts layer 0 into the named state at 0.2 normalised time, looping; null clears it to the
    /// default state.
    /// </summary>
    private void State(string name) => _player.GetCharacterMovement().GetAnimator().SetLayerState(0,
        name == null ? default : new AnimatorStateInfo { fullPathHash = Animator.StringToHash(name), normalizedTime = 0.2f, loop = true });

    /// <summary>Ends the station clip, lets the fox blend back, changes the station and plays the clip again.</summary>
    private void Rerun(System.Action change, string state, int frames)
    {
        State(null);
        GameWorld.Step(frames);
        change();
        State(state);
        GameWorld.Step(frames);
    }

    /// <summary>The station lists are shared and found again at most every 5 s.</summary>
    private static void PastStationScan() => GameWorld.Step(1, 5f);

    /// <summary>The game rents the agent's session; the plug-in tracks it from that call.</summary>
    private void Rent(InteractionSession session)
    {
        // The plug-in starts tracking a session when the game asks the agent for it, so the getter
        // is called after setting it.
        _agent._interactionSession = session;
        _agent.GetInteractionSession();
    }

    private GameObject Thing(string name, Vector3 position)
    {
        var obj = new GameObject(name);
        obj.transform.position = position;
        // Registering in World.Objects keeps the station where the shared station scan can find
        // it.
        World.Objects.Add(obj);
        return obj;
    }

    /// <summary>
    /// A carpenter station at the origin with one log and one side, whose match and contact points
    /// are local to the log.
    /// </summary>
    private CarpenterInteraction Carpenter(Vector3 match, Vector3 contact)
    {
        var station = Thing("Carpenter", Vector3.zero).AddComponent<CarpenterInteraction>();
        var log = Child(station.transform, "Log");
        var side = new CarpenterInteraction.CarpentryDisplay.Side { mtPos = Child(log, "Match", match), closestHitPos = Child(log, "Contact", contact) };
        station.carpentries = new[] { new CarpenterInteraction.CarpentryDisplay { rootObject = log.gameObject, sides = new[] { side } } };
        return station;
    }

    /// <summary>
    /// Links the point and item both ways and adds the point to the player's equipment manager; the
    /// container lets tests mark a restricted load.
    /// </summary>
    private EquipmentItem Equip(Transform handle, GameObject obj, ItemContainer container = null)
    {
        var point = new EquipPoint { handle = handle };
        var item = new EquipmentItem { count = 1, equipped = true, equippedObject = obj, Container = container };
        item.activePoints.Add(point);
        point.currentItem = item;
        Equipment.equipPoints.Add(point);
        return item;
    }

    /// <summary>
    /// A stack slot under the geometry holding the container and target given, with one shown
    /// instance whose item belongs to that container.
    /// </summary>
    private ItemPrefabStackSlot Slot(string name, ItemContainer container, ItemContainer target, string item)
    {
        var slot = Child(Geometry, name).gameObject.AddComponent<ItemPrefabStackSlot>();
        slot.handle = slot.transform;
        slot._container = container;
        slot.target = target;
        slot._instances.Add(new ItemPrefabStackSlot.DisplayStack { item = new Item { count = 1, Container = container }, gameObject = Item(item, slot.transform) });
        return slot;
    }

    /// <summary>The slot sets up a display instance, as the game does when a stack is shown.</summary>
    private static GameObject Stack(ItemPrefabStackSlot slot, ItemPrefabStackSlot.DisplayStack stack, string name)
    {
        // Setting up the instance after it is listed lets the slot's setup hook act on it.
        stack.item = new Item { count = 1 };
        stack.gameObject = Item(name, slot.transform);
        slot._instances.Add(stack);
        slot._SetupInstance(stack);
        return stack.gameObject;
    }

    private static Transform Child(Transform parent, string name, Vector3 local = default)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        // The local position is applied after parenting with false, so it is relative to the
        // parent.
        t.localPosition = local;
        return t;
    }

    /// <summary>A mesh item whose visual centre lies half a unit ahead of its pivot.</summary>
    private static GameObject Item(string name, Transform parent)
    {
        var obj = Child(parent, name).gameObject;
        // Bounds centred at (0, 0, 0.5) and one unit long in z put the visual centre half a unit
        // ahead of the pivot.
        obj.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0f, 0.5f), new Vector3(0.1f, 0.1f, 1f)) };
        obj.AddComponent<MeshRenderer>();
        return obj;
    }

    private static Vector3 Centre(GameObject obj) => obj.GetComponent<Renderer>().bounds.center;

    /// <summary>
    /// Copies are named after their source plus " mouth visual", searched among inactive children
    /// too.
    /// </summary>
    private static MeshRenderer Copy(string source) =>
        LocalVisual.Root.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.name == source + " mouth visual");

    private static LineRenderer BowString() =>
        LocalVisual.Root.GetComponentsInChildren<LineRenderer>(true).FirstOrDefault(l => l.name == "Animal bow string visual");

    /// <summary>
    /// Positions must match within a thousandth of a unit.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    /// <summary>
    /// Rotations must match within a tenth of a degree.
    /// </summary>
    private static void Facing(Quaternion expected, Quaternion actual) =>
        Assert.True(Quaternion.Angle(expected, actual) < 0.1f, $"expected {expected.eulerAngles}, got {actual.eulerAngles}");
}
