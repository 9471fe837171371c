/*
 * Maps emote and seated state paths to fox clip names and picks one across the active layers. A
 * transition's target is read only when that target is itself listed. Wave and cheer clips (rank
 * 2) beat sit clips (rank 1), and on equal rank the lower layer keeps its choice.
 */
using System.Collections.Generic;
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeEmotes
{static readonly Dictionary<int,string> States=new(){
[Animator.StringToHash("Actions.Emotes.sit_Emotes")]="fox_sit_down",
[Animator.StringToHash("Actions.Emotes.Sit Idle")]="fox_sit",
[Animator.StringToHash("Actions.Emotes.Sit Up")]="fox_sit_up",
[Animator.StringToHash("Actions.Emotes.Wave")]="fox_emote_wave",
[Animator.StringToHash("Actions.Emotes.Cheer")]="fox_emote_cheer",
[Animator.StringToHash("UpperBody.Wave Feast")]="fox_emote_wave_seated",
[Animator.StringToHash("UpperBody.Cheer Feast")]="fox_emote_cheer_seated",
[Animator.StringToHash("UpperBody.Skal Feast")]="fox_emote_cheer_seated",
[Animator.StringToHash("UpperBody.Skal")]="fox_emote_cheer_seated",
[Animator.StringToHash("Base Layer.SitAtTable.SitAtTable")]="fox_sit"};
internal static string Read(Animator animator,out float phase)
{phase=0;if(animator==null)return null;string clip=null;var priority=-1;
for(var i=0;i<animator.layerCount;i++){if(i>0&&animator.GetLayerWeight(i)<=0.001f)continue;
var s=animator.GetCurrentAnimatorStateInfo(i);if(animator.IsInTransition(i)){var n=animator.GetNextAnimatorStateInfo(i);if(States.ContainsKey(n.fullPathHash))s=n;}
if(!States.TryGetValue(s.fullPathHash,out var value))continue;
var rank=value.StartsWith("fox_emote_")?2:1;
// fox_sit loops, so a time of 2.4 becomes 0.4 and a negative time becomes 0; other clips clamp, so
// 1.3 becomes 1.
if(rank>priority){clip=value;priority=rank;phase=value=="fox_sit"?Mathf.Repeat(Mathf.Max(0,s.normalizedTime),1):Mathf.Clamp01(s.normalizedTime);}}
return clip;}}
