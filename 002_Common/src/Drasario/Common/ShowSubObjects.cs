/*
 * Declares a marker attribute that takes no arguments and holds no data.
 */
using System;

namespace Drasario.Common
{
	public class ShowSubObjects : Attribute 
	{
		public ShowSubObjects()
		{
		}
	}
}
