/*
 * Engine bit flags: state lock, stalling enabled and turbo compressor, bits two to four.
 */
using System;

namespace Drasario.Vehicle
{
  [Flags]
  public enum EngineFlag
  {
    StateLocked = 1 << 2,
    StallingStateEnabled = 1 << 3,

    TurboCompressor = 1 << 4
  }
}
