/*
 * Times one 1.05-second pickup that Begin won't restart while it runs. Tick drains the timer,
 * ignores negative deltas and reports whether the pickup still plays.
 */
using System;
namespace AskaWolfPrototype;
internal sealed class FoxPickupAnimation
{internal const float Duration=1.05f;float _remaining;
/// <summary>
/// The | operator binds tighter than &amp;&amp;, so blocked always interrupts. Otherwise an
/// interrupt needs an unconfirmed transfer plus either speed above 1.2 or work.
/// </summary>
internal static bool ShouldInterrupt(bool confirmedTransfer,float speed,bool working,bool blocked)=>blocked||(!confirmedTransfer&&speed>1.2f|working);
internal bool Begin(){if(_remaining>0)return false;_remaining=Duration;return true;}
internal bool Tick(float delta,bool interrupted)
{if(interrupted)Reset();_remaining=Math.Max(0,_remaining-Math.Max(0,delta));return _remaining>0;}
internal void Reset(){_remaining=0;}}
