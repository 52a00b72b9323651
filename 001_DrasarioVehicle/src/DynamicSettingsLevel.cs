/*
 * Indexes seventeen tunable dynamics settings, from mass and engine torque curves through gearbox,
 * friction and braking to aero and wear.
 */
namespace Drasario.Vehicle
{
	public enum DynamicSettingsLevel
	{
		Mass,
		InertiaTensorSize,
		EngineRpm,
		EngineLowRpmTorqueCurve,
		EngineHighRpmTorqueCurve,
    GearBoxEfficiency,
    GearBoxShifting,
    LateralFriction,
    LongitudinalFriction,
    DriftToLongitudinalBoost,
    Braking,
    Kers,
    AeroDamping,
    AeroLateralDamping,
    AeroLoad,
    AeroGroundLoad,
    Wear,

    Count
	}
}
