namespace AskaWolfPrototype;

/// <summary>
/// The visible Fox settings belong only to their slot while a save preview is open.
/// Completing slot 3's save must not change slot 1 or slot 2, and selecting another slot
/// resumes that slot's own live Human/Wolf preference.
/// </summary>
internal sealed class WolfPreviewIdentity
{
    private bool _saveMode;
    private bool _savedWolf;
    private string _requested;
    private string _resolved;

    internal void BeginSave(string session)
    {
        _saveMode = true;
        _requested = session;
        _resolved = null;
        _savedWolf = false;
    }

    internal void SelectCharacter()
    {
        _saveMode = _savedWolf = false;
        _requested = _resolved = null;
    }

    /// <summary>
    /// Resolution is needed only once for the requested slot, and only while that slot is the one
    /// shown.
    /// </summary>
    internal bool NeedsResolution(string shown)
        => _saveMode && !string.IsNullOrEmpty(shown) && shown == _requested && _resolved != shown;

    internal void Resolve(string shown, bool wolf)
    {
        if (!NeedsResolution(shown))
        {
            return;
        }
        _resolved = shown;
        _savedWolf = wolf;
    }

    /// <summary>
    /// In save mode the answer is true only when the resolved slot is both the requested and the
    /// shown one; during a slot switch it is false.
    /// </summary>
    internal bool IsWolf(bool pickerWolf, string shown)
        => _saveMode ? _savedWolf && _resolved != null && _resolved == _requested && _resolved == shown
                     : pickerWolf;
}
