using UnityEngine;

namespace Drasario.Vehicle
{
  /// <summary>
  /// The player's controls, read from the engine's input axes: Throttle, Brake and HandBrake in
  /// [0, 1], Steering in [-1, 1]. Nothing is driven automatically.
  /// </summary>
  public class PlayerInputs : IInputs
  {
    #region Methods
    public bool IsEngineEnabled() { return true; }
    public float GetEnginePedalPosition() { return Mathf.Clamp01(Input.GetAxis("Throttle")); }
    public bool IsEngineAutomaticallyControlled() { return false; }

    public bool IsBrakingControlEnabled() { return true; }
    public float GetBrakingControlPedalPosition() { return Mathf.Clamp01(Input.GetAxis("Brake")); }
    public float GetHandBrakePosition() { return Mathf.Clamp01(Input.GetAxis("HandBrake")); }
    public bool IsBrakingControlAutomaticallyControlled() { return false; }

    public float GetSteeringControlPosition() { return Input.GetAxis("Steering"); }
    #endregion
  }
}
