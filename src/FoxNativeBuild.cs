/*
 * Checks the animator for the Actions.Build state by passing each layer's state to
 * FoxBuildAnimation.Read. Layer 0 is always read and other layers only above 0.001 weight; a
 * transition reads its target state, and the lowest matching layer wins.
 */
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeBuild
{internal static readonly int State=Animator.StringToHash("Actions.Build");
internal static bool Read(Animator animator,bool villager,bool alternate,out string clip,out float phase)
{clip=null;phase=0;if(animator==null||!animator.isActiveAndEnabled||!animator.isInitialized)return false;
for(var i=0;i<animator.layerCount;i++){if(i>0&&animator.GetLayerWeight(i)<=0.001f)continue;
var s=animator.IsInTransition(i)?animator.GetNextAnimatorStateInfo(i):animator.GetCurrentAnimatorStateInfo(i);
if(FoxBuildAnimation.Read(s.fullPathHash,State,s.normalizedTime,s.loop,villager,alternate,out clip,out phase))return true;}
return false;}}
