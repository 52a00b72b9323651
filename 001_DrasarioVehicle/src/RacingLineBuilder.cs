/*
 * Collects road samples into sections of parallel ways and expands them into candidate lines, one
 * for each combination of ways across the sections. It optimizes all candidates on a background
 * worker and merges them into one racing line. AddItem fills sections in call order. TryStart
 * builds one optimizer per candidate and launches the worker. The worker's handler runs two
 * optimizer passes, merges the results around the least curved candidate, tags each item, disposes
 * the optimizers and raises a completed or stopped event. The tuning values are static, so every
 * builder instance reads and writes one shared set, and the internal getters choose the
 * shortest-path set or the normal set by a flag.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class RacingLineBuilder
    {
        // /!\ IMPORTANT: These values should matche the vehicle width in the traffic AI
        private static float _vehicleWidth = 2.5f;
        /// <summary>
        /// Kept equal to half of _vehicleWidth by both width setters; nothing sets it on its own.
        /// </summary>
        private static float _vehicleHalfWidth = 1.25f;
        /// <summary>
        /// The internal getters read this set when their flag is true, and the set of plain-named
        /// fields below when it is false.
        /// </summary>
        private static float _stiffnessForShortestPath = 1000f;
        private static float _dampingForShortestPath = 1f;
        private static float _angularStiffnessForShortestPath = 0f;
        private static float _angularStiffnessBiasForShortestPath = 0f;
        private static float _angularDampingForShortestPath = 0f;
        private static int _maxOperationCountForShortestPath = 500;
        private static float _maxWeightVariationForShortestPath = 0f;
        private static float _stiffness = 0.1f;
        private static float _damping = 1f;
        private static float _angularStiffness = 200f;
        private static float _angularStiffnessBias = 100f;
        private static float _angularDamping = 10f;        
        private static int _maxOperationCount = 10000;
        private static float _maxWeightVariation = 0f;

        /// <summary>
        /// Thresholds passed to MergeWith; unlike the tuning values, these belong to each builder
        /// instance.
        /// </summary>
        private float _maxDistanceOffsetForMerging = 0.1f;
        private float _minForwardDotProductForMerging = 0.9f;
        
        /// ========================

        private bool _isClosed;
        /// <summary>
        /// The worker's handler clears _isStarted at the end of a build, and Stop clears it too, so
        /// it reads false once a build finishes on its own.
        /// </summary>
        private bool _isStarted;
        private bool _isCompleted;

        /// <summary>
        /// Sections in AddItem order; _lastSection is the one that receives the next item.
        /// </summary>
        private List<RacingLineSection> _sections = new List<RacingLineSection>();
        private RacingLineSection _lastSection;
        /// <summary>
        /// Counts items over all ways of all sections, so a section of three ways with ten items
        /// each adds thirty.
        /// </summary>
        private int _itemCount;

        /// <summary>
        /// One optimizer per candidate line; TryStart creates them, and Stop and Clear set the
        /// array to null.
        /// </summary>
        private RacingLineOptimizer[] _racingLineOptimizers;
        private RacingLine _racingLine;

        public event EventHandler<BaseEventArgs> EventHandler;

        /// ===================

        private BackgroundWorker _workerThread = new BackgroundWorker();

        /// ===================

        public RacingLineBuilder()
        {
            _workerThread.WorkerSupportsCancellation = true;
        }

        /// ====================

        public static float GlobalVehicleWidth
        {
            get
            {
                return _vehicleWidth;
            }
            set
            {
                // The width is clamped to Mathf.Epsilon so it stays positive, and the half width
                // is recomputed with it: a value of 3 gives 1.5, and a value of -1 gives
                // Mathf.Epsilon and half of that.
                _vehicleWidth = Mathf.Max(Mathf.Epsilon, value);

                _vehicleHalfWidth = 0.5f * _vehicleWidth;
            }
        }

        public static float GlobalVehicleHalfWidth
        {
            get
            {
                return _vehicleHalfWidth;
            }
        }

        /// ====================

        public static float GlobalStiffnessForShortestPath
        {
            get
            {
                return _stiffnessForShortestPath;
            }
        }

        public static float GlobalDampingForShortestPath
        {
            get
            {
                return _dampingForShortestPath;
            }
        }

        public static float GlobalAngularStiffnessForShortestPath
        {
            get
            {
                return _angularStiffnessForShortestPath;
            }
        }

        public static float GlobalAngularStiffnessBiasForShortestPath
        {
            get
            {
                return _angularStiffnessBiasForShortestPath;
            }
        }

        public static float GlobalAngularDampingForShortestPath
        {
            get
            {
                return _angularDampingForShortestPath;
            }
        }

        public static int GlobalMaxOperationCountForShortestPath
        {
            get
            {
                return _maxOperationCountForShortestPath;
            }
        }

        public static float GlobalMaxWeightVariationForShortestPath
        {
            get
            {
                return _maxWeightVariationForShortestPath;
            }
        }

        public static float GlobalStiffness
        {
            get
            {
                return _stiffness;
            }
        }

        public static float GlobalDamping
        {
            get
            {
                return _damping;
            }
        }

        public static float GlobalAngularStiffness
        {
            get
            {
                return _angularStiffness;
            }
        }

        public static float GlobalAngularStiffnessBias
        {
            get
            {
                return _angularStiffnessBias;
            }
        }

        public static float GlobalAngularDamping
        {
            get
            {
                return _angularDamping;
            }
        }

        public static int GlobalMaxOperationCount
        {
            get
            {
                return _maxOperationCount;
            }
        }

        public static float GlobalMaxWeightVariation
        {
            get
            {
                return _maxWeightVariation;
            }
        }

        /// ===================

        public int SectionCount
        {
            get
            {
                return _sections.Count;
            }
        }

        public bool IsValid
        {
            get
            {
                // At least two items are needed, counted across all ways, so one section holding
                // two one-item ways also passes.
                return _itemCount > 1;
            }
        }

        public bool IsClosed
        {
            get
            {
                return _isClosed;
            }
            set
            {
                // TryStart reads this flag: when true, candidates that cannot be closed are
                // dropped and the rest are marked closed.
                _isClosed = value;
            }
        }

        /// <summary>
        /// Reads and writes the same static fields as GlobalVehicleWidth, so setting it on one
        /// builder changes the width for every builder.
        /// </summary>
        public float VehicleWidth
        {
            get
            {
                return _vehicleWidth;
            }
            set
            {
                _vehicleWidth = Mathf.Max(Mathf.Epsilon, value);

                _vehicleHalfWidth = 0.5f * _vehicleWidth;
            }
        }        

        public float VehicleHalfWidth
        {
            get
            {
                return _vehicleHalfWidth;
            }
        }

        public float MaxDistanceOffsetForMerging
        {
            get
            {
                return _maxDistanceOffsetForMerging;
            }
            set
            {
                // Negative offsets are clamped to zero.
                _maxDistanceOffsetForMerging = Mathf.Max(0f, value);
            }
        }

        public bool IsStarted
        {
            get
            {
                return _isStarted;
            }
            set
            {
                // Setting true starts a build only when stopped, and ignores whether TryStart
                // succeeded; setting false stops only a running build, so repeating the current
                // value does nothing.
                if (value)
                {
                    if (IsStopped)
                    {
                        TryStart();
                    }
                }
                else if (IsStarted)
                {
                    Stop();
                }
            }
        }              

        public bool IsCompleted
        {
            get
            {
                return _isCompleted;
            }
        }

        public bool IsStopped
        {
            get
            {
                return !_isStarted;
            }
            set
            {
                // Inverts into IsStarted so both properties share one code path.
                IsStarted = !value;
            }
        }

        public int ItemCount
        {
            get
            {
                return _itemCount;
            }
        }

        public RacingLineOptimizer[] RacingLineOptimizers
        {
            get
            {
                return _racingLineOptimizers;
            }
        }

        [ShowSubObjects]
        public RacingLine RacingLine
        {
            get
            {
                return _racingLine;
            }
        }

        /// =====================

        public float StiffnessForShortestPath
        {
            get
            {
                return _stiffnessForShortestPath;
            }
            // This setter and every tuning setter below clamp negatives to zero and write a static
            // field shared by all builders.
            set
            {
                _stiffnessForShortestPath = Mathf.Max(0f, value);
            }
        }

        public float DampingForShortestPath
        {
            get
            {
                return _dampingForShortestPath;
            }
            set
            {
                _dampingForShortestPath = Mathf.Max(0f, value);
            }
        }

        public float AngularStiffnessForShortestPath
        {
            get
            {
                return _angularStiffnessForShortestPath;
            }
            set
            {
                _angularStiffnessForShortestPath = Mathf.Max(0f, value);
            }
        }

        public float AngularStiffnessBiasForShortestPath
        {
            get
            {
                return _angularStiffnessBiasForShortestPath;
            }
            set
            {
                _angularStiffnessBiasForShortestPath = Mathf.Max(0f, value);
            }
        }

        public float AngularDampingForShortestPath
        {
            get
            {
                return _angularDampingForShortestPath;
            }
            set
            {
                _angularDampingForShortestPath = Mathf.Max(0f, value);
            }
        }

        public int MaxOperationCountForShortestPath
        {
            get
            {
                return _maxOperationCountForShortestPath;
            }
            set
            {
                _maxOperationCountForShortestPath = Math.Max(0, value);
            }
        }

        public float MaxWeightVariationForShortestPath
        {
            get
            {
                return _maxWeightVariationForShortestPath;
            }
            set
            {
                _maxWeightVariationForShortestPath = Mathf.Max(0f, value);
            }
        }

        /// ========================

        public float Stiffness
        {
            get
            {
                return _stiffness;
            }
            set
            {
                _stiffness = Mathf.Max(0f, value);
            }
        }

        public float Damping
        {
            get
            {
                return _damping;
            }
            set
            {
                _damping = Mathf.Max(0f, value);
            }
        }

        public float AngularStiffness
        {
            get
            {
                return _angularStiffness;
            }
            set
            {
                _angularStiffness = Mathf.Max(0f, value);
            }
        }

        public float AngularStiffnessBias
        {
            get
            {
                return _angularStiffnessBias;
            }
            set
            {
                _angularStiffnessBias = Mathf.Max(0f, value);
            }
        }

        public float AngularDamping
        {
            get
            {
                return _angularDamping;
            }
            set
            {
                _angularDamping = Mathf.Max(0f, value);
            }
        }

        public int MaxOperationCount
        {
            get
            {
                return _maxOperationCount;
            }
            set
            {
                _maxOperationCount = Math.Max(0, value);
            }
        }

        public float MaxWeightVariation
        {
            get
            {
                return _maxWeightVariation;
            }
            set
            {
                _maxWeightVariation = Mathf.Max(0f, value);
            }
        }

        /// ============================

        internal static float GetStiffness(bool isComputingShortestPath)
        {
            // Each getter in this group returns the shortest-path value when the flag is true and
            // the normal value otherwise.
            if (isComputingShortestPath)
            {
                return _stiffnessForShortestPath;            
            }
            else
            {
                return _stiffness;
            }
        }

        internal static float GetStiffness(bool isComputingShortestPath, float relativePosition)
        {
            // relativePosition is not used, so the result equals that of the single-argument
            // overload.
            return GetStiffness(isComputingShortestPath);
        }

        internal static float GetDamping(bool isComputingShortestPath)
        {
            if (isComputingShortestPath)
            {
                return _dampingForShortestPath;
            }
            else
            {
                return _damping;
            }
        }

        internal static float GetAngularStiffness(bool isComputingShortestPath)
        {
            if (isComputingShortestPath)
            {
                return _angularStiffnessForShortestPath;
            }
            else
            {
                return _angularStiffness;
            }
        }
        
        internal static float GetAngularStiffnessBias(bool isComputingShortestPath)
        {
            if (isComputingShortestPath)
            {
                return _angularStiffnessBiasForShortestPath;
            }
            else
            {
                return _angularStiffnessBias;
            }
        }

        internal static float GetAngularStiffness(bool isComputingShortestPath, float relativeAngle)
        {
            // The base angular stiffness grows linearly with the angle's magnitude: with the
            // normal base 200 and bias 100, a relativeAngle of ±0.1 gives 200 × (1 + 100 × 0.1) =
            // 2200, while the shortest-path base of 0 gives 0 for any angle.
            float angularStiffness = GetAngularStiffness(isComputingShortestPath) * (1f + GetAngularStiffnessBias(isComputingShortestPath) * Mathf.Abs(relativeAngle));
            
            // The clamp only matters for a negative product; the setters keep both factors at zero
            // or above.
            return Mathf.Max(0f, angularStiffness);
        }

        internal static float GetAngularDamping(bool isComputingShortestPath)
        {
            if (isComputingShortestPath)
            {
                return _angularDampingForShortestPath;
            }
            else
            {
                return _angularDamping;
            }
        }

        internal static int GetMaxOperationCount(bool isComputingShortestPath)
        {
            if (isComputingShortestPath)
            {
                return _maxOperationCountForShortestPath;
            }
            else
            {
                return _maxOperationCount;
            }
        }

        internal static float GetMaxWeightVariation(bool isComputingShortestPath)
        {
            if (isComputingShortestPath)
            {
                return _maxWeightVariationForShortestPath;
            }
            else
            {
                return _maxWeightVariation;
            }
        }

        /// ==============================

        private void RaiseEvent(BaseEventArgs eventArgs)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            var handler = EventHandler;

            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }

        /// <summary>
        /// Runs on the BackgroundWorker's thread, so subscribers receive the events raised here on
        /// that thread, not on the thread that called TryStart.
        /// </summary>
        private void HandleWorkerThreadDoWorkEvent(object sender, DoWorkEventArgs e)
        {
            // True only when both optimizer passes complete; on failure _racingLine is left null.
            _isCompleted = TryComputeRacingLine();

            // Optimizers are disposed whether or not the build succeeded, but the array stays set
            // until Stop or Clear.
            foreach (var optimizer in _racingLineOptimizers)
            {
                optimizer.Dispose();
            }

            // The build is over, so the builder can be started anew.
            _isStarted = false;

            // Success raises BuildingRacingLineCompleted, and any failure raises
            // StopBuildingRacingLine.
            BaseEventArgs eventArgs = new BaseEventArgs(_isCompleted ? EventType.BuildingRacingLineCompleted : EventType.StopBuildingRacingLine);
            RaiseEvent(eventArgs);
        }

        /// ==============================

        public void Clear()
        {
            // Drops all sections, items, optimizers and the last result so that AddItem starts a
            // fresh layout.
            _isStarted = false;
            _isCompleted = false;

            _lastSection = null;
            _sections.Clear();
            _itemCount = 0;

            _racingLineOptimizers = null;
            _racingLine = null;
        }

        private void AddSection(int wayCount, bool isOnRoundabout)
        {
            RacingLineSection section = new RacingLineSection(wayCount, isOnRoundabout);

            _lastSection = section;

            _sections.Add(_lastSection);
        }

        public void AddItem(int blockIndex, float blockTime, int wayCount, bool isOnRoundabout, int wayIndex, Vector3 leftPosition, float leftRoadSideWidth, Vector3 rightPosition, float rightRoadSideWidth, bool isReversed)
        {
            // A new section begins only when the way count changes. Consecutive items with equal
            // way counts therefore share a section, which keeps the isOnRoundabout value of its
            // first item.
            if ((_lastSection == null) || (_lastSection.WayCount != wayCount))
            {
                AddSection(wayCount, isOnRoundabout);
            }

            // The item goes into the way at wayIndex, which must be below the section's way count.
            RacingLineItem item = new RacingLineItem(blockIndex, blockTime, leftPosition, leftRoadSideWidth, rightPosition, rightRoadSideWidth, isReversed);

            _lastSection.AddItem(wayIndex, item);

            _itemCount++;
        }

        public bool TryStart()
        {
            // Optimizers are built on the calling thread before any flag changes, so a failed
            // start leaves the flags and the previous result as they were.
            if (!TryCreateRacingLineOptimizers())
            {
                return false;
            }

            /// ---------------------------

            _isStarted = true;
            // Cleared so the previous result is not read while the new build runs.
            _isCompleted = false;

            _racingLine = null;

            BaseEventArgs eventArgs = new BaseEventArgs(EventType.StartBuildingRacingLine);
            // The start event is raised on the caller's thread before the worker runs.
            RaiseEvent(eventArgs);

            /// --------------------------

            // A build that has just ended leaves its worker busy until the worker's completion has
            // run, so a new worker takes its place.
            if (_workerThread.IsBusy)
            {
                _workerThread = new BackgroundWorker();
                _workerThread.WorkerSupportsCancellation = true;
            }

            // Attached once, as the builder can be started again after a build.
            _workerThread.DoWork -= HandleWorkerThreadDoWorkEvent;
            _workerThread.DoWork += HandleWorkerThreadDoWorkEvent;

            // Returns at once; the outcome arrives through the completed or stopped event raised
            // from the worker.
            _workerThread.RunWorkerAsync();

            /// ---------------------------

            return true;
        }

        private void AddWayToRacingLine(RacingLineItem[] way, ref RacingLine racingLine)
        {            
            // Each item is cloned so that candidate lines built from the same way do not share
            // item objects, and each clone is linked to the item that was last before it.
            foreach (var item in way)
            {
                var previousItem = racingLine.LastItem;

                racingLine.Add(item.Clone());

                racingLine.BindItems(previousItem, racingLine.LastItem);
            }
        }

        private void CreateRacingLines(RacingLineSection section, ref List<RacingLine> racingLines)
        {
            // The count is taken before any clones are added, so only the older candidates are
            // copied. Two candidates and a three-way section give clones for ways 1 and 2 (four
            // new lines), then way 0 is appended to the two originals, six in all.
            int racingLineCount = racingLines.Count;
            
            // Ways 1 and up are handled first because the clones must be taken before way 0 is
            // appended to the originals; a single-way section skips this loop.
            for (int i = 1; i < section.WayCount; i++)
            {
                RacingLineItem[] way = section[i];                

                for (int j = 0; j < racingLineCount; j++)
                {
                    var racingLine = racingLines[j].Clone();

                    AddWayToRacingLine(way, ref racingLine);
                    
                    racingLines.Add(racingLine);
                }
            }

            {
                // Way 0 extends the original candidates in place instead of cloning them.
                RacingLineItem[] way = section[0];

                for (int j = 0; j < racingLineCount; j++) // racingLineCount == the count without the clones
                {
                    var racingLine = racingLines[j];

                    AddWayToRacingLine(way, ref racingLine);                    
                }
            }
        }

        private bool TryCreateRacingLineOptimizers()
        {
            // Without sections there is nothing to expand, so the start fails.
            if (_sections.Count == 0)
            {
                return false;
            }

            // Expansion starts from one empty line, so the candidate count ends as the product of
            // all the sections' way counts: ways of 2, 1 and 3 give six.
            RacingLine baseRacingLine = new RacingLine();

            List<RacingLine> racingLines = new List<RacingLine>() { baseRacingLine };

            /// ---------------------

            foreach (var section in _sections)
            {
                CreateRacingLines(section, ref racingLines);
            }

            if (_isClosed)
            {
                // Walking backwards keeps the indices still to visit valid while lines are
                // removed.
                for (int i = racingLines.Count - 1; i >= 0; i--)
                {
                    var racingLine = racingLines[i];

                    if (racingLine.CanBeClosed())
                    {
                        racingLine.IsClosed = true;
                    }
                    else
                    {
                        racingLines.Remove(racingLine);
                    }
                }

                // If no candidate can be closed, the start fails.
                if (racingLines.Count == 0)
                {
                    return false;
                }
            }
            
            /// ----------------------

            List<RacingLineOptimizer> racingLineOptimizersList = new List<RacingLineOptimizer>();

            foreach (var racingLine in racingLines)
            {
                RacingLineOptimizer optimizer = new RacingLineOptimizer(racingLine, false);

                racingLineOptimizersList.Add(optimizer);
            }

            _racingLineOptimizers = racingLineOptimizersList.ToArray();

            /// -----------------------

            return true;
        }

        private bool TryOptimizeRacingLines()
        {
            // All optimizers are started before any is waited on, and each is waited on even after
            // another has failed, so none is left running when a pass ends.
            foreach (var optimizer in _racingLineOptimizers)
            {
                optimizer.Start(true);
            }

            bool success = true;

            foreach (var optimizer in _racingLineOptimizers)
            {
                optimizer.Wait();

                if (!optimizer.IsCompleted)
                {
                    success = false;
                }
            }

            // The second pass runs only if every optimizer completed the first.
            if (!success)
            {
                return false;
            }

            /// ---------------

            foreach (var optimizer in _racingLineOptimizers)
            {
                optimizer.Start(false);
            }

            // The first pass succeeded to get here, so the smoothing pass decides the final success.
            foreach (var optimizer in _racingLineOptimizers)
            {
                optimizer.Wait();

                if (!optimizer.IsCompleted)
                {
                    success = false;
                }
            }

            return success;
        }

        private RacingLine MergeRacingLines()
        {
            // Picks the candidate with the lowest ComputeCurvature value. The strict < keeps the
            // earliest index on ties, and index 0 is used when no value falls below
            // float.MaxValue.
            float minCurvature = float.MaxValue;
            int minCurvatureIndex = 0;

            for (int i = 0; i < _racingLineOptimizers.Length; i++)
            {
                float curvature = _racingLineOptimizers[i].ComputeCurvature();

                if (curvature < minCurvature)
                {
                    minCurvature = curvature;
                    minCurvatureIndex = i;
                }
            }

            var racingLine = _racingLineOptimizers[minCurvatureIndex].RacingLine;

            for (int i = 0; i < _racingLineOptimizers.Length; i++)
            {
                if (i != minCurvatureIndex)
                {
                    var racingLine2 = _racingLineOptimizers[i].RacingLine;

                    // Each other candidate is merged into the running result with this builder's
                    // distance and forward-dot thresholds, and the line MergeWith returns is the
                    // one carried into the next merge.
                    racingLine = racingLine.MergeWith(racingLine2, _maxDistanceOffsetForMerging, _minForwardDotProductForMerging);
                }
            }         

            // Tags the merged items in order, section by section, taking each section's item count
            // from its way 0, so the merged line must hold at least that many items in total.
            int index = 0;            
            var racingLineItems = racingLine.Items; // Array to avoid the cost of the Items proxy property

            foreach (var section in _sections)
            {
                int itemCount = section.GetItemCount(0);

                if (section.IsOnRoundabout)
                {
                    // Roundabout sections flag their first and last quarters. With 8 items,
                    // cornerIndexA is 2 and cornerIndexB is 6, so items 0 to 2 and 6 to 7 are
                    // flagged and 3 to 5 are not.
                    int cornerIndexA = itemCount / 4;
                    int cornerIndexB = 3 * itemCount / 4;

                    for (int i = 0; i < itemCount; i++)
                    {
                        bool isOnRoundabout = (i <= cornerIndexA) || (i >= cornerIndexB);

                        racingLineItems[index].InitializeSerializedData(index, isOnRoundabout);

                        index++;
                    }
                }
                else
                {
                    // Outside roundabouts, every item of a single-way section is flagged, and no
                    // item of a multi-way section is.
                    bool isJunctionItem = section.WayCount == 1;

                    for (int i = 0; i < itemCount; i++)
                    {
                        racingLineItems[index].InitializeSerializedData(index, isJunctionItem);

                        index++;
                    }
                }
            }

            return racingLine;
        }

        private bool TryComputeRacingLine()
        {
            if (!TryOptimizeRacingLines())
            {
                // A failed build leaves no result, not even one from an earlier build.
                _racingLine = null;

                return false;                
            }

            _racingLine = MergeRacingLines();

            return true;
        }

        /// ===========================

        public void Stop()
        {
            // Asks each optimizer to stop so the worker's passes can end. It then blocks the
            // calling thread, polling every 100 ms, until the worker clears _isStarted or is no
            // longer busy.
            foreach (var optimizer in _racingLineOptimizers)
            {
                optimizer.TryStop();
            }

            while (_isStarted && _workerThread.IsBusy)
            {
                Thread.Sleep(100);
            }

            // The handler is detached from this worker; TryStart attaches it again on the next
            // start.
            _workerThread.DoWork -= HandleWorkerThreadDoWorkEvent;

            _racingLineOptimizers = null;

            // Also reached when the worker ended on its own and had already cleared the flag.
            _isStarted = false;
        }

        public bool TryStop()
        {
            // Returns false instead of stopping when no build is running, so Stop runs only on a
            // started builder.
            if (IsStopped)
            {
                return false;
            }

            Stop();

            return true;
        }        
    }
}
