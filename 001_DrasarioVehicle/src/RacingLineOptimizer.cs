/*
 * Optimizes a racing line on a BackgroundWorker by repeatedly simulating item positions and
 * summing per-item weights. The loop stops when the weight variation falls to a limit, when an
 * operation cap from RacingLineBuilder is reached, or when cancellation is requested. Start sets
 * the vehicle half width, computes initial weights, resets the flags and runs the worker. The
 * worker handler stores whether the loop finished and then clears _isStarted, which Stop and Wait
 * poll. The same mode flag selects both the simulation behaviour and the builder limits.
 */
using System;
using System.ComponentModel;
using System.Threading;
using UnityEngine;

namespace Drasario.Vehicle
{
	using Drasario.Common;

	public class RacingLineOptimizer
	{
		private bool _isStarted;
		private bool _isCompleted;
		private RacingLine _racingLine;
		private bool _isComputingShortestPath;
		private float _curvature;
		private float _weight;
		protected ValueRecorder _weightRecorder;
		/// <summary>
		/// Created with the object; Destroy sets it to null.
		/// </summary>
		private BackgroundWorker _workerThread = new BackgroundWorker();
		private int _operationCount;

		///////////////////////////////// Main
		internal RacingLineOptimizer(RacingLine racingLine, bool isMultithreaded)
		{
			_racingLine = racingLine;
			_weightRecorder = new ValueRecorder(1, 0.02f);

			// Setup the BackgroundWorker to supoort cancel when on thread.
			_workerThread.WorkerSupportsCancellation = true;
		}

		public bool IsStarted
		{
			get { return _isStarted; }
			set
			{
				// Setting true starts in shortest-path mode; setting false stops a running
				// optimizer.
				if (value)
				{
					if (IsStopped)
						Start(true);
				}
				else
				{
					if (IsStarted)
						Stop();
				}
			}
		}

		public bool IsCompleted
		{
			get { return _isCompleted; }
		}

		public bool IsStopped
		{
			get { return !_isStarted; }
			set { IsStarted = !value; }
		}

		[ShowSubObjects]
		public RacingLine RacingLine
		{
			get { return _racingLine; }
		}

		public bool IsComputingShortestPath
		{
			get { return _isComputingShortestPath; }
		}

		public float Curvature
		{
			get { return _curvature; }
		}

		public float Weight
		{
			get { return _weight; }
		}

		[ShowInDebug]
		public float WeightVariationTimeInterval
		{
			get { return _weightRecorder.TimeInterval; }
			set { _weightRecorder.TimeInterval = value; }
		}

		public int OperationCount
		{
			get { return _operationCount; }
		}

		/// <summary>
		/// Start, Stop and the worker loop dereference these fields, so this call belongs after the
		/// optimizer is stopped.
		/// </summary>
		internal void Destroy()
		{
			_racingLine = null;

			if (_weightRecorder != null)
			{
				_weightRecorder.Destroy();
				_weightRecorder = null;
			}

			_workerThread = null;
		}

		private void HandleWorkerThreadDoWorkEvent(object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread; the result is false only when the loop exited through
			// cancellation.
			_isCompleted = TryOptimize();
			_isStarted = false;
		}

		internal void Start(bool isComputingShortestPath)
		{
			// Weights are computed here on the calling thread, so Weight is valid before the
			// worker begins.
			_racingLine.SetVehicleHalfWidth(RacingLineBuilder.GlobalVehicleHalfWidth);
			ComputeWeights();

			_isComputingShortestPath = isComputingShortestPath;
			_isStarted = true;
			_isCompleted = false;
			_operationCount = 0;

			// Setup the work functions, attached once: the builder starts each optimizer twice (shortest path,
			// then smoothing) without a Stop in between.
			_workerThread.DoWork -= HandleWorkerThreadDoWorkEvent;
			_workerThread.DoWork += HandleWorkerThreadDoWorkEvent;

			// Start workers.
			_workerThread.RunWorkerAsync();
		}

		internal float ComputeCurvature()
		{
			_curvature = 0;
			foreach (RacingLineItem item in _racingLine.Items)
			{
				float itemCurvature;
				TryComputeItemCurvature(item, out itemCurvature);
				_curvature += itemCurvature;
			}
			return _curvature;
		}

		private bool TryComputeItemCurvature(RacingLineItem item, out float curvature)
		{
			// End items contribute zero curvature.
			if (item.PreviousItem == null || item.NextItem == null)
			{
				curvature = 0;
				return false;
			}

			// Segment length over absolute radius: an offset of magnitude 10 and a radius of -5
			// give 2; a zero radius gives float.MaxValue.
			curvature = (item.CurvatureRadius != 0 ? item.PositionOffsetToNextItem.magnitude / Mathf.Abs(item.CurvatureRadius) : float.MaxValue);
			return true;
		}

		private float ComputeWeights()
		{
			_weight = 0;
			foreach (RacingLineItem item in _racingLine.Items)
			{
				float itemWeight;
				TryComputeItemWeight(item, out itemWeight);
				item.Weight = itemWeight;
				_weight += itemWeight;
			}
			return _weight;
		}

		private bool TryComputeItemWeight(RacingLineItem item, out float weight)
		{
			if (item.PreviousItem == null || item.NextItem == null)
			{
				// End items keep their stored Weight, which is still added to the total.
				weight = item.Weight;
				return false;
			}

			// Same ratio as the curvature but capped: a length of 10 and a radius of 0.00005 give
			// 200000, which is clamped to 100000.
			weight = (item.CurvatureRadius != 0 ? Mathf.Min(100000, item.PositionOffsetToNextItem.magnitude / Mathf.Abs(item.CurvatureRadius)) : 100000);
			return true;
		}

		private bool TryOptimize()
		{
			_operationCount = 0;
			_weightRecorder.Clear();
			int maxOperationCount = RacingLineBuilder.GetMaxOperationCount(_isComputingShortestPath);
			float maxWeightVariation = RacingLineBuilder.GetMaxWeightVariation(_isComputingShortestPath);
			// Each pass advances the simulation one step and then records the new total weight, so
			// the recorder's variation can end the loop.
			while (!_isCompleted && _operationCount < maxOperationCount && _weightRecorder.GetVariation() > maxWeightVariation)
			{
				_racingLine.TrySimulateItemsPosition(_isComputingShortestPath, 0.005f);
				_operationCount++;
				_weightRecorder.AddValue(ComputeWeights());

				// Abort if operation has been cancelled the user.
				if (_workerThread.CancellationPending)
					return false;
			}
			return true;
		}

		internal void Stop()
		{
			_isCompleted = false;
			_workerThread.CancelAsync();
			// Polls every 100 ms until the worker finishes, then detaches the handler so a later
			// Start attaches it only once.
			while (_isStarted && _workerThread.IsBusy)
				Thread.Sleep(100);
			_workerThread.DoWork -= HandleWorkerThreadDoWorkEvent;
			_isStarted = false;
		}

		internal bool TryStop()
		{
			if (IsStopped)
				return false;
			Stop();
			return true;
		}

		internal void Wait()
		{
			// Blocks the caller, with no timeout, until the worker handler clears _isStarted.
			while (_isStarted)
				Thread.Sleep(100);
		}

		internal void Dispose()
		{
			// Only suppresses finalization; the worker is not disposed here.
			GC.SuppressFinalize(this);
		}
	}
}
