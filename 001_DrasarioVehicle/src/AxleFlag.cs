/*
 * Declares a flag enum with one bit, Simulated, at bit ten.
 */
using System;

namespace Drasario.Vehicle
{
  [Flags]
  public enum AxleFlag
  {
    #region Constants
    Simulated = 1 << 10
    #endregion
  }
}
