/*
 * Keeps a player's name tag floating above the fox's mouth and puts it back later. Tick swaps tags
 * through Dispose and caches each new tag's parent and local position, and Owns tells the tag's
 * renderers apart from other renderers.
 */
using SSSGame;
using SSSGame.UI;
using UnityEngine;
namespace AskaWolfPrototype;
internal sealed class FoxNameTag:System.IDisposable
{PlayerNameTag _tag;Transform _parent;Vector3 _position;
internal static bool Owns(PlayerCharacter player,Renderer renderer){var t=player?.nameTag;if(t==null||renderer==null)return false;var r=renderer.transform;return r==t.transform||r.IsChildOf(t.transform)||t.nameText!=null&&(r==t.nameText.transform||r.IsChildOf(t.nameText.transform));}
/// <summary>
/// A null mouth still caches the tag but leaves it where it is; otherwise the tag sits 0.35 world
/// units above the mouth.
/// </summary>
internal void Tick(PlayerCharacter player,Transform mouth){var t=player?.nameTag;if(t!=_tag){Dispose();if(t!=null){_tag=t;_parent=t.transform.parent;_position=t.transform.localPosition;}}if(_tag==null||mouth==null)return;var p=mouth.position;p.y+=0.35f;_tag.transform.position=p;}
/// <summary>
/// The tag is restored only while its parent is unchanged, since the cached local position is
/// relative to that parent.
/// </summary>
public void Dispose(){if(_tag!=null&&_tag.transform.parent==_parent)_tag.transform.localPosition=_position;_tag=null;_parent=null;}
}
