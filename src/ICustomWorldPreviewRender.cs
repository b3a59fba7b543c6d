/*
 * Contract for types that supply a sprite to show as a world preview.
 */
using UnityEngine;

public interface ICustomWorldPreviewRender
{
	Sprite worldPreviewSprite { get; }
}
