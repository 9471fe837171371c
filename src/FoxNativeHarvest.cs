/*
 * Finds a harvest clip and phase from the lowest matching active layer, reading transition
 * targets. The fourth Signals.Read argument is fixed at false here, where FoxNativeSkin passes its
 * female flag.
 */
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeHarvest
{internal static readonly FoxHarvestAnimation Signals=new(Animator.StringToHash);
internal static bool Read(Animator animator,out string clip,out float phase)
{clip=null;phase=0;if(animator==null||!animator.isActiveAndEnabled||!animator.isInitialized)return false;
for(var i=0;i<animator.layerCount;i++){if(i>0&&animator.GetLayerWeight(i)<=0.001f)continue;
var s=animator.IsInTransition(i)?animator.GetNextAnimatorStateInfo(i):animator.GetCurrentAnimatorStateInfo(i);
if(Signals.Read(s.fullPathHash,s.normalizedTime,s.loop,false,out clip,out phase))return true;}
return false;}}
