/*
 * Finds a smithing clip and phase from the highest-index matching active layer down to layer 0. It
 * reads transition targets and passes the villager and female flags straight to Signals.Read.
 */
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeSmith
{internal static readonly FoxSmithAnimation Signals=new(Animator.StringToHash);
internal static bool Read(Animator animator,bool villager,bool female,out string clip,out float phase)
{clip=null;phase=0;if(animator==null||!animator.isActiveAndEnabled||!animator.isInitialized)return false;
for(var i=animator.layerCount-1;i>=0;i--){if(i>0&&animator.GetLayerWeight(i)<=0.001f)continue;
var s=animator.IsInTransition(i)?animator.GetNextAnimatorStateInfo(i):animator.GetCurrentAnimatorStateInfo(i);
if(Signals.Read(s.fullPathHash,s.normalizedTime,s.loop,villager,female,out clip,out phase))return true;}
return false;}}
