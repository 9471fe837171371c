/*
 * Unity component that owns one WolfController for the local player, created with a null target,
 * and one for each remote co-op player, keyed by instance ID. It fans game events out to all
 * controllers and, for most events, to FoxVillagers too. Update ticks co-op and villagers, updates
 * the local controller, then syncs the remote set. LateUpdate runs previews and villager display,
 * then each controller, then sends local state. A controller's exception goes to its own Fail.
 */
using System.Collections.Generic;
using SandSailorStudio.Inventory;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

public sealed class WolfBehaviour:MonoBehaviour
{
    private WolfController _controller;
    /// <summary>
    /// Remote controllers keyed by the native player's instance ID.
    /// </summary>
    private readonly Dictionary<int,WolfController> _remotes=new();
    private readonly HashSet<int> _seen=new();
    private readonly List<int> _removed=new();
    internal WolfVisual LocalCameraVisual=>_controller?.CameraVisual;

    /// <summary>
    /// Native-pointer constructor, as Il2CppInterop requires for types registered into the IL2CPP
    /// runtime.
    /// </summary>
    public WolfBehaviour(nint pointer):base(pointer){}

    /// <summary>
    /// Runs the local controller first, then the remotes; an exception here stops the remaining
    /// calls.
    /// </summary>
    private void Each(System.Action<WolfController> action)
    {
        if(_controller!=null)action(_controller);
        foreach(var controller in _remotes.Values)action(controller);
    }

    /// <summary>
    /// Dodge, Pickup, WorkPulse and QuickPickup reach only the controllers, not the villagers.
    /// </summary>
    internal void Dodge(GameObject owner)=>Each(c=>c.Dodge(owner));
    internal void Consume(GameObject owner,string clip,float duration)
    {
        Each(c=>c.Consume(owner,clip,duration));
        FoxVillagers.Each(v=>v.Consume(owner,clip,duration));
    }
    internal void Pickup(GameObject owner)=>Each(c=>c.Pickup(owner,false));
    internal void NativeAction(GameObject owner,string clip)
    {
        Each(c=>c.NativeAction(owner,clip));
        FoxVillagers.Each(v=>v.NativeAction(owner,clip));
    }
    internal void WorkPulse(GameObject owner)=>Each(c=>c.WorkPulse(owner));
    internal void QuickPickup(GameObject owner)=>Each(c=>c.Pickup(owner,true));
    internal void SpawnedHandProp(GameObject prop,Transform parent)
    {
        Each(c=>c.SpawnedHandProp(prop,parent));
        FoxVillagers.Each(v=>v.SpawnedHandProp(prop,parent));
    }
    internal void CraftProps(CraftInteractionDisplay display,InteractionSession session)
    {
        Each(c=>c.CraftProps(display,session));
        FoxVillagers.Each(v=>v.CraftProps(display,session));
    }
    internal void StackProp(EquipmentManager owner,GameObject prop)
    {
        Each(c=>c.StackProp(owner,prop));
        FoxVillagers.Each(v=>v.StackProp(owner,prop));
    }
    internal void SlotProp(ItemPrefabStackSlot slot,GameObject prop)
    {
        Each(c=>c.SlotProp(slot,prop));
        FoxVillagers.Each(v=>v.SlotProp(slot,prop));
    }
    internal void ConsumptionDisplay(ConsumableDisplayer display)
    {
        Each(c=>c.ConsumptionDisplay(display));
        FoxVillagers.Each(v=>v.ConsumptionDisplay(display));
    }

    public void Update()
    {
        WolfSelection.Guard("co-op update",FoxCoop.Tick);
        WolfSelection.Guard("fox villagers",FoxVillagers.Tick);
        // The local controller is created lazily; if its constructor throws, _controller stays
        // null and no Fail is called.
        try{(_controller??=new WolfController(null)).Update();}catch(System.Exception e){_controller?.Fail(e);}
        // _seen is rebuilt each frame so remotes missing from the player list can be found
        // afterwards.
        _seen.Clear();
        foreach(var player in FoxCoop.Players())
        {
            if(player==FoxCoop.Local)continue;
            var id=player.GetInstanceID();_seen.Add(id);
            // An existing remote display is replaced only when its native character changes.
            if(_remotes.TryGetValue(id,out var existing)&&existing.Target!=player){existing.Dispose();_remotes.Remove(id);}
            if(!_remotes.TryGetValue(id,out var controller))_remotes[id]=controller=new WolfController(player);
            try{controller.Update();}catch(System.Exception e){controller.Fail(e);}
        }
        // Keys are collected first because the dictionary cannot be changed while it is
        // enumerated.
        _removed.Clear();
        foreach(var pair in _remotes)if(!_seen.Contains(pair.Key)){pair.Value.Dispose();_removed.Add(pair.Key);}
        foreach(var id in _removed)_remotes.Remove(id);
    }

    public void LateUpdate()
    {
        WolfSelection.TickPreviews();
        WolfSelection.Guard("fox villager display",FoxVillagers.LateUpdate);
        Each(controller=>{try{controller.LateUpdate();}catch(System.Exception e){controller.Fail(e);}});
        // State is sent only once a local controller exists.
        if(_controller!=null)WolfSelection.Guard("co-op send",()=>FoxCoop.Send(_controller));
    }

    /// <summary>
    /// Disposes every controller; the next Update creates a fresh local one.
    /// </summary>
    internal void ClearPlayers()
    {
        FoxCamera.Reset();
        _controller?.Dispose();_controller=null;
        foreach(var controller in _remotes.Values)controller.Dispose();
        _remotes.Clear();
    }

    /// <summary>
    /// Also resets co-op and villager state, which ClearPlayers leaves intact.
    /// </summary>
    public void OnDestroy()
    {
        ClearPlayers();
        FoxCoop.Reset();
        FoxVillagers.Reset();
    }
}
