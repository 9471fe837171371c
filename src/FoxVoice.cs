/*
 * Replaces the player's human vocal sound events with wolf sound banks taken from the wolf spawn
 * prefab, and puts the original event arrays back when suspended, on error or on disposal. Tick
 * scans at most once per second of unscaled time and loads the three wolf banks before touching
 * any component. Each changed AnimatorEventPlaySounds under the player gets a fresh array in which
 * only classified entries are swapped, and a Binding keeps both arrays so Dispose can restore
 * them. After an exception, _failed stops every later scan.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.Inventory;
using SSSGame;
using UnityEngine;
namespace AskaWolfPrototype;
internal sealed class FoxVoice : System.IDisposable
{
    /// <summary>
    /// One component's original event array together with the array installed in its place.
    /// </summary>
    private sealed class Binding
    {
        internal AnimatorEventPlaySounds Owner;
        internal Il2CppReferenceArray<AnimatorEventPlaySounds.SoundEvent> Original, Replacement;
    }
    private readonly System.Collections.Generic.List<Binding> _bindings = new();
    private SoundsList _snarl,_cry,_howl;
    private float _nextScan;
    private bool _failed;
    internal void Tick(Character player,bool suspended)
    { if(suspended||player==null){Dispose();return;} if(_failed||Time.unscaledTime<_nextScan)return; _nextScan=Time.unscaledTime+1f;
        try{LoadWolfBanks();
            foreach(var owner in player.GetComponentsInChildren<AnimatorEventPlaySounds>(true))
            { var events=owner.events; if(events==null)continue;
                // A binding whose replacement is still installed means nothing changed; otherwise
                // the current array becomes the new original.
                var existing=_bindings.Find(b=>b.Owner==owner);
                if(existing!=null&&Same(events,existing.Replacement))continue;
                if(existing!=null)_bindings.Remove(existing);
                // Unclassified entries are copied by reference, so the new array differs only in
                // the swapped slots.
                var replaced=new AnimatorEventPlaySounds.SoundEvent[events.Length]; int count=0;
                for(int i=0;i<events.Length;i++)
                { var source=events[i]; replaced[i]=source; if(source==null||source.soundsList==null)continue;
                    var kind=FoxVoiceMapping.Classify(source.animatorEvent,source.soundsList.name); if(kind==FoxVoiceKind.None)continue;
                    // Pain and Death both fall through to the WolfDeath bank.
                    replaced[i]=new AnimatorEventPlaySounds.SoundEvent{animatorEvent=source.animatorEvent,audioSource=source.audioSource,
                        soundsList=kind==FoxVoiceKind.Howl?_howl:kind==FoxVoiceKind.Snarl?_snarl:_cry,
                        volmeScale=source.volmeScale*FoxVoiceMapping.Volume(kind)}; count++;
                }
                // Components with no matched events get neither a new array nor a binding.
                if(count==0)continue; var replacement=new Il2CppReferenceArray<AnimatorEventPlaySounds.SoundEvent>(replaced);
                _bindings.Add(new Binding{Owner=owner,Original=events,Replacement=replacement}); owner.events=replacement;
                Plugin.Logger.LogInfo($"Fox voice: replaced {count} human vocal events on {owner.name} with native wolf sounds.");
            }
        }catch(System.Exception e){_failed=true;Dispose();Plugin.Logger.LogError("Fox voice replacement disabled; original audio restored: "+e);}
    }
    private void LoadWolfBanks()
    { if(_snarl!=null&&_cry!=null&&_howl!=null)return;
        var source=Resources.Load<ItemInfo>("item_population_wolf")?.spawnObject;
        if(source==null)throw new System.InvalidOperationException("Native wolf sound source unavailable.");
        foreach(var owner in source.GetComponentsInChildren<AnimatorEventPlaySounds>(true)) if(owner.events!=null)foreach(var sound in owner.events)
        { var list=sound?.soundsList; if(list==null||list.clips==null||list.clips.Count==0)continue;
            // If a bank name appears more than once, the last non-empty match wins.
            if(list.name=="WolfBark")_snarl=list; else if(list.name=="WolfDeath")_cry=list; else if(list.name=="WolfHowl")_howl=list; }
        if(_snarl==null||_cry==null||_howl==null)throw new System.InvalidOperationException("WolfBark/WolfDeath/WolfHowl sound banks were not found.");
    }
    /// <summary>
    /// Compares native pointers rather than wrapper objects; a null on either side counts as
    /// different.
    /// </summary>
    private static bool Same(Il2CppReferenceArray<AnimatorEventPlaySounds.SoundEvent> a,Il2CppReferenceArray<AnimatorEventPlaySounds.SoundEvent> b)=>
        a!=null&&b!=null&&a.Pointer==b.Pointer;
    public void Dispose()
    { foreach(var binding in _bindings)if(binding.Owner!=null&&Same(binding.Owner.events,binding.Replacement))binding.Owner.events=binding.Original;
        // Resetting _nextScan lets the next unsuspended Tick scan at once.
        _bindings.Clear();_snarl=_cry=_howl=null;_nextScan=0;
    }
}
