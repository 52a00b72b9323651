/*
 * Automatic, manual or semi-automatic gearbox; Count equals three.
 */
namespace Drasario.Vehicle
{
  public enum GearBoxType
  {
    #region Constants
    Automatic,
    Manual,
    SemiAutomatic,

    Count
    #endregion
  }
}
