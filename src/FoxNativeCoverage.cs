/*
 * Passes each active layer's state to Signals.TryChoose, threading the chosen clip, phase and
 * priority by reference so each layer is weighed against what lower layers picked. The result is
 * true once some layer has set a clip.
 */
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeCoverage
{internal static readonly FoxCoverageAnimation Signals=new(Animator.StringToHash);
internal static bool Read(Animator animator,float speed,out string clip,out float phase,out int priority)
{clip=null;phase=0;priority=-1;if(animator==null||!animator.isActiveAndEnabled||!animator.isInitialized)return false;
for(var i=0;i<animator.layerCount;i++){if(i>0&&animator.GetLayerWeight(i)<=0.001f)continue;
var s=animator.IsInTransition(i)?animator.GetNextAnimatorStateInfo(i):animator.GetCurrentAnimatorStateInfo(i);
Signals.TryChoose(s.fullPathHash,s.normalizedTime,s.loop,speed,ref clip,ref phase,ref priority);}
return clip!=null;}}
