/*
 * Maps a player animator event and its sound bank name to a wolf voice kind, and each kind to a
 * volume factor.
 */
namespace AskaWolfPrototype;

internal enum FoxVoiceKind { None, Snarl, Pain, Death, Howl }

internal static class FoxVoiceMapping
{
    internal static FoxVoiceKind Classify(string eventName,string bank)=>(eventName,bank) switch
    { ("AttackShort","RagnarAttackShort") or ("AttackShort","AskaAttackShort") or ("AttackLong","RagnarAttackLong") or
      ("AttackLong","AskaAttackLong") => FoxVoiceKind.Snarl,
      ("TakeDamage","RagnarTakeDamage") or ("TakeDamage","AskaTakeDamage") => FoxVoiceKind.Pain,
      ("Death","AskaDeath") or ("Death","RagnarDeath") => FoxVoiceKind.Death,
      ("Skal","RagnarSkal") or ("Skal","AskaSkal") => FoxVoiceKind.Howl, _ => FoxVoiceKind.None };

    /// <summary>
    /// For example, a Snarl event at volume 0.8 plays at 0.8 × 0.7 = 0.56, while Death and None
    /// keep the original scale.
    /// </summary>
    internal static float Volume(FoxVoiceKind kind)=>kind switch{FoxVoiceKind.Snarl=>.7f,FoxVoiceKind.Pain=>.65f,FoxVoiceKind.Howl=>.5f,_=>1f};
}
