/*
 * Differential bit flags, Locked at bit two and Limited at bit three.
 */
using System;

namespace Drasario.Vehicle
{
  [Flags]
  public enum DifferentialFlag
  {
    Locked = 1 << 2,
    Limited = 1 << 3
  }
}
