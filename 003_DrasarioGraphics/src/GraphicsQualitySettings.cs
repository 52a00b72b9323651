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
        High,
        VeryHigh,
        Obsolete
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
