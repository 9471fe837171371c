/*
 * Stores coat and eye as indices into the name tables. Indices out of range become 0, and changes
 * wrap around.
 */
namespace AskaWolfPrototype;
internal readonly record struct FoxPalette
{
internal static readonly string[] Coats={"Red","Gold","Silver","Arctic","Brown","Black"};
internal static readonly string[] Eyes={"Green","Amber","Blue","Brown","Gray","Violet"};
internal int Coat{get;}
internal int Eye{get;}
internal FoxPalette(int coat,int eye){Coat=coat>=0&&coat<Coats.Length?coat:0;Eye=eye>=0&&eye<Eyes.Length?eye:0;}
/// <summary>
/// Adding Length to delta%Length makes the step nonnegative: coat 1 with delta -8 gives
/// (1-2+6)%6=5.
/// </summary>
internal FoxPalette ChangeCoat(int delta)=>new((Coat+delta%Coats.Length+Coats.Length)%Coats.Length,Eye);
internal FoxPalette ChangeEye(int delta)=>new(Coat,(Eye+delta%Eyes.Length+Eyes.Length)%Eyes.Length);
}
