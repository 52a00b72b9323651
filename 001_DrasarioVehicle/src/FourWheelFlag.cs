/*
 * A single bit flag at bit zero that marks being on the road side.
 */
using System;

namespace Drasario.Vehicle
{
  [Flags]
  public enum FourWheelFlag
  {
    #region Constants
    OnRoadSide = 1 << 0
    #endregion
  }
}
