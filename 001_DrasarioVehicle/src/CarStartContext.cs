/*
 * Adjusts a car's launch by changing engine torque and the friction scales of its driven axles,
 * based on the start's success coefficient. ClearExtraScaleValues runs the base reset and then
 * sets the lateral and longitudinal extra friction scales on both axles to 0.
 * TryApplySuccessCoefficient adds onto those scales, and only for driven axles, so values stack if
 * an apply runs without a clear first.
 */
using Drasario.Common;
using Drasario.Vehicle;

namespace Drasario.Vehicle
{
    public class CarStartContext : StartContext
    {
        internal CarStartContext(Dynamics dynamics) : base(dynamics)
        {
        }

        protected override void ClearExtraScaleValues()
        {
            base.ClearExtraScaleValues();

            FourWheelElement car = this.CarDynamics.FourWheelElement;
            Axle front = car.FrontAxle;

            front.ExtraLateralFrictionScale = 0f;
            front.ExtraLongitudinalFrictionScale = 0f;

            Axle rear = car.RearAxle;

            rear.ExtraLateralFrictionScale = 0f;
            rear.ExtraLongitudinalFrictionScale = 0f;
        }

        protected override bool TryApplySuccessCoefficient()
        {
            if (!base.TryApplySuccessCoefficient())
                return false;

            // A coefficient of 0 counts as applied but changes nothing. A value of -1 selects the
            // failure branch below, and any other value scales the success settings.
            if (SuccessCoefficient == 0f)
                return true;

            FourWheelElement car = this.CarDynamics.FourWheelElement;
            Axle front = car.FrontAxle;
            Axle rear = car.RearAxle;

            if (SuccessCoefficient != -1f)
            {
                // The torque scale is assigned, not added. Example: SuccessCoefficient 0.5 with
                // SuccessExtraFrictionScale 0.4 adds 0.2 to both friction scales of each driven
                // axle.
                _dynamics.Engine.ExtraTorqueScale = SuccessCoefficient * SuccessEngineExtraTorqueScale;

                float value = SuccessCoefficient * SuccessExtraFrictionScale;

                if (front.IsDriven)
                {
                    front.ExtraLateralFrictionScale += value;
                    front.ExtraLongitudinalFrictionScale += value;
                }

                if (rear.IsDriven)
                {
                    rear.ExtraLateralFrictionScale += value;
                    rear.ExtraLongitudinalFrictionScale += value;
                }
            }
            else
            {
                // Failure adds the fixed FailExtraFrictionScale, unscaled, and leaves the engine
                // torque scale untouched.
                float value = FailExtraFrictionScale;

                if (front.IsDriven)
                {
                    front.ExtraLateralFrictionScale += value;
                    front.ExtraLongitudinalFrictionScale += value;
                }

                if (rear.IsDriven)
                {
                    rear.ExtraLateralFrictionScale += value;
                    rear.ExtraLongitudinalFrictionScale += value;
                }
            }

            return true;
        }
    }
}
