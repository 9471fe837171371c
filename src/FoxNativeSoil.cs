/*
 * Finds a soil clip and phase from the lowest-index matching layer, reading transition targets and
 * passing the alternate flag to Signals.Read. Layers other than 0 are skipped at 0.001 weight or
 * less.
 */
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeSoil
{internal static readonly FoxSoilAnimation Signals=new(Animator.StringToHash);
internal static bool Read(Animator animator,bool alternate,out string clip,out float phase)
{clip=null;phase=0;if(animator==null||!animator.isActiveAndEnabled||!animator.isInitialized)return false;
for(var i=0;i<animator.layerCount;i++){if(i>0&&animator.GetLayerWeight(i)<=0.001f)continue;
var s=animator.IsInTransition(i)?animator.GetNextAnimatorStateInfo(i):animator.GetCurrentAnimatorStateInfo(i);
if(Signals.Read(s.fullPathHash,s.normalizedTime,s.loop,alternate,out clip,out phase))return true;}
return false;}}
