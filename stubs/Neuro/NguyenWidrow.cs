// A small replacement for AForge.Neuro's NguyenWidrow (in floats), written for this project: the
// Nguyen-Widrow initialisation of a network's weights and thresholds.
using System;

namespace Drasario.Neuro
{
    public class NguyenWidrow
    {
        // Seeded so trainings repeat; shared by the threads that train, hence the lock.
        private static Random _random = new Random(0);

        private ActivationNetwork _network;

        public NguyenWidrow(ActivationNetwork network)
        {
            _network = network;
        }

        private static float NextRange(float min, float max)
        {
            lock (_random)
            {
                return min + (float)_random.NextDouble() * (max - min);
            }
        }

        /// <summary>
        /// Each neuron's weights are drawn in [-0.5, 0.5] and scaled to a norm of
        /// beta = 0.7 * neurons^(1 / inputs) of its layer, its threshold drawn in [-beta, beta].
        /// </summary>
        public void Randomize()
        {
            int inputsCount = _network.InputsCount;

            for (int layer = 0; layer < _network._weights.Length; layer++)
            {
                float[][] weights = _network._weights[layer];
                float beta = 0.7f * MathF.Pow(weights.Length, 1f / inputsCount);

                for (int neuron = 0; neuron < weights.Length; neuron++)
                {
                    float[] neuronWeights = weights[neuron];
                    float norm = 0f;
                    for (int i = 0; i < neuronWeights.Length; i++)
                    {
                        neuronWeights[i] = NextRange(-0.5f, 0.5f);
                        norm += neuronWeights[i] * neuronWeights[i];
                    }
                    norm = MathF.Sqrt(norm);

                    for (int i = 0; i < neuronWeights.Length; i++)
                    {
                        neuronWeights[i] *= beta / norm;
                    }
                    _network._thresholds[layer][neuron] = NextRange(-beta, beta);
                }
                inputsCount = weights.Length;
            }
        }
    }
}
