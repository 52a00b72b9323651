/*
 * Declares a handler that gets a material and a Unity collision and returns validity through an
 * out flag.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
  #region Delegates
  public delegate void CollisionValidationEventHandler(object sender, MaterialData materialData, Collision collision, out bool isCollisionValid);
  #endregion
}
