/*
 * Detects a roll or dodge on layer 0 only and returns its clamped phase and state hash. The
 * current state is kept unless a transition leads into a listed state, so a roll that is blending
 * out still counts. A normalized time of 1.3 gives phase 1.
 */
using System.Collections.Generic;
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeDodge
{static readonly HashSet<int> States=new(){
Animator.StringToHash("Base Layer.OneHandedLocomotion.Roll_OneHandedLocomotion"),
Animator.StringToHash("Base Layer.OneHandedLocomotion.Dodge"),
Animator.StringToHash("Base Layer.TwoHandedLocomotion.Roll_TwoHandedLocomotion"),
Animator.StringToHash("Base Layer.TwoHandedLocomotion.Roll 0"),
Animator.StringToHash("Base Layer.Bow.Roll_Bow")};
internal static bool Read(Animator animator,out float phase,out int stateHash)
{phase=0;stateHash=0;if(animator==null||animator.layerCount==0)return false;
var s=animator.GetCurrentAnimatorStateInfo(0);if(animator.IsInTransition(0)){var n=animator.GetNextAnimatorStateInfo(0);if(States.Contains(n.fullPathHash))s=n;}
if(!States.Contains(s.fullPathHash))return false;phase=Mathf.Clamp01(s.normalizedTime);stateHash=s.fullPathHash;return true;}}
