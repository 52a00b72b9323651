// A small replacement for AForge.Neuro's ActivationNetwork (in floats), written for this project:
// a layered feed-forward network, each neuron giving f(sum of weight * input + threshold).
using System.IO;

namespace Drasario.Neuro
{
    public class ActivationNetwork
    {
        private SigmoidFunction _function;
        private int _inputsCount;

        // [layer][neuron][input] and [layer][neuron]
        internal float[][][] _weights;
        internal float[][] _thresholds;

        public ActivationNetwork(SigmoidFunction function, int inputsCount, params int[] neuronsCount)
        {
            _function = function;
            // Create leaves every weight and threshold at zero, so each neuron gives f(0) until
            // NguyenWidrow.Randomize or Deserialize fills them. AForge's ActivationNetwork, by
            // contrast, randomizes its neurons as it builds them.
            Create(inputsCount, neuronsCount);
        }

        internal SigmoidFunction Function
        {
            get { return _function; }
        }

        internal int InputsCount
        {
            get { return _inputsCount; }
        }

        private void Create(int inputsCount, int[] neuronsCount)
        {
            _inputsCount = inputsCount;
            _weights = new float[neuronsCount.Length][][];
            _thresholds = new float[neuronsCount.Length][];

            int layerInputsCount = inputsCount;
            for (int layer = 0; layer < neuronsCount.Length; layer++)
            {
                _weights[layer] = new float[neuronsCount[layer]][];
                for (int neuron = 0; neuron < neuronsCount[layer]; neuron++)
                {
                    _weights[layer][neuron] = new float[layerInputsCount];
                }
                _thresholds[layer] = new float[neuronsCount[layer]];
                layerInputsCount = neuronsCount[layer];
            }
        }

        /// <summary>
        /// Fills outputs[layer] with each layer's outputs for the input.
        /// </summary>
        internal void Compute(float[] input, float[][] outputs)
        {
            for (int layer = 0; layer < _weights.Length; layer++)
            {
                float[][] weights = _weights[layer];
                float[] thresholds = _thresholds[layer];
                float[] layerOutputs = outputs[layer];

                for (int neuron = 0; neuron < weights.Length; neuron++)
                {
                    float[] neuronWeights = weights[neuron];
                    float sum = thresholds[neuron];
                    for (int i = 0; i < neuronWeights.Length; i++)
                    {
                        sum += neuronWeights[i] * input[i];
                    }
                    layerOutputs[neuron] = _function.Function(sum);
                }
                input = layerOutputs;
            }
        }

        internal float[][] CreateOutputs()
        {
            float[][] outputs = new float[_thresholds.Length][];
            for (int layer = 0; layer < outputs.Length; layer++)
            {
                outputs[layer] = new float[_thresholds[layer].Length];
            }
            return outputs;
        }

        /// <summary>
        /// Returns a new array of the last layer's outputs.
        /// </summary>
        public float[] Compute(float[] input)
        {
            float[][] outputs = CreateOutputs();
            Compute(input, outputs);
            return outputs[outputs.Length - 1];
        }

        /// <summary>
        /// The input count, the layer count, each layer's neuron count, then for each neuron its
        /// weights and its threshold.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(_inputsCount);
            writer.Write(_weights.Length);
            for (int layer = 0; layer < _weights.Length; layer++)
            {
                writer.Write(_weights[layer].Length);
            }

            for (int layer = 0; layer < _weights.Length; layer++)
            {
                for (int neuron = 0; neuron < _weights[layer].Length; neuron++)
                {
                    float[] neuronWeights = _weights[layer][neuron];
                    for (int i = 0; i < neuronWeights.Length; i++)
                    {
                        writer.Write(neuronWeights[i]);
                    }
                    writer.Write(_thresholds[layer][neuron]);
                }
            }
        }

        /// <summary>
        /// Reads what Serialize wrote, taking the layout it was written with.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            int inputsCount = reader.ReadInt32();
            int[] neuronsCount = new int[reader.ReadInt32()];
            for (int layer = 0; layer < neuronsCount.Length; layer++)
            {
                neuronsCount[layer] = reader.ReadInt32();
            }
            Create(inputsCount, neuronsCount);

            for (int layer = 0; layer < _weights.Length; layer++)
            {
                for (int neuron = 0; neuron < _weights[layer].Length; neuron++)
                {
                    float[] neuronWeights = _weights[layer][neuron];
                    for (int i = 0; i < neuronWeights.Length; i++)
                    {
                        neuronWeights[i] = reader.ReadSingle();
                    }
                    _thresholds[layer][neuron] = reader.ReadSingle();
                }
            }
        }

        /// <summary>
        /// The network as Serialize writes it.
        /// </summary>
        public byte[] GetContent()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                Serialize(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public void Deserialize(byte[] content)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(content)))
            {
                Deserialize(reader);
            }
        }

        public void Destroy()
        {
            _function = null;
            _weights = null;
            _thresholds = null;
        }
    }
}
