/*
 * Recognises the ground and tall skinning states, with an optional fallback to harvest states.
 * Read scans the active layers upward and reads transition targets, while ReadState checks one
 * state without needing an animator.
 */
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeSkin
{
internal static readonly int Ground=Animator.StringToHash("Actions.Skinning");
internal static readonly int Tall=Animator.StringToHash("Actions.SkinningTall");
internal static bool Read(Animator animator,bool villager,bool female,bool skinHarvest,out string clip,out float phase)
{clip=null;phase=0;if(animator==null||!animator.isActiveAndEnabled||!animator.isInitialized)return false;
for(var i=0;i<animator.layerCount;i++){if(i>0&&animator.GetLayerWeight(i)<=0.001f)continue;
var s=animator.IsInTransition(i)?animator.GetNextAnimatorStateInfo(i):animator.GetCurrentAnimatorStateInfo(i);
if(ReadState(s.fullPathHash,s.normalizedTime,s.loop,villager,female,skinHarvest,out clip,out phase))return true;}
return false;}
internal static bool ReadState(int state,float time,bool loop,bool villager,bool female,bool skinHarvest,out string clip,out float phase)
{if(FoxSkinAnimation.Read(state,Ground,Tall,time,loop,villager,female,out clip,out phase))return true;
// The harvest fallback runs only when skinHarvest is set, so BorrowHarvest always receives true
// for it. Without the fallback, the outputs stay as FoxSkinAnimation.Read left them.
if(!skinHarvest||!FoxNativeHarvest.Signals.Read(state,time,loop,female,out var harvestClip,out var harvestPhase))return false;
return FoxSkinAnimation.BorrowHarvest(skinHarvest,harvestClip,harvestPhase,out clip,out phase);}}
