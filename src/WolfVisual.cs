/*
 * Wraps a FoxRig behind a small API that tracks the current clip name, adds a chair height offset,
 * and applies work-station placement. Select and Tick share ClipName, so the chair lift follows
 * whichever clip was selected last. A static SessionFailed flag blocks further creation after any
 * failed setup.
 */
using UnityEngine;
namespace AskaWolfPrototype;
internal sealed class WolfVisual : System.IDisposable
{
    internal string ClipName { get; private set; } = "wolf_idle";
    /// <summary>
    /// Counter that increases whenever Select changes the clip or forces a restart.
    /// </summary>
    internal uint Animation { get; private set; }
    internal GameObject Root;
    private FoxRig _fox;
    internal bool ChairPose;
    private float _chairLift;
    private readonly FoxBellowsPlacement _bellows = new();
    private readonly FoxAnvilPlacement _anvil = new();
    private readonly FoxResearchPlacement _research = new();
    private readonly FoxCarpentryPlacement _carpentry = new();
    internal static bool SessionFailed;
    internal Transform ShieldSide => _fox?.ShieldSide;
    internal Transform CameraHead => _fox?.CameraHead;
    internal Transform CombatFocus => _fox?.CombatFocus;
    internal static WolfVisual Create(Transform parent, bool fox = true)
    {
        // Static, so one failed Create blocks every later Create for the rest of the process.
        if (SessionFailed) throw new System.InvalidOperationException("Fox visual setup is locked until restart.");
        WolfVisual visual = new();
        try { visual._fox = FoxRig.Create(parent); visual.Root = visual._fox.Root; return visual; }
        catch { SessionFailed = true; visual.Dispose(); throw; }
    }
    internal Transform ItemSocket(bool working) => working ? _fox.WorkingPaw : _fox.Mouth;
    internal float PlaybackTime => _fox.PlaybackTime;
    internal void FollowNetworkTime(float time) => _fox.FollowNetworkTime(time);
    internal void Select(string name, bool restart = false)
    {
        // The chair mapping is applied before the comparison, so ClipName stores the chair
        // variant.
        if (ChairPose) name = FoxChairPose.OnChair(name);
        if (restart || ClipName != name) { ClipName = name; Animation++; }
        _fox.Select(FoxChairPose.Animation(name), restart);
    }
    internal float Length(string name) => _fox.Length(FoxChairPose.Animation(name));
    internal void Tick(float delta, float speed)
    {
        _fox.Tick(delta, speed);
        // Eases toward the chair height at 2.2 units per second. A delta of 0.1 moves at most
        // 0.22, and a negative delta is clamped to zero.
        _chairLift = Mathf.MoveTowards(_chairLift, FoxChairPose.IsChair(ClipName) ? FoxChairPose.Height : 0f, Mathf.Max(0f, delta) * 2.2f);
        Root.transform.position += Vector3.up * _chairLift;
    }
    internal void ApplyWorkPlacement(float dt)
    {
        // All four placements receive the same root and clip name in this fixed order each call.
        _bellows.Apply(Root.transform, ClipName, dt);
        _anvil.Apply(Root.transform, ClipName, dt);
        _research.Apply(Root.transform, ClipName, dt);
        _carpentry.Apply(Root.transform, ClipName, dt);
    }
    internal void FollowNativePhase(float phase) => _fox.FollowNativePhase(phase);
    internal void ApplyDamage(float elapsed, float strength) => _fox.ApplyDamage(elapsed, strength);
    internal void SetColors(FoxPalette palette) => _fox.SetColors(palette);
    public void Dispose() { _fox?.Dispose(); _fox = null; Root = null; }
}
