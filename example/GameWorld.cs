using System.Collections.Generic;
using System.Linq;
using Fusion;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.Combat;
using SSSGame.Controllers;
using SandSailorStudio.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AskaWolfPrototype.Example;

/// <summary>
/// The small game world the host builds through the stand-ins, as the game would: the wolf assets the
/// plug-in loads by name, a player manager with the playable characters, and players spawned from a
/// character definition with the body parts the plug-in works with.
/// </summary>
public sealed class GameWorld
{
    public const string HumanDefinitionName = "Human_Male", FoxDefinitionName = "AskaWolfPrototype_Fox";
    public readonly PlayerManager Manager;
    public readonly List<GameObject> Objects = new();
    public PlayerCharacter Local;
    private static bool _assets;

    public GameWorld()
    {
        RegisterWolfAssets();
        Manager = Keep(new GameObject("PlayerManager")).AddComponent<PlayerManager>();
        Manager.playableCharacters = new CharacterDefinitionList();
        Manager.playableCharacters.definitions.Add(new PlayerCharacterDefinition { name = HumanDefinitionName, characterName = "Viking" });
        // The game calls Awake when the scene loads, after the plug-ins have loaded.
        Manager.Awake();
    }

    public PlayerCharacterDefinition Definition(string name) =>
        Manager.playableCharacters.definitions.First(d => d.name == name).Cast<PlayerCharacterDefinition>();

    /// <summary>
    /// The wolf's item, whose spawn object carries the skinned renderer and material, the footstep
    /// surface and the sound banks that the fox borrows.
    /// </summary>
    public static void RegisterWolfAssets()
    {
        if (_assets) return;
        _assets = true;
        var wolf = new GameObject("Wolf");
        wolf.SetActive(false);
        var material = new Material((Shader)null) { name = "Wolf" };
        material.SetTexture("_BaseMap", null);
        material.SetColor("_BaseColor", Color.white);
        Child(wolf, "WolfBody").AddComponent<SkinnedMeshRenderer>().sharedMaterial = material;
        var feet = wolf.AddComponent<FootPlantingPlayer>();
        feet.defaultSurface = new AudioSurface { name = "defaultSurfaceDog" };
        feet.defaultSurface.audioClips.Add(new AudioClip { name = "WolfStep" });
        wolf.AddComponent<AnimatorEventPlaySounds>().events = new[]
        {
            Sound("Bark", "WolfBark", null), Sound("Death", "WolfDeath", null), Sound("Howl", "WolfHowl", null)
        };
        EngineHost.RegisterResource("item_population_wolf", new ItemInfo { name = "item_population_wolf", spawnObject = wolf });
    }

    /// <summary>
    /// Spawns a player through its definition, as the game does, then gives it what a spawned player
    /// has: movement, geometry under a model parent with an animator and skinned body, a melee manager,
    /// an inventory and equipment, an interaction agent, a network object, footsteps, voice and a name tag.
    /// </summary>
    public PlayerCharacter Spawn(PlayerCharacterDefinition definition, bool local = true, int reference = 1, uint objectId = 100)
    {
        var obj = Keep(definition.Spawn(Vector3.zero, Quaternion.identity));
        var player = obj.GetComponent<PlayerCharacter>();
        player.HasAuthority = local;
        var geometry = Child(Child(obj, "Model"), "Geometry");
        var animator = geometry.AddComponent<Animator>();
        geometry.AddComponent<CharacterGeometry>().Animator = animator;
        Child(geometry, "Body").AddComponent<SkinnedMeshRenderer>();
        Child(geometry, "Helmet").AddComponent<MeshRenderer>();
        var movement = obj.AddComponent<CharacterMovement>();
        movement.characterGeometry = geometry;
        var capsule = obj.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f); capsule.height = 1.8f; capsule.radius = 0.3f;
        obj.AddComponent<MeleeManager>();
        player.Inventory = obj.AddComponent<CharacterInventory>();
        obj.AddComponent<EquipmentManager>();
        var agent = obj.AddComponent<PlayerInteractionAgent>();
        var network = obj.AddComponent<NetworkObject>();
        network.Id = new NetworkId(objectId);
        network.StateAuthority = new PlayerRef(reference);
        network.HasStateAuthority = network.HasInputAuthority = local;
        player.NetworkObject = network;
        var feet = geometry.AddComponent<FootPlantingPlayer>();
        feet.footstepAudioSource = geometry.AddComponent<AudioSource>();
        var voice = geometry.AddComponent<AudioSource>();
        geometry.AddComponent<AnimatorEventPlaySounds>().events = new[]
        {
            Sound("AttackShort", "AskaAttackShort", voice), Sound("TakeDamage", "AskaTakeDamage", voice),
            Sound("Death", "AskaDeath", voice), Sound("Skal", "AskaSkal", voice)
        };
        player.nameTag = Child(obj, "NameTag").AddComponent<PlayerNameTag>();
        var entry = new PlayerManager.Player { playerCharacter = player, playerInteractionAgent = agent, playerObject = network, reference = new PlayerRef(reference) };
        Manager._players.Add(entry);
        if (local)
        {
            Local = player;
            Manager.LocalPlayer = entry;
            PlayerEntity.Instance = Keep(new GameObject("PlayerEntity")).AddComponent<PlayerEntity>();
            PlayerEntity.Instance.Agent = agent;
        }
        return player;
    }

    public static void Step(int frames = 1, float deltaTime = 1f / 30f)
    {
        for (int i = 0; i < frames; i++) EngineHost.Step(deltaTime);
    }

    /// <summary>The fox visual the plug-in puts beside the player's geometry, or null.</summary>
    public static GameObject FoxVisual(PlayerCharacter player) =>
        player.GetCharacterMovement().characterGeometry.transform.parent.Find("AskaFox_Visual")?.gameObject;

    public static bool HumanHidden(PlayerCharacter player) =>
        player.GetCharacterMovement().characterGeometry.GetComponentsInChildren<Renderer>(true).All(r => r.forceRenderingOff);

    /// <summary>The scene unloads: the manager's OnDestroy runs and every object goes.</summary>
    public void Dispose()
    {
        Manager.OnDestroy();
        PlayerEntity.Instance = null;
        foreach (var obj in Objects) if (obj != null) Object.Destroy(obj);
    }

    private GameObject Keep(GameObject obj) { Objects.Add(obj); return obj; }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static AnimatorEventPlaySounds.SoundEvent Sound(string animatorEvent, string bank, AudioSource source)
    {
        var list = new SoundsList { name = bank };
        list.clips.Add(new AudioClip { name = bank + "1" });
        return new AnimatorEventPlaySounds.SoundEvent { animatorEvent = animatorEvent, soundsList = list, audioSource = source };
    }
}
