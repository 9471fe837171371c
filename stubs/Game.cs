// Stand-in for the game (SSSGame*, SandSailorStudio*): the classes, fields and methods the plug-in reads, writes
// or patches. Patched methods do the obvious least; save data stores its values and events call their subscribers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame.AI;
using SSSGame.Combat;
using SSSGame.Controllers;
using SSSGame.Localization;
using SSSGame.UI;
using SSSGame.Water;
using SSSGame;
using SandSailorStudio.Attributes;
using SandSailorStudio.Inventory;
using SandSailorStudio.Parameters;
using SandSailorStudio.Storage;
using SandSailorStudio.UI;
using SandSailorStudio.Utils;
using SandSailorStudio;
using TMPro;
using UnityEngine.UI;
using UnityEngine;

namespace SSSGame
{
    public class Character : MonoBehaviour
    {
        public bool IsDead { get; set; }
        public Fusion.NetworkObject NetworkObject { get; set; }
        public CharacterInventory Inventory { get; set; }
        // The host raises it as the game does on a hit: OnTakeDamage?.Invoke(data).
        public Il2CppSystem.Action<DamageData> OnTakeDamage;
        public StatusEffectManager GetStatusEffectManager() => GetComponent<StatusEffectManager>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetFocusPoint() => transform != null ? transform.position : default;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetAttackPoint() => transform != null ? transform.position : default;
        // The name the interop layer gives the explicit SSSGame.Combat.IAttackTarget.GetAttackPoint.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 SSSGame_Combat_IAttackTarget_GetAttackPoint() => transform != null ? transform.position : default;
    }

    public class PlayerCharacter : Character
    {
        public bool IsGhost { get; set; }
        public bool HasAuthority { get; set; }
        public AttributeManager Attributes { get; set; }
        public CharacterDataSheet dataSheet;
        public PlayerCharacterDefinition definition;
        public PlayerNameTag nameTag;
        public CharacterMovement GetCharacterMovement() => GetComponent<CharacterMovement>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataObject Serialize() => new DataObject();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Deserialize(DataObject source) => source != null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }

    public class Villager : Character, IInteractionAgent
    {
        public struct DescriptionData
        {
            public int definitionID, nameID, portraitCameraIndex;
            public AppearanceData appearance;
            public PerksData perks;

            public struct AppearanceData
            {
                public int hairId, facialFeatureId, irisId, tattooId;
                public float hairColorValue, skinColorValue, tattooColorValue;
            }

            public struct PerksData { public int perk_0, perk_1, perk_2, perk_3, perk_4; }
        }

        private Sprite _portrait;
        public Sprite Portrait
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _portrait;
            set => _portrait = value;
        }
        public CharacterGeometry Geometry { get; set; }
        public EquipmentManager Equipment { get; set; }
        public MonoBehaviour Controller { get; set; }
        public Transform OverheadWidgetPosition { get; set; }
        public SpriteRenderer workstationMarkerIcon, workstationMarkerBorder, partyMarkerIcon;
        public GameObject workstationMarker, partyMarker, combatMarker, notificationMarker, blessedMarker, dialogueMarker;
        public MonoBehaviour activeGameObjectListener;
        public bool _showMarker, _isVisible, _hideWorkstationMarker;
        public Transform grabbingHand, grabbingOffHand;
        public Workstation workstation;
        public InteractionSession _interactionSession;

        public string GetName() => name;
        public Workstation GetWorkstation() => workstation;
        public MeleeManager GetMeleeManager() => GetComponent<MeleeManager>();
        public Transform GetGrabbingHand() => grabbingHand;
        public Transform GetGrabbingOffHand() => grabbingOffHand;
        public Transform GetTransform() => transform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InteractionSession GetInteractionSession() => _interactionSession;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearInteractionSession(InteractionSession session) { if (_interactionSession == session) _interactionSession = null; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataObject Serialize() => new DataObject();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Deserialize(DataObject data) => data != null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public VillagerOutlet.LostVillager SerializeAsLostVillager() => new VillagerOutlet.LostVillager { attributes = new DataObject() };
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeserializeFromLostVillager(VillagerOutlet.LostVillager lostVillager) { }
    }

    public class Workstation : MonoBehaviour
    {
        public Sprite jobIcon;
        public Sprite GetJobIcon() => jobIcon;
    }

    public class CharacterInventory : MonoBehaviour
    {
        public Character character;
        public Il2CppSystem.Collections.Generic.List<ItemContainer> restrictedContainers = new();
        // Takes all that is asked for, so a host call counts as a transfer.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int TakeItems(ItemInfo itemInfo, int amount) => amount;
    }

    public class CharacterGeometry : MonoBehaviour
    {
        public Animator Animator { get; set; }
        public Il2CppSystem.Collections.Generic.List<string> _startedActions = new();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerAction(string actionName) { }
    }

    public class PlayerNameTag : MonoBehaviour
    {
        public TMP_Text nameText;
    }

    public class FootPlantingPlayer : MonoBehaviour
    {
        public AudioSurface defaultSurface;
        public AudioSource footstepAudioSource;
        public bool IsUnderwater { get; set; }
    }

    public class AudioSurface : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<AudioClip> audioClips = new();
        public UnityEngine.Audio.AudioMixerGroup audioMixerGroup;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayRandomClip(FisherYatesRandom random, AudioSource source, float volume)
        {
            if (source == null || audioClips.Count == 0) return;
            source.PlayOneShot(audioClips[random != null ? random.Next(audioClips.Count) : 0], volume);
        }
    }

    public class AnimatorEventPlaySounds : MonoBehaviour
    {
        public class SoundEvent : Il2CppSystem.Object
        {
            public string animatorEvent;
            public AudioSource audioSource;
            public SoundsList soundsList;
            public float volmeScale = 1f;
        }

        public Il2CppReferenceArray<SoundEvent> events;
    }

    public class SoundsList : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<AudioClip> clips = new();
    }

    public class PlayerManager : MonoBehaviour
    {
        public class Player : Il2CppSystem.Object
        {
            public PlayerCharacter playerCharacter;
            public MonoBehaviour playerInteractionAgent;
            public Fusion.NetworkObject playerObject;
            public Fusion.PlayerRef reference;
        }

        public class NetworkSession : Il2CppSystem.Object { public Fusion.NetworkRunner runner; }

        public class CharacterSpawner : Il2CppSystem.Object { public PlayerCharacterDefinition character; }

        public Il2CppSystem.Collections.Generic.List<Player> _players = new();
        public NetworkSession _session;
        public CharacterDefinitionList playableCharacters;
        public CharacterSpawner spawner;
        public Player MasterPlayer { get; set; }
        public Player LocalPlayer { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataElement Serialize() => new DataObject();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deserialize(DataElement data) { }
    }

    public class PlayerEntity : MonoBehaviour
    {
        public static PlayerEntity Instance { get; set; }
        public PlayerInteractionAgent Agent { get; set; }
    }

    public class PlayerSessionConfigurationManager : MonoBehaviour
    {
        public CharacterDefinitionList playableCharacters;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }

    public class CharacterDefinition : ScriptableObject { }

    public class PlayerCharacterDefinition : CharacterDefinition
    {
        public bool female;
        public string characterName;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Spawn(Vector3 position, Quaternion rotation)
        {
            var obj = new GameObject(characterName);
            obj.transform.position = position;
            obj.transform.rotation = rotation;
            obj.AddComponent<PlayerCharacter>().definition = this;
            return obj;
        }
    }

    public class CharacterDefinitionList : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<CharacterDefinition> definitions = new();
    }

    public class AttributeDefinition : ScriptableObject
    {
        public int id;
        public int GetID() => id;
    }

    public class CharacterSelectionTabPage : MonoBehaviour
    {
        public class CharacterDisplaySetup : Il2CppSystem.Object
        {
            public CharacterDefinition characterDefinition;
            public CharacterDisplay characterDisplay;
            public Il2CppSystem.Object hairColorReference, tattooColorReference, skinColorReference;
            public Il2CppSystem.Object hairColorOptions, irisColorOptions, tattooColorOptions, skinColorOptions;
            public Il2CppReferenceArray<GameObject> characterStatsInfo;
        }

        public Il2CppSystem.Collections.Generic.List<CharacterDisplaySetup> characterSetups = new();
        public CharacterDisplaySetup _selectedCharacterSetup;
        public CharacterDefinitionList playableCharacterDefinitions;
        public string _lastLoadedCharacter;
        public IncreaseDecreasePanel hairStylePanel, selectedPresetPanel;
        public MonoBehaviour faceAndHairDropdown, bodyDropdown;
        public Button saveButton;
        public int SelectedCharacterIndex { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshSelection() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetSelectedPreset() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectCharacter(int index, bool isOverride)
        {
            SelectedCharacterIndex = index;
            _selectedCharacterSetup = index >= 0 && index < characterSetups.Count ? characterSetups[index] : null;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryLoadCharacterFromSaveFile(string sessionId)
        {
            _lastLoadedCharacter = sessionId;
            return sessionId != null;
        }
    }

    public class CharacterDisplay : MonoBehaviour
    {
        public CharacterDataSheet dataSheet;
        public AttributeManager Attributes { get; set; }
        public CharacterGeometry Geometry { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGeometryRenderersActiveState(bool active) { }
    }

    public interface IInteractionAgent
    {
        Transform GetTransform();
    }

    public static class InteractionAgentExtensions
    {
        // src casts agent values as it casts any game object.
        public static T TryCast<T>(this IInteractionAgent agent) where T : class => agent as T;
    }

    public class PlayerInteractionAgent : MonoBehaviour, IInteractionAgent
    {
        public Transform grabbingHand, grabbingOffHand;
        public Il2CppSystem.Collections.Generic.List<string> lockableEquipmentIds = new();
        public GameObject enlargingSphere;
        public InteractionSession _interactionSession;

        public PlayerCharacter GetCharacter() => GetComponentInParent<PlayerCharacter>();
        public EquipmentManager GetEquipmentManager() => GetComponentInParent<EquipmentManager>();
        public Transform GetTransform() => transform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InteractionSession GetInteractionSession() => _interactionSession;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearInteractionSession(InteractionSession session) { if (_interactionSession == session) _interactionSession = null; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateResourceFinder() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }

    public enum InteractionSessionState
    {
        None,
        Started,
        Active,
        // The plug-in tests one session against Active and one of these names on the same path.
        Running = Active,
        Ongoing = Active,
        DoingAction = Active,
        Occupied,
    }

    public class InteractionSession : Il2CppSystem.Object
    {
        public InteractionSessionState SessionState { get; set; }
        public IInteractionAgent Agent { get; set; }
        public MonoBehaviour Interaction { get; set; }
    }

    public class Moveset : ScriptableObject
    {
        public string attackActionName;
        public float displayDuration;
    }

    public class PlayerCraftInteractionConfig : ScriptableObject
    {
        public class PlayerCraftInteractionSession : InteractionSession
        {
            public bool _menuShouldBeOpened;
            public float _volumeTarget;
        }
    }

    public class PlayerGatherInteractionConfig : ScriptableObject
    {
        public class PlayerGatherInteractionSession : InteractionSession
        {
            public string _actionStarted;
            public float _volumeTarget;
            public GatherInteraction GatherInteraction { get; set; }
            public PlayerInteractionAgent PlayerAgent { get; set; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void BeginAction() { }
        }
    }

    public class VillagerGatherInteractionConfig : ScriptableObject
    {
        public class VillagerGatherInteractionSession : InteractionSession
        {
            public string _startedAction;
            public GatherInteraction GatherInteraction { get; set; }
        }
    }

    public enum FarmCropSessionFunction { None, Plant }

    public class PlayerFarmCropInteractionConfig : ScriptableObject
    {
        public class FarmCropInteractionSession : InteractionSession
        {
            public FarmCropSessionFunction _function;
            public string _actionStarted;
            public bool _targetMatched;
            public FarmCropInteraction FarmCropInteraction { get; set; }
        }
    }

    public class VillagerFarmCropInteractionConfig : ScriptableObject
    {
        public class VillagerFarmCropInteractionSession : InteractionSession
        {
            public bool _currentTileAndFunctionSet;
            public FarmCropSessionFunction _function;
            public string _actionStarted;
            public bool _targetMatched;
            public FarmCropInteraction FarmCropInteraction { get; set; }
        }
    }

    public class PlayerHarvestInteractionConfig : ScriptableObject
    {
        public class PlayerHarvestInteractionSession : InteractionSession
        {
            public PlayerInteractionAgent PlayerAgent { get; set; }
            public HarvestInteraction HarvestInteraction { get; set; }
            // The session's handler for the melee manager's OnBeginDamageSwing.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void _OnBeginDamageSwing(MeleeManager.MeleeWeapon weapon) { }
        }
    }

    public class VillagerHarvestInteractionConfig : ScriptableObject
    {
        public class VillagerHarvestInteractionSession : InteractionSession
        {
            public Villager _villager;
            public Moveset _moveset;
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void _DealSimulatedDamage() { }
        }
    }

    public class PlayerStudyInteractionConfig : ScriptableObject
    {
        public class PlayerStudyInteractionSession : InteractionSession
        {
            public bool _confirmed;
            public ItemInfo _studiedItem;
        }
    }

    public class VillagerStudyInteractionConfig : ScriptableObject
    {
        public class VillagerStudyInteractionSession : InteractionSession
        {
            public bool _confirmed;
            public ItemInfo _studiedItem;
        }
    }

    public class PlayerRestInteractionConfig : ScriptableObject
    {
        public class RestInteractionSession : InteractionSession
        {
            public string _startedAction;
            public bool _sleepingEffectsApplied;
        }
    }

    public class PlayerHealInteractionConfig : ScriptableObject
    {
        public class HealInteractionSession : InteractionSession
        {
            public bool _targetMatched;
            public new PlayerInteractionAgent Agent { get => base.Agent as PlayerInteractionAgent; set => base.Agent = value; }
            public new HealInteraction Interaction { get => base.Interaction as HealInteraction; set => base.Interaction = value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Start() { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void End() { }
        }
    }

    public class VillagerHealInteractionConfig : ScriptableObject
    {
        public string restActionName;

        public class VillagerHealInteractionSession : InteractionSession
        {
            public Villager _villager;
            public VillagerHealInteractionConfig Config { get; set; }
            public new HealInteraction Interaction { get => base.Interaction as HealInteraction; set => base.Interaction = value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Start() { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void End() { }
        }
    }

    // src names it only in a `using static`; nothing of it is read.
    public class VillagerActionConfig : ScriptableObject { }

    public class GatherInteraction : MonoBehaviour
    {
        public ItemInfo gatherableItem;
        public ItemInfo GetGatherableItemInfo() => gatherableItem;
        // Returns how many items were gathered: all that is asked for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GatherItemsCharge(IInteractionAgent interactionAgent, int amount) => amount;
    }

    public class HarvestInteraction : MonoBehaviour
    {
        public Moveset attackMoveset;
        public Moveset GetAttackMoveset() => attackMoveset;
    }

    public class FarmCropInteraction : MonoBehaviour
    {
        public class FarmCellData : Il2CppSystem.Object { public ItemInfo PlantedSeed; }

        public int CellCropTile { get; set; }
        public FarmCellData cellData;
        public bool TryGetFarmCellData(int tile, out FarmCellData data)
        {
            data = cellData;
            return data != null;
        }
    }

    // Only their type names are read (the work animation keys on the interaction's type name).
    public class CraftInteraction : MonoBehaviour { }
    public class RestInteraction : MonoBehaviour { }

    public class CraftInteractionDisplay : MonoBehaviour
    {
        public GameObject _leftHandDisplayObj, _rightHandDisplayObj;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginCraftingSequence(InteractionSession interactionSession) { }
    }

    public class AnvilInteraction : MonoBehaviour
    {
        public Transform hitFxPos;
        public Component bloomBlockContainer;
    }

    public class BellowsInteraction : MonoBehaviour
    {
        public Transform matchTargetPos;
        public Animator bellowsAnimator;
    }

    public class StudyInteraction : MonoBehaviour
    {
        public Transform matchTarget, _itemDecompositionLocation;
    }

    public class CarpenterInteraction : MonoBehaviour
    {
        public class CarpentryDisplay : Il2CppSystem.Object
        {
            public class Side : Il2CppSystem.Object { public Transform mtPos, closestHitPos; }

            public GameObject rootObject;
            public Il2CppReferenceArray<Side> sides;
        }

        public Il2CppReferenceArray<CarpentryDisplay> carpentries;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnStartSession(InteractionSession session) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnFinishSession(InteractionSession session) { }
    }

    public class HealInteraction : MonoBehaviour
    {
        public HealOutlet healOutlet;
        public Moveset healerMoveset;
    }

    public class HealOutlet : MonoBehaviour
    {
        public HealInteraction healInteraction_Wounded;
    }

    public class VillagerOutlet : Fusion.NetworkBehaviour
    {
        public class LostVillager : Il2CppSystem.Object { public DataObject attributes; }

        public Villager.DescriptionData upcomingVillagerData;
        public Il2CppStructArray<Villager.DescriptionData> upcomingVillagerChoices = new(0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rpc_SetUpcomingVillagerData(Villager.DescriptionData data) => upcomingVillagerData = data;
        // Goes through the population manager, so a patch around the spawn sees the villager created.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnVillager()
        {
            foreach (var population in UnityEngine.Object.FindObjectsOfType<PopulationManager>())
            {
                population.TryAddVillager(transform.position, 0f, upcomingVillagerData, false);
                return;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataObject Serialize() => new DataObject();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Deserialize(DataObject data) => data != null;
    }

    public class PopulationManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Villager TryAddVillager(Vector3 position, float rotation, Villager.DescriptionData data, bool loaded)
        {
            var obj = new GameObject("Villager");
            obj.transform.position = position;
            obj.transform.rotation = Quaternion.Euler(0f, rotation, 0f);
            return obj.AddComponent<Villager>();
        }
    }

    public class HeightmapTool : MonoBehaviour { }

    public class StatusEffectDatabase : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<StatusEffectModifierTable> tables = new();
        public bool TryGetStatusEffect(int id, ref StatusEffectModifierTable table)
        {
            foreach (var candidate in tables)
                if (candidate != null && candidate.id == id) { table = candidate; return true; }
            return false;
        }
    }

    public class StatusEffectManager : MonoBehaviour
    {
        public Il2CppSystem.Object networkEffects;
        public bool hasAuthority;
        public StatusEffectDatabase _effectDatabase;
        public Il2CppSystem.Collections.Generic.List<StatusEffect> effects = new();
        public void Apply(StatusEffect effect) => effects.Add(effect);
    }

    public class ConsumableInfo : ItemInfo
    {
        public Moveset moveSet;
    }

    public class Consumable : Il2CppSystem.Object
    {
        public ConsumableInfo ConsumableInfo { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool _TryPlayConsumeAnimation(GameObject owner) => owner != null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _ApplyEffect(StatusEffectManager sem) { }
    }

    public class ConsumableDisplayer : MonoBehaviour
    {
        public EquipmentManager equipmentManager;
        public GameObject _displayObject;
        public bool IsShowingItem { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowConsumableItem() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _RefreshShowingConsumable() { }
    }

    public class ItemPrefabStackSlot : MonoBehaviour
    {
        public class DisplayStack : Il2CppSystem.Object
        {
            public Item item;
            public GameObject gameObject;
        }

        public Il2CppSystem.Collections.Generic.List<DisplayStack> _instances = new();
        public Transform handle;
        public ItemContainer _container, target;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void _SetupInstance(DisplayStack displayStack) { }
    }

    public class EquipmentStackSlot : ItemPrefabStackSlot
    {
        public class EquipmentStack : DisplayStack { public EquipmentManager _eqManager; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _SetupInstance(DisplayStack displayStack) { }
    }

    public class InputManager : MonoBehaviour
    {
        public class CameraObject : Il2CppSystem.Object { public Cinemachine.Cinemachine3rdPersonFollow baseComp; }

        public CameraObject normalCamera, aimCamera, climbingCamera, lockCamera, buildCamera, insideBuildingCamera, caveCamera;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCamera() { }
    }
}

namespace SSSGame.Combat
{
    [System.Flags]
    public enum DamageFlags { None = 0, Cut = 1, Punch = 2 }

    public class DamageData : Il2CppSystem.Object
    {
        public Il2CppSystem.Object damageDealer, weapon;
        public Character damageReceiver;
        public DamageFlags damageFlags;
        public float baseDamage, result;
    }

    public class MeleeManager : MonoBehaviour
    {
        public class MeleeWeapon : Il2CppSystem.Object { public MeleeObject meleeObject; }

        public Il2CppReferenceArray<MeleeWeapon> defaultWeapons;
        // The host raises it as the game does when a swing starts dealing damage.
        public Il2CppSystem.Action<MeleeWeapon> OnBeginDamageSwing;
    }

    public class MeleeObject : MonoBehaviour
    {
        public class EffectChance : Il2CppSystem.Object { public StatusEffect effect; }

        public bool isShield;
        public GameObject WeaponObject { get; set; }
        public Il2CppReferenceArray<EffectChance> effects;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnWeaponHit(DamageData data) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDamageDealt(DamageData data) { }
    }

    public class RangedWeapon : MonoBehaviour
    {
        public LineRenderer stringRenderer;
        public Transform localStringPoint0, localStringPoint1, localStringPointArrow;
    }

    public class StatusEffectModifierTable : ScriptableObject
    {
        public enum StackingBehaviour { None, Reset }

        public int id;
        public StackingBehaviour stackingBehavior;
    }

    public class StatusEffect : Il2CppSystem.Object
    {
        public StatusEffectModifierTable table;
        public float duration;
        public bool persistent;
    }
}

namespace SSSGame.Controllers
{
    public class CharacterMovement : MonoBehaviour
    {
        public GameObject characterGeometry;
        public CapsuleCollider crouchingCollider;
        public MovementStats parameters;
        public bool isGrounded = true;
        public float velocityY, currentSprint = 1f;
        public bool canSprint = true;
        public bool IsRaven { get; set; }
        public bool IsSwimming { get; set; }
        public bool IsClimbing { get; set; }
        public bool IsCrouched { get; set; }
        public Animator GetAnimator() => characterGeometry != null ? characterGeometry.GetComponentInChildren<Animator>(true) : null;
        public float GetVelocityY() => velocityY;
        public float GetCurrentSprint() => currentSprint;
        public bool GetCanSprint() => canSprint;
    }
}

namespace SSSGame.Water
{
    public class PickupInteractionSession : InteractionSession
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.IEnumerator _WaitForAction() => new(System.Array.Empty<object>().GetEnumerator());
    }

    public class PickupCreatureInteractionSession : InteractionSession
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnTargetMatched(bool matched) { }
    }
}

namespace SSSGame.AI
{
    public class CreatureController : Fusion.NetworkBehaviour
    {
        public float movementSpeed;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float _GetMovementSpeed() => movementSpeed;
    }
}

namespace SandSailorStudio.UI
{
    public class IncreaseDecreasePanel : MonoBehaviour
    {
        public MonoBehaviour group;
        public bool AutomaticValueText { get; set; }
        public UnityEngine.Events.UnityEvent m_OnValueChanged = new(), m_OnIncrease = new(), m_OnDecrease = new();
        public Button IncreaseButton { get; set; }
        public Button DecreaseButton { get; set; }
        public TextMeshProUGUI ValueText { get; set; }
        public Image Icon { get; set; }
        public Selectable InputField { get; set; }
    }

    public class TweenAnimator : MonoBehaviour
    {
        public class Tween : Il2CppSystem.Object
        {
            public Transform target, referenceTarget;
            public ScriptableObject animation;
        }

        public Il2CppReferenceArray<Tween> tweens;
        public void SetupTweenContexts() { }
    }

    public class TweenScale : ScriptableObject
    {
        public Vector3 endScale;
        public Il2CppSystem.Object context;
    }
}

namespace SandSailorStudio.Utils
{
    public class FisherYatesRandom : Il2CppSystem.Object
    {
        private readonly System.Random _random = new();
        public int Next(int max) => _random.Next(max);
    }
}

namespace SandSailorStudio.Parameters
{
    public class MovementStats : ScriptableObject
    {
        public float speed, sprintMultiplier;
        public FloatParameterReference sprintStaminaUsage;
    }

    public class FloatParameterNode : ScriptableObject
    {
        public float value;
        public void SetValue(float value) => this.value = value;
    }

    public class FloatParameterReference : Il2CppSystem.Object
    {
        public FloatParameterNode parameter;
        public float Value => parameter != null ? parameter.value : 0f;
    }
}

namespace SandSailorStudio.Attributes
{
    public class CharacterDataSheet : ScriptableObject
    {
        public class BaseStats : Il2CppSystem.Object
        {
            public AttributeDefinition baseStat;
            public float value;
            public Il2CppSystem.Object customizationSelector;
        }

        public float vitality, stamina, staminaRegen;
        public Il2CppReferenceArray<BaseStats> baseStats = new(0);
    }

    public static class CharacterConstants
    {
        public const int c_Vitality_Attr = 1, c_Stamina_Attr = 2, c_StaminaRegen_Attr = 3;
        public const int c_Health_VAttr = 101, c_Energy_VAttr = 102;
    }

    public class AttributeManager : MonoBehaviour
    {
        public System.Collections.Generic.Dictionary<int, SandSailorStudio.Attributes.Attribute> attributes = new();
        public System.Collections.Generic.Dictionary<int, VariableAttribute> variableAttributes = new();
        public SandSailorStudio.Attributes.Attribute GetAttribute(int id) => attributes.TryGetValue(id, out var a) ? a : null;
        public VariableAttribute GetVariableAttribute(ref int id) => variableAttributes.TryGetValue(id, out var a) ? a : null;
    }

    public class VariableAttribute : Il2CppSystem.Object
    {
        public float max, value;
        public float GetValue() => value;
        public void SetValue(float value) => this.value = value;
        public void ForceRefresh() { }
    }
}

namespace SandSailorStudio
{
    public class StorageManager : MonoBehaviour
    {
        public class SessionMetadata : Il2CppSystem.Object { public string sessionId; }

        public class SessionData : Il2CppSystem.Object
        {
            public SessionMetadata metadata;
            public DataObject playerData;
        }

        public Il2CppSystem.Collections.Generic.List<SessionData> AllSessions { get; set; } = new();
    }

    public static class GameManagers
    {
        // Managers are live components, so they are found in the scene.
        public static bool TryGet<T>(out T manager) where T : MonoBehaviour
        {
            manager = null;
            foreach (var found in UnityEngine.Object.FindObjectsOfType<T>()) { manager = found; break; }
            return manager != null;
        }
    }
}

namespace SandSailorStudio.Storage
{
    /// <summary>One saved value; plain values convert to their element as the plug-in writes them.</summary>
    public class DataElement : Il2CppSystem.Object
    {
        public static implicit operator DataElement(int value) => new DataElementInt { value = value };
        public static implicit operator DataElement(bool value) => new DataElementBool { value = value };
        public static implicit operator DataElement(string value) => new DataElementString { value = value };
    }

    public class DataElementInt : DataElement { public int value; }
    public class DataElementBool : DataElement { public bool value; }
    public class DataElementString : DataElement { public string value; }

    /// <summary>Named child elements; adding under an existing name replaces it.</summary>
    public class DataObject : DataElement
    {
        private readonly Dictionary<string, DataElement> _elements = new();
        public void AddElement(string name, DataElement element) => _elements[name] = element;
        public bool TryGetElement(string name, out DataElement element) => _elements.TryGetValue(name, out element);
    }
}

namespace SandSailorStudio.Inventory
{
    public class ItemInfo : ScriptableObject
    {
        public GameObject spawnObject;
        // Every declared SpawnObject is patched, binding the result and `parent`.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject SpawnObject(Transform parent) => spawnObject == null ? null : Object.Instantiate(spawnObject, parent, false);
    }

    public class ItemContainer : Il2CppSystem.Object { }

    public class Item : Il2CppSystem.Object
    {
        public int count;
        public ItemContainer Container { get; set; }
    }

    public class EquipmentItem : Item
    {
        public bool equipped;
        public GameObject equippedObject;
        public Il2CppSystem.Collections.Generic.List<EquipPoint> activePoints = new();
        public bool IsEquipped() => equipped;
        public GameObject GetObject() => equippedObject;
        public Il2CppSystem.Collections.Generic.List<EquipPoint> GetActivePoints() => activePoints;
    }

    /// <summary>Where equipment is held on a body, tagged with ids such as the pickup handle.</summary>
    public class EquipPoint : Il2CppSystem.Object
    {
        public Transform handle;
        public Il2CppSystem.Collections.Generic.List<string> ids = new();
        public EquipmentItem currentItem;
        public bool HasId(string id) => ids.Contains(id);
        public EquipmentItem GetCurrentItem() => currentItem;
    }

    public class EquipmentManager : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<EquipPoint> equipPoints = new();
        public string pickupHandleId;
        public GameObject _displayObject;
        public GameObject GetCurrentlyShownObject() => _displayObject;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnItemEquipped(EquipmentItem item) { }
    }
}

namespace SandSailorStudio.Attributes
{
    public class Attribute : Il2CppSystem.Object
    {
        public float baseValue;
        public void SetValue(float value) => baseValue = value;
    }
}

namespace SSSGame.UI
{
    public class SelectVillagerMenu : MonoBehaviour
    {
        public class Params : Il2CppSystem.Object
        {
            public VillagerOutlet outlet;
            public int nrOfChoices;
        }

        public class ChoicePanel : MonoBehaviour { public Toggle toggle; }

        public Params _params;
        public Villager.DescriptionData _generatedSingleData;
        public Il2CppSystem.Collections.Generic.List<ChoicePanel> _choicePanels = new();
        public RectTransform ConfirmButton, CancelButton;
        public Il2CppReferenceArray<RectTransform> slotsBackgrounds;
        public TMP_Text pageTitleText, deniedMessageText;
        // Counts the game's own confirms, so the host sees whether one ran.
        public int confirmed;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnSetup() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnClosed() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void _OnConfirmButtonPressed() => confirmed++;
    }
}

namespace SSSGame.Localization
{
    public class LocalizedText : MonoBehaviour { public string key; }
}
