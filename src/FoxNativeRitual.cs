/*
 * Finds a ritual clip, reading the active layers from the highest index down. The borrow flag
 * given to Signals.Read is true only when that layer is in Shaman Praying and
 * FoxResearchContext.For(player) holds. For every other state the context check is not called at
 * all.
 */
using SSSGame;
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeRitual
{internal static readonly FoxRitualAnimation Signals=new(Animator.StringToHash);
static readonly int Pray=Animator.StringToHash("Actions.Religion.Shaman Praying");
internal static bool Read(Animator animator,PlayerCharacter player,out string clip,out float phase)
{clip=null;phase=0;if(animator==null||!animator.isActiveAndEnabled||!animator.isInitialized)return false;
for(var i=animator.layerCount-1;i>=0;i--){if(i>0&&animator.GetLayerWeight(i)<=0.001f)continue;
var s=animator.IsInTransition(i)?animator.GetNextAnimatorStateInfo(i):animator.GetCurrentAnimatorStateInfo(i);
var borrow=s.fullPathHash==Pray&&FoxResearchContext.For(player);
if(Signals.Read(s.fullPathHash,s.normalizedTime,s.loop,borrow,out clip,out phase))return true;}
return false;}}
