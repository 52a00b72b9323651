// A small replacement for AForge.Neuro's ResilientBackPropagationLearning (in floats), written for
// this project: batch RProp, with a step size of its own for each weight and threshold, grown while
// the gradient keeps its sign and shrunk when it changes sign.
using System;

namespace Drasario.Neuro
{
    public class ResilientBackPropagationLearning
    {
        private const float InitialStep = 0.0125f;
        private const float DeltaMax = 50f;
        private const float DeltaMin = 1e-6f;
        private const float EtaMinus = 0.5f;
        private const float EtaPlus = 1.2f;

        private ActivationNetwork _network;
        private float[][][] _layout;

        // [layer][neuron][input], the threshold's at index input count
        private float[][][] _gradients;
        private float[][][] _previousGradients;
        private float[][][] _steps;
        private float[][] _outputs;
        private float[][] _errors;

        public ResilientBackPropagationLearning(ActivationNetwork network)
        {
            _network = network;
        }

        private void Create()
        {
            float[][][] weights = _network._weights;
            _layout = weights;
            _gradients = new float[weights.Length][][];
            _previousGradients = new float[weights.Length][][];
            _steps = new float[weights.Length][][];
            _errors = new float[weights.Length][];

            for (int layer = 0; layer < weights.Length; layer++)
            {
                int neuronsCount = weights[layer].Length;
                _gradients[layer] = new float[neuronsCount][];
                _previousGradients[layer] = new float[neuronsCount][];
                _steps[layer] = new float[neuronsCount][];
                _errors[layer] = new float[neuronsCount];

                for (int neuron = 0; neuron < neuronsCount; neuron++)
                {
                    int count = weights[layer][neuron].Length + 1;
                    _gradients[layer][neuron] = new float[count];
                    _previousGradients[layer][neuron] = new float[count];
                    _steps[layer][neuron] = new float[count];
                    Array.Fill(_steps[layer][neuron], InitialStep);
                }
            }
            _outputs = _network.CreateOutputs();
        }

        /// <summary>
        /// One pass over all samples, then one update of the weights. Returns the summed error,
        /// half the sum of the squared differences over all outputs of all samples.
        /// </summary>
        public float RunEpoch(float[][] input, float[][] output)
        {
            // Made at the first epoch, and again when the network has been read anew.
            if (_layout != _network._weights)
            {
                Create();
            }

            for (int layer = 0; layer < _gradients.Length; layer++)
            {
                for (int neuron = 0; neuron < _gradients[layer].Length; neuron++)
                {
                    Array.Clear(_gradients[layer][neuron]);
                }
            }

            float error = 0f;
            for (int sample = 0; sample < input.Length; sample++)
            {
                _network.Compute(input[sample], _outputs);
                error += CalculateErrors(output[sample]);
                CalculateGradients(input[sample]);
            }

            UpdateNetwork();
            return error;
        }

        /// <summary>
        /// Fills _errors with dE/dsum of each neuron, E = half the squared difference.
        /// </summary>
        private float CalculateErrors(float[] desiredOutput)
        {
            SigmoidFunction function = _network.Function;
            float[][][] weights = _network._weights;
            int lastLayer = weights.Length - 1;
            float error = 0f;

            float[] outputs = _outputs[lastLayer];
            float[] errors = _errors[lastLayer];
            for (int neuron = 0; neuron < outputs.Length; neuron++)
            {
                float difference = outputs[neuron] - desiredOutput[neuron];
                error += difference * difference;
                errors[neuron] = difference * function.Derivative2(outputs[neuron]);
            }

            for (int layer = lastLayer - 1; layer >= 0; layer--)
            {
                outputs = _outputs[layer];
                errors = _errors[layer];
                float[] nextErrors = _errors[layer + 1];
                float[][] nextWeights = weights[layer + 1];

                for (int neuron = 0; neuron < outputs.Length; neuron++)
                {
                    float sum = 0f;
                    for (int next = 0; next < nextWeights.Length; next++)
                    {
                        sum += nextErrors[next] * nextWeights[next][neuron];
                    }
                    errors[neuron] = sum * function.Derivative2(outputs[neuron]);
                }
            }

            return 0.5f * error;
        }

        private void CalculateGradients(float[] input)
        {
            for (int layer = 0; layer < _gradients.Length; layer++)
            {
                float[] layerInput = layer == 0 ? input : _outputs[layer - 1];
                float[] errors = _errors[layer];

                for (int neuron = 0; neuron < errors.Length; neuron++)
                {
                    float[] gradients = _gradients[layer][neuron];
                    for (int i = 0; i < layerInput.Length; i++)
                    {
                        gradients[i] += errors[neuron] * layerInput[i];
                    }
                    gradients[layerInput.Length] += errors[neuron];
                }
            }
        }

        /// <summary>
        /// RProp without backtracking: on a change of sign the step shrinks and the weight is left
        /// for this epoch, else the step grows (when the sign is kept) and the weight moves against
        /// the gradient's sign by it.
        /// </summary>
        private void UpdateNetwork()
        {
            for (int layer = 0; layer < _gradients.Length; layer++)
            {
                for (int neuron = 0; neuron < _gradients[layer].Length; neuron++)
                {
                    float[] weights = _network._weights[layer][neuron];
                    float[] gradients = _gradients[layer][neuron];
                    float[] previousGradients = _previousGradients[layer][neuron];
                    float[] steps = _steps[layer][neuron];

                    for (int i = 0; i < gradients.Length; i++)
                    {
                        float change = previousGradients[i] * gradients[i];

                        if (change > 0f)
                        {
                            steps[i] = MathF.Min(steps[i] * EtaPlus, DeltaMax);
                        }
                        else if (change < 0f)
                        {
                            steps[i] = MathF.Max(steps[i] * EtaMinus, DeltaMin);
                            previousGradients[i] = 0f;
                            continue;
                        }

                        float delta = -MathF.Sign(gradients[i]) * steps[i];
                        if (i < weights.Length)
                        {
                            weights[i] += delta;
                        }
                        else
                        {
                            _network._thresholds[layer][neuron] += delta;
                        }
                        previousGradients[i] = gradients[i];
                    }
                }
            }
        }

        public void Destroy()
        {
            _network = null;
            _layout = null;
            _gradients = null;
            _previousGradients = null;
            _steps = null;
            _outputs = null;
            _errors = null;
        }
    }
}
