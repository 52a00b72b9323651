/*
 * Carries a start-context event with a single success coefficient; float.MinValue, set at
 * construction and restored by Clear, marks a coefficient that has not been assigned.
 */
namespace Drasario.Vehicle
{
    public class StartContextEventArgs : BaseEventArgs
    {
        private float _successCoefficient = float.MinValue;

        internal StartContextEventArgs() : base(EventType.StartContext)
        {
            
        }

        public float SuccessCoefficient
        {
            get
            {
                return this._successCoefficient;
            }

            internal set
            {
                this._successCoefficient = value;
            }
        }

        public override void Clear()
        {
            base.Clear();

            this._successCoefficient = float.MinValue;
        }
    }
}
