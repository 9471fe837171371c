/*
 * Harmony postfixes that turn game interaction events into fox visuals. Pickups and creature
 * pickups start the player pickup and the villager fox_pickup action. Gather starts and non-impact
 * harvest swings send a work pulse, and native action names are translated by FoxActionMapping.
 * Each postfix catches its own exceptions and logs a warning, so a failed visual never propagates
 * into the patched game method.
 */
using HarmonyLib;
using System;
using SSSGame;
using SSSGame.Water;
namespace AskaWolfPrototype;
/// <summary>
/// Runs after _WaitForAction returns, and a null coroutine result skips both calls. The agent is
/// cast once as a player agent and once as a villager, and a null Plugin.Behaviour skips the player
/// call.
/// </summary>
[HarmonyPatch(typeof(PickupInteractionSession),"_WaitForAction")]internal static class FoxPickupHooks
{static void Postfix(PickupInteractionSession __instance,Il2CppSystem.Collections.IEnumerator __result)
{try{if(__result==null)return;var player=__instance.Agent?.TryCast<PlayerInteractionAgent>()?.GetCharacter();
if(player!=null)Plugin.Behaviour?.Pickup(player.gameObject);
FoxVillagers.Action(__instance.Agent?.TryCast<Villager>(),"fox_pickup");}
catch(Exception e){Plugin.Logger.LogWarning("Fox pickup visual skipped: "+e.Message);}}}
/// <summary>
/// A null mapping means the action name has no fox counterpart, so it is ignored.
/// </summary>
[HarmonyPatch(typeof(CharacterGeometry),"TriggerAction")]internal static class FoxNativeActionHook
{static void Postfix(CharacterGeometry __instance,string actionName)
{try{var action=FoxActionMapping.Action(actionName);if(action!=null)Plugin.Behaviour?.NativeAction(__instance.gameObject,action);}
catch(Exception e){Plugin.Logger.LogWarning("Fox action visual skipped: "+e.Message);}}}
[HarmonyPatch(typeof(PickupCreatureInteractionSession),"_OnTargetMatched")]internal static class FoxCreaturePickupHook
{static void Postfix(PickupCreatureInteractionSession __instance,bool matched)
{try{if(!matched)return;var player=__instance.Agent?.TryCast<PlayerInteractionAgent>()?.GetCharacter();
if(player!=null)Plugin.Behaviour?.Pickup(player.gameObject);
FoxVillagers.Action(__instance.Agent?.TryCast<Villager>(),"fox_pickup");}
catch(Exception e){Plugin.Logger.LogWarning("Fox creature pickup visual skipped: "+e.Message);}}}
[HarmonyPatch(typeof(PlayerGatherInteractionConfig.PlayerGatherInteractionSession),"BeginAction")]internal static class FoxGatherStartedHook
{static void Postfix(PlayerGatherInteractionConfig.PlayerGatherInteractionSession __instance)
{try{var player=__instance.PlayerAgent?.GetCharacter();if(player!=null)Plugin.Behaviour?.WorkPulse(player.gameObject);}
catch(Exception e){Plugin.Logger.LogWarning("Fox gather visual skipped: "+e.Message);}}}
[HarmonyPatch(typeof(PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession),"_OnBeginDamageSwing")]internal static class FoxHarvestSwingHook
{static void Postfix(PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession __instance)
{try{if(__instance.SessionState!=InteractionSessionState.Ongoing)return;
var player=__instance.PlayerAgent?.GetCharacter();
if(player!=null)
{if(FoxActionMapping.ImpactHarvest(__instance.HarvestInteraction?.GetAttackMoveset()?.name))
Plugin.Behaviour?.NativeAction(player.gameObject,"wolf_attack1");
else Plugin.Behaviour?.WorkPulse(player.gameObject);}}
catch(Exception e){Plugin.Logger.LogWarning("Fox harvest visual skipped: "+e.Message);}}}
