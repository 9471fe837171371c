namespace AskaWolfPrototype;

// Tracks the remaining time of a remote pickup clip. Each animation is observed
// once; the window stays open until the clip's remaining time has passed.
internal sealed class FoxRemotePickupWindow
{
    private bool _observed;
    private uint _animation;
    private float _until;

    /// <summary>
    /// Returns whether the window is open. Time already played, clipTime plus age, is subtracted
    /// from one unit; 0.3 and 0.2 at now 10 open it until 10.5.
    /// </summary>
    internal bool Observe(bool pickup, uint animation, float clipTime, float age, float now)
    {
        if (pickup && (!_observed || animation != _animation))
        {
            _observed = true;
            _animation = animation;
            float remaining = 1f - clipTime - age;
            // An already finished clip leaves the previous end time in place.
            if (remaining > 0f) _until = now + remaining;
        }

        return now < _until;
    }

    /// <summary>
    /// Clearing the observed flag lets the same animation id open a new window.
    /// </summary>
    internal void Reset()
    {
        _observed = false;
        _until = 0f;
    }
}
