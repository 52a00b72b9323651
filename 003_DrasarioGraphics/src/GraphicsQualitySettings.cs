using System;
using UnityEngine;

namespace Drasario.Graphics
{
    [Serializable]
    public enum GraphicsQualityMode : byte
    {
        /// <summary>
        /// Values are implicit from 0, so reordering changes the stored numbers.
        /// </summary>
        AutomaticOrDefault,
        Low,
        Medium,
        /// <summary>
        /// The mid tier's other name, used by the device tables; the same value as Medium.
        /// </summary>
        Normal = Medium,
        High,
        VeryHigh,
        Obsolete,
        VeryLow,
        Ultra
    }

   [Serializable]
   public enum GraphicsLevelType
   {
      Track,
      PerformanceShop,
      Dealer,
      Map,
      /// <summary>
      /// Count equals 4, the number of level types.
      /// </summary>
      Count
   }
}
