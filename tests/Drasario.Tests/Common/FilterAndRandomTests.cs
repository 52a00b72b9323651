/*
 * Tests the numeric helpers of Drasario.Common: the low-pass filter, value recorder, damper and
 * PID controller, the oscillator, the seeded random generators, and the shuffle and weighted-pick
 * extensions. Each test builds its objects directly and checks them against expectations worked
 * out by hand or by simple statistics. No scene or engine loop is involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Common
{
	public class FilterAndRandomTests
	{
		// C5
		[Fact]
		public void FiltersRecordersDamperAndPid()
		{
			// The expected filtered value 3 equals the mean of the four samples, (1 + 2 + 3 + 6) /
			// 4, with 1 and 6 as the expected minimum and maximum.
			var filter = new ValueLowPassFilter(4, 0);
			foreach (float value in new[] { 1f, 2f, 3f, 6f }) filter.AddValue(value);
			Assert.Equal(new[] { 3f, 1f, 6f }, new[] { filter.FilteredValue, filter.MinValue, filter.MaxValue });
			filter.TimeStep = 0.1f;
			Assert.Equal(9f, filter.ExtrapolateValue(0.1f), 4);
			filter.AddValue(100f, 0.05f);
			Assert.Equal(3f, filter.FilteredValue);

			var recorder = new ValueRecorder(1f, 0.25f);
			foreach (float value in new[] { 2f, 6f, 4f }) recorder.AddValue(value);
			Assert.Equal(1f, recorder.GetVariation());
			recorder.AddValue(5f);
			Assert.Equal(0.8f, recorder.GetVariation(), 5);

			var damper = new ValueDamper(10, 1);
			damper.ValueCommand = 10;
			damper.UpdateValue(0.1f);
			damper.UpdateValue(0.1f);
			Assert.Equal(1.9f, damper.Value, 5);
			var clamped = new ValueDamper(10, 2, 1);
			clamped.ValueCommand = 10;
			clamped.UpdateValue(0.1f);
			Assert.Equal(0.2f, clamped.Value, 5);

			int outputs = 0;
			// Only the first gain is non-zero, and the two readers are fixed at 0 and 0.5, so the
			// expected output 0.5 is the gap between them. TryCompute refuses before Start, and
			// one Compute of 0.025 reaches the output callback three times.
			var pid = new PidController(1, 0, 0, -1, 1, -1, 1, () => 0f, () => 0.5f, value => outputs++);
			Assert.False(pid.TryCompute(0.025f));
			pid.Start();
			pid.Compute(0.025f);
			Assert.Equal(3, outputs);
			Assert.Equal(0.5f, pid.OutputValue, 5);
		}

		[Fact]
		public void OscillatorFollowsAmplitudeTimesCosineOfPulseTimesTime()
		{
			var oscillator = new Oscillator();
			oscillator.AmplitudeCurve.AddKey(0, 2);
			oscillator.FrequencyCurve.AddKey(0, 0.25f);
			oscillator.Start();
			// After one unit of time, 2·cos(2π·0.25·1) = 2·cos(π/2) = 0.
			oscillator.UpdateState(1f);
			Assert.Equal(0f, oscillator.GetValue(0), 4);
			oscillator.UpdateState(6f);
			// UpdateState adds to the elapsed time, so the value is taken at 1 + 6 = 7;
			// 2·cos(2π·0.25·7) = 2·cos(3.5π) is again 0 up to rounding.
			Assert.Equal(2f * Mathf.Cos(Constants._2Pi * 0.25f * 7f), oscillator.GetValue(0), 4);
		}

		// C6
		[Fact]
		public void GeneratorsAreSeededAndFollowTheirDistributions()
		{
			// Two generators with the same seed must give identical sequences. With a standard
			// deviation of 2 over 10000 draws, the standard error of the mean is 2 / 100 = 0.02,
			// so the ±0.1 window is about five standard errors wide.
			var first = new GaussianGenerator(10, 2, 1);
			var second = new GaussianGenerator(10, 2, 1);
			float[] draws = Enumerable.Range(0, 10000).Select(i => first.Next()).ToArray();
			Assert.Equal(draws, Enumerable.Range(0, 10000).Select(i => second.Next()).ToArray());
			float mean = draws.Average();
			Assert.InRange(mean, 9.9f, 10.1f);
			Assert.InRange(Math.Sqrt(draws.Average(x => (x - mean) * (x - mean))), 1.9, 2.1);

			var exponential = new ExponentialGenerator(2);
			// The expected mean 0.5 is 1 / 2 for the argument 2. A zero argument must throw
			// ArgumentException.
			Assert.InRange(Enumerable.Range(0, 10000).Average(i => exponential.Next()), 0.45, 0.55);
			Assert.Throws<ArgumentException>(() => new ExponentialGenerator(0));

			var uniform = new UniformGenerator(new Drasario.Common.Range(2, 6), 3);
			// InRange is inclusive, so draws may land on 2 or 6.
			Assert.All(Enumerable.Range(0, 1000).Select(i => uniform.Next()), x => Assert.InRange(x, 2f, 6f));
		}

		[Fact]
		public void ShuffleBagCyclesAndListShuffleIsFisherYates()
		{
			var bag = new ShuffleBag<int>(new[] { 1, 2, 3 });
			var cycles = new List<int>();
			bag.CycleFinishedEvent += cycles.Add;
			// The first three draws give each item once, in any order. The fourth draw starts a
			// new cycle, and only that draw fires CycleFinishedEvent, once, with 1.
			Assert.Equal(new[] { 1, 2, 3 }, new[] { bag.GetNext(), bag.GetNext(), bag.GetNext() }.OrderBy(x => x));
			Assert.Empty(cycles);
			bag.GetNext();
			Assert.Equal(new[] { 1 }, cycles);

			int keptFirst = 0;
			// Each of the three values is equally likely to end up first, so 0 stays first in
			// about 100 of 300 runs. The standard deviation is √(300·⅓·⅔) ≈ 8.2, so 60..140 allows
			// roughly five standard deviations.
			for (int i = 0; i < 300; i++)
			{
				var list = new List<int> { 0, 1, 2 };
				list.Shuffle();
				Assert.Equal(new[] { 0, 1, 2 }, list.OrderBy(x => x));
				if (list[0] == 0) keptFirst++;
			}
			Assert.InRange(keptFirst, 60, 140);

			Assert.Equal(1, new[] { 1, 3 }.RandomWeighted(weight => weight == 1 ? 0 : 1));
		}
	}
}
