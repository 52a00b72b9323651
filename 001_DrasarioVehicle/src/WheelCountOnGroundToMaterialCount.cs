namespace Drasario.Vehicle
{
  /// <summary>
  /// Minimum count of an axle's wheels on a material before the axle takes that material
  /// (Axle.TryGetGroundMaterialData). Middle is one of the two wheels.
  /// </summary>
  internal static class WheelCountOnGroundToMaterialCount
  {
    #region Constants
    internal const int Middle = 1;
    #endregion
  }
}
