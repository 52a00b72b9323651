/*
 * Supplies driver inputs: whether engine and brakes are enabled or automatically controlled, their
 * pedal positions, and the handbrake and steering positions.
 */
namespace Drasario.Vehicle
{
  public interface IInputs
  {
    #region Methods
    bool IsEngineEnabled();
    float GetEnginePedalPosition();
    bool IsEngineAutomaticallyControlled();

    bool IsBrakingControlEnabled();
    float GetBrakingControlPedalPosition();
    float GetHandBrakePosition();
    bool IsBrakingControlAutomaticallyControlled();

    float GetSteeringControlPosition();
    #endregion
  }
}
