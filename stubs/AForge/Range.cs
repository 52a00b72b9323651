// Stands in for AForge.NET's AForge.Range (not served by NuGet): a float range with its length, as
// the uniform generators use it. Declared in Drasario.Common, the namespace its callers resolve.
namespace Drasario.Common
{
    public struct Range
    {
        private float _min, _max;

        public Range(float min, float max)
        {
            _min = min;
            _max = max;
        }

        public float Min
        {
            get { return _min; }
        }

        public float Length
        {
            get { return _max - _min; }
        }
    }
}
