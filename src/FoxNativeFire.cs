/*
 * Finds a fire clip by asking Signals.Read about each active layer from the highest index down, so
 * the topmost matching layer wins and layer 0 is read last. Transitions read their target state.
 */
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeFire
{internal static readonly FoxFireAnimation Signals=new(Animator.StringToHash);
internal static bool Read(Animator animator,out string clip)
{clip=null;if(animator==null||!animator.isActiveAndEnabled||!animator.isInitialized)return false;
for(var i=animator.layerCount-1;i>=0;i--){if(i>0&&animator.GetLayerWeight(i)<=0.001f)continue;
var s=animator.IsInTransition(i)?animator.GetNextAnimatorStateInfo(i):animator.GetCurrentAnimatorStateInfo(i);
if(Signals.Read(s.fullPathHash,s.normalizedTime,out clip))return true;}
return false;}}
