/*
 * Reports whether layer 0 is in, or transitioning into, either SitAtTable path. During a
 * transition only the target state counts, so blending out of the seat already reads false.
 */
using UnityEngine;
namespace AskaWolfPrototype;
internal static class FoxNativeChair
{static readonly int Player=Animator.StringToHash("Base Layer.SitAtTable.SitAtTable");
static readonly int Villager=Animator.StringToHash("Base Layer.SitAtTable");
internal static bool Read(Animator animator)
{if(animator==null||!animator.isActiveAndEnabled||!animator.isInitialized||animator.layerCount==0)return false;
var s=animator.IsInTransition(0)?animator.GetNextAnimatorStateInfo(0):animator.GetCurrentAnimatorStateInfo(0);
return s.fullPathHash==Player||s.fullPathHash==Villager;}}
