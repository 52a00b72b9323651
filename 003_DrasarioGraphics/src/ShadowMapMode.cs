/*
 * Lists the shadow-map filtering choices, from hard edges through PCSS.
 */
using UnityEngine;

namespace Drasario.Graphics
{
	public enum ShadowMapMode
	{
		Hard,
		Blur,
		Dithering,
		EdgeSmooth,
		PCSS
	}
}
