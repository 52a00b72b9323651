// A small replacement for AForge.Neuro's SigmoidFunction (in floats), written for this project:
// f(x) = 1 / (1 + e^(-alpha x)), with alpha 2 unless given.
using System;

namespace Drasario.Neuro
{
    public class SigmoidFunction
    {
        private float _alpha;

        public SigmoidFunction(float alpha = 2f)
        {
            _alpha = alpha;
        }

        internal float Function(float x)
        {
            return 1f / (1f + MathF.Exp(-_alpha * x));
        }

        /// <summary>
        /// The derivative at x, from the function's value y = f(x).
        /// </summary>
        internal float Derivative2(float y)
        {
            return _alpha * y * (1f - y);
        }
    }
}
