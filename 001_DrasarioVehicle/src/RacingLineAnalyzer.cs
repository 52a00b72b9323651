/*
 * Follows a vehicle along a racing line and tracks its lap and checkpoint progress. When built
 * with a Dynamics, the analyzer listens to its events: motion initialization and restarts run
 * Initialize, which finds the nearest racing line item (falling back to the reversed line) and
 * precomputes checkpoint distances and widths. Each valid fixed update runs the private TryUpdate,
 * which moves the nearest item forward step by step, adds up distances, raises wrong-way, main-way
 * and block-crossed events, and tests the collider against checkpoint planes. Checkpoint crossings
 * are reported through Dynamics.RaiseCheckpointCrossedEvent. The same state is saved to and
 * restored from the rewind buffer, where TryRead replays crossings until it reaches the restored
 * checkpoint. Many members dereference the nearest item, so Initialize must run first.
 */
using Drasario.Common;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Holds one vehicle's place on the line as a nearest item plus interpolation coefficients,
    /// distances summed along the main line and the local line, and race counters keyed by a
    /// checkpoint index that keeps counting across laps (with four looping checkpoints, index 5 is
    /// the second checkpoint of the second lap). Through IRewinderUserData, its GetBufferSize,
    /// TryWrite and TryRead carry that state through rewinds.
    /// </summary>
    public class RacingLineAnalyzer : IRewinderUserData
    {
        public event RacingLineEventHandler WrongWayEventHandler
        {
            // Removing before adding keeps each handler in the list at most once, so subscribing
            // the same delegate twice still yields a single call per raise and one remove fully
            // unsubscribes it. The other two events follow the same rule.
            add { _wrongWayEventHandler -= value; _wrongWayEventHandler += value; }
            remove { _wrongWayEventHandler -= value; }
        }
        public event RacingLineEventHandler MainWayEventHandler
        {
            add { _mainWayEventHandler -= value; _mainWayEventHandler += value; }
            remove { _mainWayEventHandler -= value; }
        }
        public event EventHandler<BlockCrossedEventArgs> BlockCrossedEventHandler
        {
            add { _blockCrossedEventHandler -= value; _blockCrossedEventHandler += value; }
            remove { _blockCrossedEventHandler -= value; }
        }

        /// <summary>
        /// Builds an analyzer with no Dynamics attached, so nothing calls it automatically and
        /// callers must drive Initialize(position, direction, ...) and the public TryUpdate or
        /// Update themselves. Members that read the dynamics, such as LateralDeviation and
        /// GetWallDistances, need the other constructor.
        /// </summary>
        public RacingLineAnalyzer(RacingLine racingLine, RacingLine reversedRacingLine, Checkpoint[] checkpoints = null, int raceLapCount = 1)
        {
            _racingLine = racingLine;
            _reversedRacingLine = reversedRacingLine;
            _checkpoints = checkpoints;
            // Clamped to at least 1, so 0 or -3 becomes 1; with a count of 0, IsRaceFinished (lap
            // index 0 >= 0) would already be true at the start.
            _raceLapCount = Mathf.Max(1, raceLapCount);
        }

        /// <summary>
        /// Subscribes to both event streams of the dynamics so that initialization, restarts,
        /// rewinds and fixed updates drive this analyzer, then hands itself to the dynamics as
        /// rewinder user data. Destroy removes the two subscriptions.
        /// </summary>
        public RacingLineAnalyzer(RacingLine racingLine, RacingLine reversedRacingLine, Dynamics dynamics, Checkpoint[] checkpoints = null, int raceLapCount = 1) 
            : this(racingLine, reversedRacingLine, checkpoints, raceLapCount)
        {
            dynamics.EventHandler += HandleDynamicsEvent;
            dynamics.ReplayEventHandler += HandleDynamicsReplayEvent;
            _dynamics = dynamics;
            dynamics.AddRewinderUserData(this);
        }

        public RacingLine RacingLine
        {
            get { return _racingLine; }
        }

        public RacingLine ReversedRacingLine
        {
            get { return _reversedRacingLine; }
        }

        public bool IsOnReversedRacingLine
        {
            get { return _isOnReversedRacingLine; }
        }

        public bool IsValid
        {
            // Only the main racing line and its own IsValid are checked; the reversed line plays
            // no part.
            get { return _racingLine != null && _racingLine.IsValid; }
        }

        public bool IsInitialized
        {
            // Becomes true once a search has set the nearest item and false again after Destroy;
            // the TryGetPosition overloads check it before reading the item.
            get { return _nearestItem != null; }
        }


        /// <summary>
        /// Signed collider distance to checkpoint 0's plane, using the current direction sign; it
        /// is NaN when there is no checkpoint, because the failed lookup sets both outputs to NaN.
        /// </summary>
        public float DistanceToStartCheckpointPlane
        {
            get
            {
                float distanceToCheckpointPlane, signedFrontDistance;
                TryGetDistanceToCheckpointPlane(0, out distanceToCheckpointPlane, out signedFrontDistance);
                return distanceToCheckpointPlane;
            }
        }

        /// <summary>
        /// Summed distance along the main line. Initialize seeds it with the signed distance to the
        /// start checkpoint plane, checkpoint crossings snap it to that checkpoint's precomputed
        /// distance, and each TryUpdate adds the search's main-item offset in between.
        /// </summary>
        public float MainDistance
        {
            get { return _mainDistance; }
        }

        /// <summary>
        /// Main distance of the checkpoint last crossed forward; backward crossings leave it
        /// unchanged.
        /// </summary>
        public float LastMarkerDistance
        {
            get { return _lastMarkerDistance; }
        }

        public float Distance
        {
            get { return _distance; }
        }

        /// <summary>
        /// Offset of the vehicle from the nearest item's position along that item's right vector,
        /// positive on its right side, without interpolating toward the next item; 0 before
        /// initialization.
        /// </summary>
        public float LateralDeviation
        {
            get { return _nearestItem != null ? Vector3Extensions.DotProduct(_dynamics.Position - _nearestItem.Position, _nearestItem.Right) : 0f; }
        }

        public float LateralCoefficient
        {
            get { return _lateralCoefficient; }
        }

        public float LateralDeviationCoefficient
        {
            get { return _lateralDeviationCoefficient; }
        }

        public float SignedWidth
        {
            get { return _signedWidth; }
        }

        public int BlockIndex
        {
            get { return _blockIndex; }
        }

        public float BlockTime
        {
            get { return _blockTime; }
        }

        public bool IsOnWrongWay
        {
            get { return _isOnWrongWay; }
        }

        /// <summary>
        /// The dictionary maps a block index to the frame at which it was marked. Reading can
        /// change it: if the stored frame is later than the current frame, which happens after a
        /// rewind to before the mark, the entry is dropped and false is returned. For example, a
        /// block marked at frame 120 and read at frame 100 is unmarked.
        /// </summary>
        public bool IsOnNoWrongWayBlock
        {
            get
            {
                if (!_noWrongWayBlocks.ContainsKey(_blockIndex))
                    return false;
                var frameCount = _dynamics.FrameCount;
                if (_noWrongWayBlocks[_blockIndex] > frameCount)
                {
                    TryRemoveNoWrongWayBlockIndexes(_blockIndex);
                    return false;
                }
                return true;
            }
            // Marks or unmarks only the current block; marking a block that is already marked
            // keeps its earlier frame.
            internal set
            {
                if (value)
                    TryAddNoWrongWayBlockIndexes(_blockIndex);
                else
                    TryRemoveNoWrongWayBlockIndexes(_blockIndex);
            }
        }

        public bool IsOnMainWay
        {
            get { return _isOnMainWay; }
        }
               
        public Vector3 MainItemNearestPosition
        {
            get { return _mainItemNearestPosition; }
        }

        public float MainItemNearestPositionLerpCoefficient
        {
            get { return _mainItemNearestPositionLerpCoefficient; }
        }

        public RacingLineItem NearestItem
        {
            get { return _nearestItem; }
        }

        public Vector3 NearestPosition
        {
            get { return _nearestPosition; }
        }

        public float NearestPositionLerpCoefficient
        {
            get { return _nearestPositionLerpCoefficient; }
        }


        #region Race
        public Checkpoint[] Checkpoints
        {
            get { return _checkpoints; }
        }

        public bool NoCheckpoint
        {
            get { return _checkpoints == null || _checkpoints.Length == 0; }
        }

        public bool IsRaceLooping
        {
            get { return _isRaceLooping; }
        }

        public int RaceLapCount
        {
            get { return _raceLapCount; }
        }

        public int RaceLapLastCheckpointIndex
        {
            get { return _raceLapLastCheckpointIndex; }
        }

        public float RaceLapLength
        {
            get { return _raceLapLength; }
        }

        public float RaceMaxMainDistance
        {
            get { return _raceMaxMainDistance; }
        }

        /// <summary>
        /// Fraction of the race done; 1500 m of main distance over a race of 3 × 1000 m gives 0.5.
        /// With no checkpoints the maximum is float.MaxValue, so the value stays near 0, and it is
        /// negative while the vehicle is still behind the start plane.
        /// </summary>
        public float RaceCompleteCoefficient
        {
            get { return _mainDistance / _raceMaxMainDistance; }
        }

        /// <summary>
        /// Distance driven past the race length, never negative; 3050 m on a 3000 m race gives 50.
        /// </summary>
        public float RaceOvertakingDistance
        {
            get { return Mathf.Max(0f, _mainDistance - _raceMaxMainDistance); }
        }

        public int RaceLapIndex
        {
            get { return _raceLapIndex; }
        }

        public float CheckpointDirectionSign
        {
            get { return _checkpointDirectionSign; }
        }

        public int PreviousCheckpointIndex
        {
            get { return _previousCheckpointIndex; }
        }

        public CheckpointIntersectionState PreviousCheckpointIntersectionState
        {
            get { return _previousCheckpointIntersectionState; }
        }
        
        public int NextCheckpointIndex
        {
            get { return _nextCheckpointIndex; }
        }

        public CheckpointIntersectionState NextCheckpointIntersectionState
        {
            get { return _nextCheckpointIntersectionState; }
        }

        public int FarthestCheckpointCrossedIndex
        {
            get { return _farthestCheckpointCrossedIndex; }
        }

        /// <summary>
        /// The next index moves past 0 only when checkpoint 0 is crossed forward, and goes back to
        /// 0 if the vehicle recrosses it backward.
        /// </summary>
        public bool HasCrossedStartCheckpoint
        {
            get { return _nextCheckpointIndex > 0; }
        }

        /// <summary>
        /// The lap index comes from the last checkpoint crossed forward, so this becomes true when
        /// the crossing that closes the final lap sets it to the lap count.
        /// </summary>
        public bool IsRaceFinished
        {
            get { return _raceLapIndex >= _raceLapCount; }
        }
        #endregion

        public Dynamics Dynamics
        {
            get { return _dynamics; }
        }

        /// <summary>
        /// Releases references and unsubscribes from the dynamics. Clear is called on the racing
        /// line objects themselves, and Set shares those objects between analyzers, so destroying
        /// one analyzer also clears the lines of any analyzer it was copied from or into.
        /// Afterwards IsInitialized is false, and members that read the nearest item or the
        /// dynamics would dereference null.
        /// </summary>
        public void Destroy()
        {
            if (_racingLine != null)
            {
                _racingLine.Clear();
                _racingLine = null;
            }
            if (_reversedRacingLine != null)
            {
                _reversedRacingLine.Clear();
                _reversedRacingLine = null;
            }
            if (_noWrongWayBlocks != null)
            {
                _noWrongWayBlocks.Clear();
                _noWrongWayBlocks = null;
            }
            _initialNearestItem = null;
            _nearestItem = null;
            _checkpoints = null;
            _checkpointData = null;
            if (_dynamics != null)
            {
                _dynamics.EventHandler -= HandleDynamicsEvent;
                _dynamics.ReplayEventHandler -= HandleDynamicsReplayEvent;
                _dynamics = null;
            }
            if (_blockCrossedEventArgs != null)
            {
                _blockCrossedEventArgs.Destroy();
                _blockCrossedEventArgs = null;
            }
        }

        /// <summary>
        /// Turns dynamics lifecycle events into analyzer work. MotionInitialized runs a full
        /// Initialize that also computes race data; Restart and ReplayRestart keep the race data
        /// computed earlier and only reset position and counters.
        /// </summary>
        private void HandleDynamicsEvent(object sender, EventType eventType)
        {
            switch (eventType)
            {
                case EventType.MotionInitialized:
                    Initialize(restart: false);
                    break;
                case EventType.Restart:
                case EventType.ReplayRestart:
                    Initialize(restart: true);
                    break;
                // During a rewind the wrong-way state is reported as stopped, and when the rewind
                // ends the stored state is reported again, so listeners see it restored
                // afterwards.
                case EventType.StartRewinding:
                    RaiseWrongWayEvent(false);
                    break;
                case EventType.StopRewinding:
                    RaiseWrongWayEvent(_isOnWrongWay);
                    break;
                case EventType.ValidFixedUpdate:
                    try
                    {
                        // Uses a 50 m window for the main-item search. An exception from the
                        // update is logged as a warning and not rethrown, so the dynamics event
                        // dispatch goes on; the update stops wherever it failed.
                        TryUpdate(_dynamics.Position, isGoingBackInTime: false, mainItemMaxLengthOffset: 50f);
                    }
                    catch (Exception error)
                    {
                        Debug.LogWarning("RacingLineAnalyzer.HandleDynamicsEvent exception: " + error);
                    }
                    break;
                case EventType.Rewind:
                case EventType.Forward:
                default:
                    break;
            }
        }

        /// <summary>
        /// During replay, motion read events update with a narrower 20 m window, but only when
        /// Dynamics.Hero is null or is not reading a replay.
        /// </summary>
        private void HandleDynamicsReplayEvent(object sender, EventType eventType)
        {
            switch (eventType)
            {
                case EventType.ReplayMotionRead:
                    if (Dynamics.Hero == null || !Dynamics.Hero.IsReadingReplay)
                        TryUpdate(_dynamics.Position, isGoingBackInTime: false, mainItemMaxLengthOffset: 20f);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The delegate is copied to a local before the null test, so the call uses the same list
        /// that was tested even if a handler unsubscribes in between. The other two raisers follow
        /// the same pattern.
        /// </summary>
        private void RaiseWrongWayEvent(bool isOnWrongWay)
        {
            var eventType = isOnWrongWay ? EventType.WrongWayStart : EventType.WrongWayStop;
            var eventHandler = _wrongWayEventHandler;
            if (eventHandler != null)
                eventHandler(this, eventType);
        }

        private void RaiseMainWayEvent(bool isOnMainWay)
        {
            var eventType = isOnMainWay ? EventType.RecoverMainWay : EventType.LeaveMainWay;
            var eventHandler = _mainWayEventHandler;
            if (eventHandler != null)
                eventHandler(this, eventType);
        }

        private void RaiseBlockCrossedEvent(BlockCrossedEventArgs eventArgs)
        {
            var eventHandler = _blockCrossedEventHandler;
            if (eventHandler != null)
                eventHandler(this, eventArgs);
        }

        /// <summary>
        /// Adds the block with the current frame. If the block is already present, it keeps the
        /// smaller of the stored and current frames and returns false. Keeping the earliest frame
        /// matters because the IsOnNoWrongWayBlock getter drops an entry whose frame is later than
        /// the current one: with 200 stored and a current frame of 150, the entry becomes 150 and
        /// survives rewinds to any frame from 150 on.
        /// </summary>
        private bool TryAddNoWrongWayBlockIndexes(int blockIndex)
        {
            if (_noWrongWayBlocks.ContainsKey(blockIndex))
            {
                var markedFrame = _noWrongWayBlocks[blockIndex];
                _noWrongWayBlocks[blockIndex] = Math.Min((int)_dynamics.FrameCount, markedFrame);
                return false;
            }
            _noWrongWayBlocks.Add(blockIndex, (int)_dynamics.FrameCount);
            return true;
        }

        private bool TryRemoveNoWrongWayBlockIndexes(int blockIndex)
        {
            return _noWrongWayBlocks.Remove(blockIndex);
        }

        /// <summary>
        /// Full search for the starting item. The main line is searched first, rejecting reversed
        /// items. Only if that fails and the reversed line has items is the reversed line searched;
        /// its outputs overwrite the same fields and the reversed flag is set.
        /// </summary>
        private void InitializeNearestData(Vector3 position, Vector3 direction, bool isOnWrongWay, bool widthLimit)
        {
            _isOnReversedRacingLine = false;
            if (!_racingLine.TryGetInitialNearestData(position, direction, rejectReversedItem: true, isOnWrongWay: isOnWrongWay, widthLimit: widthLimit, mainItemNearestPosition: out _mainItemNearestPosition, mainItemNearestPositionLerpCoefficient: out _mainItemNearestPositionLerpCoefficient,
                    nearestItem: out _nearestItem, nearestPosition: out _nearestPosition, nearestPositionLerpCoefficient: out _nearestPositionLerpCoefficient, lateralCoefficient: out _lateralCoefficient, lateralDeviationCoefficient: out _lateralDeviationCoefficient,
                    signedWidth: out _signedWidth) && _reversedRacingLine.ItemCount > 0)
            {
                _reversedRacingLine.TryGetInitialNearestData(position, direction,
                    rejectReversedItem: true, isOnWrongWay: isOnWrongWay, widthLimit: widthLimit, mainItemNearestPosition: out _mainItemNearestPosition, mainItemNearestPositionLerpCoefficient: out _mainItemNearestPositionLerpCoefficient,
                    nearestItem: out _nearestItem, nearestPosition: out _nearestPosition, nearestPositionLerpCoefficient: out _nearestPositionLerpCoefficient, lateralCoefficient: out _lateralCoefficient, lateralDeviationCoefficient: out _lateralDeviationCoefficient,
                    signedWidth: out _signedWidth);
                _isOnReversedRacingLine = true;
            }
            // These copies are the fixed origin that TryReinitializeNearestData searches from, so
            // a reinitialization restarts from where the vehicle was first placed, not from its
            // latest position.
            _initialMainItemNearestPosition = _mainItemNearestPosition;
            _initialNearestItem = _nearestItem;
            _initialNearestPosition = _nearestPosition;
        }

        /// <summary>
        /// Searches again from the item found at initialization, exploring all items, first with
        /// the width limit and then without it. On success it overwrites both distances with
        /// offsets measured from that initial point instead of adding to them, and replaces the
        /// nearest data and the wrong-way flag; the block index and events are left to the caller.
        /// On failure nothing changes.
        /// </summary>
        private bool TryReinitializeNearestData(Vector3 position, Vector3 direction, bool isForwardSearch, bool previousOnWrongWayState, float maxLengthOffset)
        {
            bool isOnWrongWay;
            Vector3 mainItemNearestPosition; float mainItemNearestPositionLerpCoefficient; RacingLineItem nearestItem; Vector3 nearestPosition; float nearestPositionLerpCoefficient;
            float lateralCoefficient, lateralDeviationCoefficient, signedWidth;
            float mainItemNearestLengthOffset, nearestLengthOffset;
            // The && chain runs the unlimited search only when the width-limited one fails, so
            // false is returned only if both fail.
            if (!_initialNearestItem.TryGetNearestPosition(position, direction, rejectReversedItem: true, isForwardSearch: isForwardSearch, previousOnWrongWayState: previousOnWrongWayState, isOnWrongWay: out isOnWrongWay,
                     mainItemMaxLengthOffset: maxLengthOffset, mainItemPreviousNearestPosition: _initialMainItemNearestPosition, mainItemNearestPosition: out mainItemNearestPosition, mainItemNearestLengthOffset: out mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out mainItemNearestPositionLerpCoefficient,
                     previousNearestPosition: _initialNearestPosition, nearestItem: out nearestItem, nearestPosition: out nearestPosition, nearestLengthOffset: out nearestLengthOffset, nearestPositionLerpCoefficient: out nearestPositionLerpCoefficient, lateralCoefficient: out lateralCoefficient, lateralDeviationCoefficient: out lateralDeviationCoefficient,
                     signedWidth: out signedWidth, widthLimit: true, exploreAllItems: true) && 
                !_initialNearestItem.TryGetNearestPosition(position, direction, rejectReversedItem: true, isForwardSearch: isForwardSearch, previousOnWrongWayState: previousOnWrongWayState, isOnWrongWay: out isOnWrongWay,
                     mainItemMaxLengthOffset: maxLengthOffset, mainItemPreviousNearestPosition: _initialMainItemNearestPosition, mainItemNearestPosition: out mainItemNearestPosition, mainItemNearestLengthOffset: out mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out mainItemNearestPositionLerpCoefficient,
                     previousNearestPosition: _initialNearestPosition, nearestItem: out nearestItem, nearestPosition: out nearestPosition, nearestLengthOffset: out nearestLengthOffset, nearestPositionLerpCoefficient: out nearestPositionLerpCoefficient, lateralCoefficient: out lateralCoefficient, lateralDeviationCoefficient: out lateralDeviationCoefficient,
                     signedWidth: out signedWidth, widthLimit: false, exploreAllItems: true))
            {
                return false;
            }

            _isOnWrongWay = isOnWrongWay;
            _mainDistance = mainItemNearestLengthOffset;
            _distance = nearestLengthOffset;
            _mainItemNearestPosition = mainItemNearestPosition;
            _mainItemNearestPositionLerpCoefficient = mainItemNearestPositionLerpCoefficient;
            _nearestItem = nearestItem;
            _nearestPosition = nearestPosition;
            _nearestPositionLerpCoefficient = nearestPositionLerpCoefficient;
            _lateralCoefficient = lateralCoefficient;
            _lateralDeviationCoefficient = lateralDeviationCoefficient;
            _signedWidth = signedWidth;
            return true;
        }

        /// <summary>
        /// Copies another analyzer's state into this one. Lines, checkpoints, items and the
        /// dynamics are shared by reference, while the no-wrong-way dictionary and the checkpoint
        /// data array are new copies, so later changes on either side stay apart. Event handlers
        /// and the block-crossed arguments object are not copied, so the source's subscribers hear
        /// nothing from this analyzer.
        /// </summary>
        public void Set(RacingLineAnalyzer analyzer)
        {
            _racingLine = analyzer._racingLine;
            _reversedRacingLine = analyzer._reversedRacingLine;
            _isOnReversedRacingLine = analyzer._isOnReversedRacingLine;
            _mainDistance = analyzer._mainDistance;
            _lastMarkerDistance = analyzer._lastMarkerDistance;
            _distance = analyzer._distance;
            _lateralCoefficient = analyzer._lateralCoefficient;
            _lateralDeviationCoefficient = analyzer._lateralDeviationCoefficient;
            _signedWidth = analyzer._signedWidth;
            _blockIndex = analyzer._blockIndex;
            _blockTime = analyzer._blockTime;
            _isOnWrongWay = analyzer._isOnWrongWay;
            _noWrongWayBlocks = new Dictionary<int, int>(analyzer._noWrongWayBlocks);
            _isOnMainWay = analyzer._isOnMainWay;
            _initialMainItemNearestPosition = analyzer._initialMainItemNearestPosition;
            _initialNearestItem = analyzer._initialNearestItem;
            _initialNearestPosition = analyzer._initialNearestPosition;
            _mainItemNearestPosition = analyzer._mainItemNearestPosition;
            _mainItemNearestPositionLerpCoefficient = analyzer._mainItemNearestPositionLerpCoefficient;
            _nearestItem = analyzer._nearestItem;
            _nearestPosition = analyzer._nearestPosition;
            _nearestPositionLerpCoefficient = analyzer._nearestPositionLerpCoefficient;
            _checkpoints = analyzer._checkpoints;
            _isRaceLooping = analyzer._isRaceLooping;
            _raceLapCount = analyzer._raceLapCount;
            _raceLapLastCheckpointIndex = analyzer._raceLapLastCheckpointIndex;
            // KeyValuePair is a struct, so copying each element into a new array makes the two
            // arrays independent; a null source array stays null.
            if (analyzer._checkpointData != null)
            {
                var checkpointLength = analyzer._checkpointData.Length;
                _checkpointData = new KeyValuePair<float, float>[checkpointLength];
                for (int i = 0; i < checkpointLength; i++)
                {
                    var data = analyzer._checkpointData[i];
                    _checkpointData[i] = new KeyValuePair<float, float>(data.Key, data.Value);
                }
            }
            else
                _checkpointData = null;
            _raceLapLength = analyzer._raceLapLength;
            _raceMaxMainDistance = analyzer._raceMaxMainDistance;
            _raceLapIndex = analyzer._raceLapIndex;
            _checkpointDirectionSign = analyzer._checkpointDirectionSign;
            _previousCheckpointIndex = analyzer._previousCheckpointIndex;
            _previousCheckpointIntersectionState = analyzer._previousCheckpointIntersectionState;
            _nextCheckpointIndex = analyzer._nextCheckpointIndex;
            _nextCheckpointIntersectionState = analyzer._nextCheckpointIntersectionState;
            _farthestCheckpointCrossedIndex = analyzer._farthestCheckpointCrossedIndex;
            _dynamics = analyzer._dynamics;
        }

        /// <summary>
        /// Searches in the racing line the nearest position to the dynamics.
        /// </summary>
        /// <param name="restart">Indicates if the race data must be re-initialized.</param>
        public void Initialize(bool isOnWrongWay = false, bool widthLimit = false, bool restart = false, RacingLineAnalyzer racingLineAnalyzer = null)
        {
            // Takes the dynamics' position and longitudinal axis, so it needs the Dynamics
            // constructor. Unlike the position overload, the width limit defaults to off here, and
            // this is the form HandleDynamicsEvent calls.
            Initialize(_dynamics.Position, _dynamics.GetAxis(Axis.Longitudinal), isOnWrongWay, widthLimit, restart, racingLineAnalyzer);
        }

        /// <summary>
        /// Searches in the racing line the nearest position to the dynamics.
        /// </summary>
        /// <param name="restart">Indicates if the race data must be re-initialized.</param>
        public void Initialize(Vector3 position, Vector3 direction, bool isOnWrongWay = false, bool widthLimit = true, bool restart = false, RacingLineAnalyzer racingLineAnalyzer = null)
        {
            // With a source analyzer, its state is copied and the nearest data is refined from the
            // copied item for the new position, searching forward within one lap length; the
            // returned offsets are dropped, so distances and race counters stay those of the
            // source. Without one, the nearest item is searched from scratch and distances, flags
            // and checkpoint counters are reset. Both paths end by raising a block-crossed event.
            if (racingLineAnalyzer != null)
            {
                Set(racingLineAnalyzer);
                float mainItemNearestLengthOffset, nearestLengthOffset;
                TryUpdateNearestData(position, direction, isForwardSearch: true, _raceLapLength, out mainItemNearestLengthOffset, out nearestLengthOffset);
            }
            else
            {
                InitializeNearestData(position, direction, isOnWrongWay, widthLimit);
                _mainDistance = 0f;
                _distance = 0f;
                _blockIndex = _nearestItem.BlockIndex;
                _blockTime = _nearestItem.BlockTime;
                _isOnWrongWay = isOnWrongWay;
                _noWrongWayBlocks.Clear();
                RaiseWrongWayEvent(isOnWrongWay);
                // An item without a main item counts as being on the main way. Both wrong-way and
                // main-way events are raised here whatever their values, so listeners start from
                // the initial states.
                _isOnMainWay = _nearestItem.MainItem == null;
                RaiseMainWayEvent(_isOnMainWay);

                // Checkpoint distances and widths are computed on the first initialization only; a
                // restart keeps them and resets just the counters below.
                if (!restart)
                    TryInitializeRaceData();
                _raceLapIndex = 0;
                Checkpoint startCheckpoint;
                if (TryGetCheckpoint(0, out startCheckpoint))
                {
                    var checkpointPlane = startCheckpoint.Plane;
                    // The direction sign makes distances relative to the vehicle's heading. Facing
                    // along the plane normal gives +1, and 5 m before the plane GetDistanceToPoint
                    // is -5, so main distance starts at -5. Facing against the normal gives -1,
                    // and the plane's +5 side also yields -5. Mathf.Sign returns +1 for a heading
                    // exactly parallel to the plane.
                    _checkpointDirectionSign = Mathf.Sign(Vector3Extensions.DotProduct(direction, checkpointPlane.normal));
                    var distanceToStartCheckpointPlane = _checkpointDirectionSign * checkpointPlane.GetDistanceToPoint(position);
                    _mainDistance = distanceToStartCheckpointPlane;
                    _distance = distanceToStartCheckpointPlane;
                    // -1 means there is no previous checkpoint, the next one is the start, and
                    // none has been crossed yet. With no checkpoints these counters keep their
                    // earlier values and main distance stays 0.
                    _previousCheckpointIndex = -1;
                    _previousCheckpointIntersectionState = CheckpointIntersectionState.None;
                    _nextCheckpointIndex = 0;
                    _nextCheckpointIntersectionState = CheckpointIntersectionState.None;
                    _farthestCheckpointCrossedIndex = -1;
                }
            }
            // The same index is set as previous and current, so listeners receive the starting
            // block as a crossing event with no change.
            _blockCrossedEventArgs.PreviousBlockIndex = _blockIndex;
            _blockCrossedEventArgs.BlockIndex = _blockIndex;
            RaiseBlockCrossedEvent(_blockCrossedEventArgs);
        }

        /// <summary>
        /// Updates the nearest data.
        /// </summary>
        /// <param name="position">The position to analyzed.</param>
        /// <param name="isForwardSearch">Indicates if the search is forwarded.</param>
        /// <param name="mainItemMaxLengthOffset">The maximum ahead or backward offset from the MainItem nearest position.</param>
        public bool TryUpdateNearestData(Vector3 position, Vector3 direction, bool isForwardSearch, float mainItemMaxLengthOffset, out float mainItemNearestLengthOffset, out float nearestLengthOffset)
        {
            // Moves the nearest data forward from the current item. Up to four searches run in
            // order: the given direction with the width limit, then without it, then the opposite
            // direction with and without it. The first success wins and the rest are skipped.
            // Before initialization it returns false with zero offsets. The offsets are returned,
            // not added; TryUpdate adds them up.
            if (_nearestItem == null)
            {
                mainItemNearestLengthOffset = 0f;
                nearestLengthOffset = 0f;
                return false;
            }

            bool isOnWrongWay;
            Vector3 mainItemNearestPosition; float mainItemNearestPositionLerpCoefficient; RacingLineItem nearestItem; Vector3 nearestPosition; float nearestPositionLerpCoefficient;
            float lateralCoefficient, lateralDeviationCoefficient, signedWidth;

            // Reversed items are allowed here, unlike in the initial search, and each attempt
            // starts from the previous wrong-way flag and nearest positions.
            if (!_nearestItem.TryGetNearestPosition(position, direction, rejectReversedItem: false, isForwardSearch: isForwardSearch, previousOnWrongWayState: _isOnWrongWay, isOnWrongWay: out isOnWrongWay,
                    mainItemMaxLengthOffset: mainItemMaxLengthOffset, mainItemPreviousNearestPosition: _mainItemNearestPosition, mainItemNearestPosition: out mainItemNearestPosition, mainItemNearestLengthOffset: out mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out mainItemNearestPositionLerpCoefficient,
                    previousNearestPosition: _nearestPosition, nearestItem: out nearestItem, nearestPosition: out nearestPosition, nearestLengthOffset: out nearestLengthOffset, nearestPositionLerpCoefficient: out nearestPositionLerpCoefficient, lateralCoefficient: out lateralCoefficient, lateralDeviationCoefficient: out lateralDeviationCoefficient,
                    signedWidth: out signedWidth, widthLimit: true, exploreAllItems: false) &&
                !_nearestItem.TryGetNearestPosition(position, direction, rejectReversedItem: false, isForwardSearch: isForwardSearch, previousOnWrongWayState: _isOnWrongWay, isOnWrongWay: out isOnWrongWay,
                    mainItemMaxLengthOffset: mainItemMaxLengthOffset, mainItemPreviousNearestPosition: _mainItemNearestPosition, mainItemNearestPosition: out mainItemNearestPosition, mainItemNearestLengthOffset: out mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out mainItemNearestPositionLerpCoefficient,
                    previousNearestPosition: _nearestPosition, nearestItem: out nearestItem, nearestPosition: out nearestPosition, nearestLengthOffset: out nearestLengthOffset, nearestPositionLerpCoefficient: out nearestPositionLerpCoefficient, lateralCoefficient: out lateralCoefficient, lateralDeviationCoefficient: out lateralDeviationCoefficient,
                    signedWidth: out signedWidth, widthLimit: false, exploreAllItems: false) &&
                !_nearestItem.TryGetNearestPosition(position, direction, rejectReversedItem: false, isForwardSearch: !isForwardSearch, previousOnWrongWayState: _isOnWrongWay, isOnWrongWay: out isOnWrongWay,
                    mainItemMaxLengthOffset: mainItemMaxLengthOffset, mainItemPreviousNearestPosition: _mainItemNearestPosition, mainItemNearestPosition: out mainItemNearestPosition, mainItemNearestLengthOffset: out mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out mainItemNearestPositionLerpCoefficient,
                    previousNearestPosition: _nearestPosition, nearestItem: out nearestItem, nearestPosition: out nearestPosition, nearestLengthOffset: out nearestLengthOffset, nearestPositionLerpCoefficient: out nearestPositionLerpCoefficient, lateralCoefficient: out lateralCoefficient, lateralDeviationCoefficient: out lateralDeviationCoefficient,
                    signedWidth: out signedWidth, widthLimit: true, exploreAllItems: false) &&
                !_nearestItem.TryGetNearestPosition(position, direction, rejectReversedItem: false, isForwardSearch: !isForwardSearch, previousOnWrongWayState: _isOnWrongWay, isOnWrongWay: out isOnWrongWay,
                    mainItemMaxLengthOffset: mainItemMaxLengthOffset, mainItemPreviousNearestPosition: _mainItemNearestPosition, mainItemNearestPosition: out mainItemNearestPosition, mainItemNearestLengthOffset: out mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out mainItemNearestPositionLerpCoefficient,
                    previousNearestPosition: _nearestPosition, nearestItem: out nearestItem, nearestPosition: out nearestPosition, nearestLengthOffset: out nearestLengthOffset, nearestPositionLerpCoefficient: out nearestPositionLerpCoefficient, lateralCoefficient: out lateralCoefficient, lateralDeviationCoefficient: out lateralDeviationCoefficient,
                    signedWidth: out signedWidth, widthLimit: false, exploreAllItems: false))
            {
                // When every search fails, an Invalid event is raised on the dynamics unless the
                // vehicle is on a no-wrong-way block or the race is finished; the analyzer state
                // stays as it was. Reading IsOnNoWrongWayBlock here may drop a stale mark.
                if (_dynamics != null && !IsOnNoWrongWayBlock && !IsRaceFinished)
                    _dynamics.TryRaiseEvent(EventType.Invalid);
                return false;
            }
            
            _isOnWrongWay = isOnWrongWay;
            _mainItemNearestPosition = mainItemNearestPosition;
            _mainItemNearestPositionLerpCoefficient = mainItemNearestPositionLerpCoefficient;
            _nearestItem = nearestItem;
            _nearestPosition = nearestPosition;
            _nearestPositionLerpCoefficient = nearestPositionLerpCoefficient;
            _lateralCoefficient = lateralCoefficient;
            _lateralDeviationCoefficient = lateralDeviationCoefficient;
            _signedWidth = signedWidth;
            
            // A block change found by the search raises one event carrying the old and new
            // indexes; the later check in TryUpdate fires again only if reinitialization moves the
            // item to another block.
            var previousBlockIndex = _blockIndex;
            _blockIndex = _nearestItem.BlockIndex;
            _blockTime = _nearestItem.BlockTime;
            if (_blockIndex != previousBlockIndex)
            {
                _blockCrossedEventArgs.PreviousBlockIndex = previousBlockIndex;
                _blockCrossedEventArgs.BlockIndex = _blockIndex;
                RaiseBlockCrossedEvent(_blockCrossedEventArgs);
            }
            return true;
        }

        /// <summary>
        /// Runs the nearest search, then adds its offsets to both distances; a main distance of 120
        /// plus an offset of 2.5 gives 122.5. It then handles wrong-way recovery and raises
        /// wrong-way, main-way and block events for any state that changed over the whole call.
        /// </summary>
        public bool TryUpdate(Vector3 position, Vector3 direction, bool isForwardSearch, float mainItemMaxLengthOffset = -1f)
        {
            var currentOnWrongWayState = _isOnWrongWay;
            float mainItemNearestLengthOffset, nearestLengthOffset;
            // -1 stands for no explicit window and falls back to one lap length, or 10000 m
            // without checkpoints. A failed search returns false before any distance changes.
            if (!TryUpdateNearestData(position, direction, isForwardSearch, mainItemMaxLengthOffset != -1f ? mainItemMaxLengthOffset : _raceLapLength, out mainItemNearestLengthOffset, out nearestLengthOffset))
                return false;

            _mainDistance += mainItemNearestLengthOffset;
            _distance += nearestLengthOffset;

            // While the wrong-way flag is set, the search restarts from the initial item in two
            // cases. On a no-wrong-way block it searches forward over one lap. Otherwise it
            // restarts only once the main distance has gone negative, searching backward within
            // 1000 m. Both pass false as the previous wrong-way state, and a successful restart
            // replaces the distances just added with offsets from the initial point.
            if (_isOnWrongWay)
            {
                if (IsOnNoWrongWayBlock)
                    TryReinitializeNearestData(position, direction, isForwardSearch: true, previousOnWrongWayState: false, maxLengthOffset: _raceLapLength);
                else if (_mainDistance < 0f)
                    TryReinitializeNearestData(position, direction, isForwardSearch: false, previousOnWrongWayState: false, maxLengthOffset: 1000f);
            }

            // Comparing with the state saved at entry reports one transition even when both the
            // search and the reinitialization changed it, and none when the two changes cancel
            // out.
            if (_isOnWrongWay != currentOnWrongWayState)
                RaiseWrongWayEvent(_isOnWrongWay);

            var previousOnMainWayState = _isOnMainWay;
            _isOnMainWay = _nearestItem.MainItem == null;
            if (_isOnMainWay != previousOnMainWayState)
                RaiseMainWayEvent(_isOnMainWay);

            // Catches block changes caused by the reinitialization; TryUpdateNearestData has
            // already reported the changes from the search itself.
            var previousBlockIndex = _blockIndex;
            _blockIndex = _nearestItem.BlockIndex;
            _blockTime = _nearestItem.BlockTime;
            if (_blockIndex != previousBlockIndex)
            {
                _blockCrossedEventArgs.PreviousBlockIndex = previousBlockIndex;
                _blockCrossedEventArgs.BlockIndex = _blockIndex;
                RaiseBlockCrossedEvent(_blockCrossedEventArgs);
            }

            return true;
        }

        /// <summary>
        /// Handles a backward crossing of the previous checkpoint. Main distance snaps to that
        /// checkpoint's distance, the checkpoint becomes the next one, and the previous index drops
        /// by one, never below -1. With four looping checkpoints and three laps, backing over
        /// checkpoint 4 makes next 4 and previous 3, with lap index 3/4 = 0. Since checkpoint 4
        /// lies in lap 1, the event says a new lap will start on the next forward crossing.
        /// </summary>
        private void RaisePreviousCheckpointCrossedEvent(CheckpointIntersectionState nextCheckpointIntersectionState, float elapsedTime)
        {
            var previousCheckpointIndex = _previousCheckpointIndex;

            _mainDistance = GetDistanceToCheckpoint(previousCheckpointIndex);
            _nextCheckpointIndex = previousCheckpointIndex;
            _nextCheckpointIntersectionState = nextCheckpointIntersectionState;

            _previousCheckpointIndex = Mathf.Max(-1, previousCheckpointIndex - 1);
            // C# integer division truncates toward zero, so a previous index of -1 also gives lap
            // 0.
            _raceLapIndex = GetCheckpointLapIndex(_previousCheckpointIndex);

            var nextCheckpointLapIndex = GetCheckpointLapIndex(previousCheckpointIndex);
            var lapIndexChanged = _raceLapIndex < nextCheckpointLapIndex && nextCheckpointLapIndex < _raceLapCount;
            var raceWasFinished = nextCheckpointLapIndex >= _raceLapCount;

            _dynamics.RaiseCheckpointCrossedEvent(
                isNextCheckPoint: false,
                distance: _mainDistance,
                raceLapCount: _raceLapCount,
                raceLapIndex: _raceLapIndex,
                checkpointIndex: previousCheckpointIndex,
                elapsedTime: elapsedTime,
                isLapFinished: false,
                isRaceFinished: false,
                nextCheckpointIndex: _nextCheckpointIndex,
                willStartNewLap: lapIndexChanged,
                willFinishRace: raceWasFinished,
                farthestCheckpointCrossedIndex: _farthestCheckpointCrossedIndex);
        }

        /// <summary>
        /// Handles a forward crossing of the next checkpoint. Main and last marker distances snap
        /// to its precomputed distance, it becomes the previous checkpoint, the next index grows by
        /// one, and the farthest index keeps the highest value reached. With four looping
        /// checkpoints and two laps, crossing checkpoint 4 sets lap 1 and reports a finished lap.
        /// Crossing 7 reports that the next crossing, of checkpoint 8 in lap 2, will finish the
        /// race, and crossing 8 reports the race finished.
        /// </summary>
        private void RaiseNextCheckpointCrossedEvent(CheckpointIntersectionState previousCheckpointIntersectionState, float elapsedTime)
        {
            var nextCheckpointIndex = _nextCheckpointIndex;

            _mainDistance = GetDistanceToCheckpoint(nextCheckpointIndex);
            _lastMarkerDistance = _mainDistance;
            _previousCheckpointIndex = nextCheckpointIndex;
            _previousCheckpointIntersectionState = previousCheckpointIntersectionState;

            _nextCheckpointIndex = nextCheckpointIndex + 1;
            _farthestCheckpointCrossedIndex = Math.Max(_farthestCheckpointCrossedIndex, nextCheckpointIndex);

            // A lap counts as finished when the crossed checkpoint lies in a later lap than the
            // one recorded; on a looping course that happens at each multiple of the checkpoint
            // count.
            var previousCheckpointLapIndex = GetCheckpointLapIndex(nextCheckpointIndex);
            var lapIndexChanged = _raceLapIndex < previousCheckpointLapIndex;
            var raceWasFinished = previousCheckpointLapIndex >= _raceLapCount;
            _raceLapIndex = previousCheckpointLapIndex;

            // willStartNewLap is only set when the next lap is still part of the race; when the
            // next checkpoint lies in lap raceLapCount, willFinishRace is set instead.
            var nextCheckpointLapIndex = GetCheckpointLapIndex(_nextCheckpointIndex);
            var nextCheckpointLapIndexChanged = _raceLapIndex < nextCheckpointLapIndex && nextCheckpointLapIndex < _raceLapCount;
            var nextCheckpointRaceFinished = nextCheckpointLapIndex >= _raceLapCount;

            _dynamics.RaiseCheckpointCrossedEvent(
                isNextCheckPoint: true,
                distance: _mainDistance,
                raceLapCount: _raceLapCount,
                raceLapIndex: _raceLapIndex,
                checkpointIndex: nextCheckpointIndex,
                elapsedTime: elapsedTime,
                isLapFinished: lapIndexChanged,
                isRaceFinished: raceWasFinished,
                nextCheckpointIndex: _nextCheckpointIndex,
                willStartNewLap: nextCheckpointLapIndexChanged,
                willFinishRace: nextCheckpointRaceFinished,
                farthestCheckpointCrossedIndex: _farthestCheckpointCrossedIndex);
        }

        /// <summary>
        /// Classifies the signed collider distance to a checkpoint plane: exactly 0 is
        /// Intersection, negative is Behind and positive is Ahead. The new state is always written
        /// to the out parameter, and the method returns whether it differs from the stored one. The
        /// sign computed first is that of the current distance; zero is tested before it because
        /// Mathf.Sign(0) is +1.
        /// </summary>
        private bool HasCheckpointIntersectionStateChanged(
            CheckpointIntersectionState checkpointPreviousIntersectionState,
            float signedMinDistanceToCheckpoint,
            out CheckpointIntersectionState checkpointIntersectionState)
        {
            var signedPreviousMinDistanceToCheckpoint = Mathf.Sign(signedMinDistanceToCheckpoint);
            if (signedMinDistanceToCheckpoint == 0f)
                checkpointIntersectionState = CheckpointIntersectionState.Intersection;
            else if (signedPreviousMinDistanceToCheckpoint == -1f)
                checkpointIntersectionState = CheckpointIntersectionState.Behind;
            else
                checkpointIntersectionState = CheckpointIntersectionState.Ahead;
            return checkpointPreviousIntersectionState != checkpointIntersectionState;
        }

        /// <summary>
        /// Per-frame update driven by the dynamics events. The search direction comes from the
        /// velocity projected on the nearest item's forward vector: a projection of 3 searches
        /// forward and -2 backward, and going back in time reverses that choice. A zero projection
        /// counts as forward only when not going back in time. Once the nearest data is updated,
        /// the previous and then the next checkpoint are tested.
        /// </summary>
        private bool TryUpdate(Vector3 position, bool isGoingBackInTime, float mainItemMaxLengthOffset = -1f)
        {
            var forward = _dynamics.GetAxis(Axis.Longitudinal);
            var isForwardSearch = isGoingBackInTime ? Vector3.Dot(_nearestItem.Forward, _dynamics.Velocity) < 0f : Vector3.Dot(_nearestItem.Forward, _dynamics.Velocity) >= 0f;
            if (!TryUpdate(position, forward, isForwardSearch, mainItemMaxLengthOffset))
                return false;

            // Checkpoint crossings are not evaluated on a no-wrong-way block or while the dynamics
            // is rewinding, but the update still counts as successful.
            if (IsOnNoWrongWayBlock || _dynamics.IsRewinding)
                return true;

            // Checkpoints
            Checkpoint previousCheckpoint, nextCheckpoint;
            // Backward crossing of the previous checkpoint. It is tested only when the vehicle is
            // within the checkpoint's stored width of its position, compared as squared distances
            // so the width acts as a radius, and never for a return checkpoint; otherwise the
            // state becomes Count.
            if (TryGetCheckpoint(_previousCheckpointIndex, out previousCheckpoint))
            {
                // The width test uses the previous checkpoint's own width.
                KeyValuePair<float, float> previousCheckpointData = _checkpointData[GetCheckpointArrayIndex(_previousCheckpointIndex)];
                var checkpointWidth = previousCheckpointData.Value;
                // Count marks the checkpoint as out of range, so the first classification after
                // coming back into range changes the state without counting a crossing.
                if (!previousCheckpoint.IsReturnCheckpoint && position.SqrDistance(previousCheckpoint.Position) <= checkpointWidth.Square())
                {
                    float distanceToHitPoint;
                    var signedMinDistanceToCheckpoint = _dynamics.Collider.GetSignedMinDistance(previousCheckpoint.Plane, _checkpointDirectionSign, out distanceToHitPoint);
                    CheckpointIntersectionState checkpointIntersectionState;
                    if (HasCheckpointIntersectionStateChanged(_previousCheckpointIntersectionState, signedMinDistanceToCheckpoint, out checkpointIntersectionState))
                    {
                        // Only a change into Behind from an in-range state counts as going back
                        // over the checkpoint.
                        if (_previousCheckpointIntersectionState != CheckpointIntersectionState.Count && checkpointIntersectionState == CheckpointIntersectionState.Behind)
                        {
                            var dot = Vector3Extensions.DotProduct(_dynamics.Velocity, previousCheckpoint.Plane.normal);
                            // Time since the plane was met: the hit-point distance divided by the
                            // velocity component along the plane normal. 0.5 m at 10 m/s gives
                            // 0.05 s, and a velocity parallel to the plane gives 0.
                            var elapsedTime = dot != 0f ? Mathf.Abs(distanceToHitPoint / dot) : 0f;
                            RaisePreviousCheckpointCrossedEvent(checkpointIntersectionState, elapsedTime);
                        }
                        _previousCheckpointIntersectionState = checkpointIntersectionState;
                    }
                }
                else
                    _previousCheckpointIntersectionState = CheckpointIntersectionState.Count;
            }
            
            // Forward crossing of the next checkpoint. The start checkpoint (index 0) is tested at
            // any distance, the others only within their width radius; out of range the state
            // becomes Count.
            if (TryGetCheckpoint(_nextCheckpointIndex, out nextCheckpoint))
            {
                KeyValuePair<float, float> nextCheckpointData = _checkpointData[GetCheckpointArrayIndex(_nextCheckpointIndex)];
                var checkpointWidth = nextCheckpointData.Value;
                if (_nextCheckpointIndex == 0 || position.SqrDistance(nextCheckpoint.Position) <= checkpointWidth.Square())
                {
                    float distanceToHitPoint;
                    var signedMinDistanceToCheckpoint = _dynamics.Collider.GetSignedMinDistance(nextCheckpoint.Plane, _checkpointDirectionSign, out distanceToHitPoint);
                    CheckpointIntersectionState checkpointIntersectionState;
                    if (HasCheckpointIntersectionStateChanged(_nextCheckpointIntersectionState, signedMinDistanceToCheckpoint, out checkpointIntersectionState))
                    {
                        if (_nextCheckpointIntersectionState != CheckpointIntersectionState.Count)
                        {
                            var dot = Vector3Extensions.DotProduct(_dynamics.Velocity, nextCheckpoint.Plane.normal);
                            var elapsedTime = dot != 0f ? Mathf.Abs(distanceToHitPoint / dot) : 0f;
                            // A return checkpoint counts on any state change from an in-range
                            // state; it flips the direction sign used for all later plane
                            // distances and marks the current block as no-wrong-way before the
                            // crossing is raised. An ordinary checkpoint counts on a change to
                            // Ahead or Intersection, and an end checkpoint also counts on a change
                            // to Behind.
                            if (nextCheckpoint.IsReturnCheckpoint)
                            {
                                // While the vehicle stays in the marked block, later updates skip
                                // checkpoint tests, raise no Invalid event and restart a wrong-way
                                // search forward. This lasts until a rewind to before this frame
                                // drops the mark.
                                _checkpointDirectionSign = -_checkpointDirectionSign;
                                IsOnNoWrongWayBlock = true;
                                RaiseNextCheckpointCrossedEvent(checkpointIntersectionState, elapsedTime);
                            }
                            else if (checkpointIntersectionState == CheckpointIntersectionState.Ahead || checkpointIntersectionState == CheckpointIntersectionState.Intersection)
                            {
                                RaiseNextCheckpointCrossedEvent(checkpointIntersectionState, elapsedTime);
                                // After a crossing the index points at the following checkpoint,
                                // so the state stored below already belongs to that new next
                                // checkpoint. Storing Ahead rather than Intersection means a later
                                // exact zero still counts as a change.
                                checkpointIntersectionState = CheckpointIntersectionState.Ahead;
                            }
                            else if (nextCheckpoint.IsEndCheckpoint)
                                RaiseNextCheckpointCrossedEvent(checkpointIntersectionState, elapsedTime);

                        }
                        // Stored even when no crossing was counted, so a move from Ahead to Behind
                        // on an ordinary checkpoint only updates the state.
                        _nextCheckpointIntersectionState = checkpointIntersectionState;
                    }
                }
                else
                    _nextCheckpointIntersectionState = CheckpointIntersectionState.Count;
            }

            return true;
        }

        /// <summary>
        /// Works like TryUpdate, but when the update fails the nearest data is rebuilt from the
        /// initial item with a forward search over one lap, passing the current wrong-way flag as
        /// the previous state; a failed rebuild is ignored.
        /// </summary>
        public void Update(Vector3 position, Vector3 direction, bool isForwardSearch, float mainItemMaxLengthOffset = -1f)
        {
            if (!TryUpdate(position, direction, isForwardSearch, mainItemMaxLengthOffset))
                TryReinitializeNearestData(position, direction, isForwardSearch: true, previousOnWrongWayState: _isOnWrongWay, maxLengthOffset: _raceLapLength);
        }

        /// <summary>
        /// Distance the vehicle covers along the line in the given time, from the velocity
        /// projected on the nearest item's forward vector, raised to at least minLength. 20 m/s for
        /// 0.5 s gives 10 m, and with a minLength of 15 the result is 15.
        /// </summary>
        internal float GetAnticipationLength(float minLength, float anticipationTime)
        {
            var speedProjectionOnLine = Vector3.Dot(_nearestItem.Forward, _dynamics.Velocity);
            return Mathf.Max(minLength, speedProjectionOnLine * anticipationTime);
        }

        /// <summary>
        /// Finds the point length metres ahead (positive) or behind (negative) of the current
        /// interpolated nearest point, at the given lateral coefficients. With a dynamics, the
        /// anticipation for extrapolationTime is added to length first, with no lower bound, so
        /// backward motion shortens it; the caller sees that sum through the ref parameter. When
        /// there is no item in the needed direction, the nearest item's own position is returned
        /// with coefficient 0.
        /// </summary>
        private Vector3 _GetPosition(float extrapolationTime, ref float length, float lateralCoefficient, float lateralDeviationCoefficient,
            ref float minSignedCurvatureRadius, ref float minSignedCurvatureRadiusDistance, ref float maxNegativeSlopeRadius, ref float maxNegativeSlopeRadiusDistance,
            out RacingLineItem item, out float lerpCoefficient)
        {
            if (_dynamics != null)
                length += GetAnticipationLength(minLength: float.MinValue, anticipationTime: extrapolationTime);

            var position = _nearestItem.GetPosition(lateralCoefficient, lateralDeviationCoefficient);
            if (length >= 0f)
            {
                // Ahead
                if (_nearestItem.NextItem == null)
                {
                    item = _nearestItem;
                    lerpCoefficient = 0f;
                    return position;
                }
                // Moves the start from the item's position to the current interpolated point
                // between it and the next item before walking ahead. GetPositionRec receives
                // length by value, so only the anticipation above changes the caller's length.
                position = Vector3.Lerp(position, _nearestItem.NextItem.GetPosition(lateralCoefficient, lateralDeviationCoefficient), _nearestPositionLerpCoefficient);
                return _nearestItem.GetPositionRec(position, length, lateralCoefficient, lateralDeviationCoefficient,
                    ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance,
                    out item, out lerpCoefficient);
            }
            // Behind
            if (_nearestItem.PreviousItem == null)
            {
                item = _nearestItem;
                lerpCoefficient = 0f;
                return position;
            }
            // Behind, the same interpolation is done only if a next item exists; the last item has
            // none, so the walk starts at its own position.
            if (_nearestItem.NextItem != null)
                position = Vector3.Lerp(position, _nearestItem.NextItem.GetPosition(lateralCoefficient, lateralDeviationCoefficient), _nearestPositionLerpCoefficient);

            return _nearestItem.GetPositionRec(position, length, lateralCoefficient, lateralDeviationCoefficient,
                ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance,
                out item, out lerpCoefficient);
        }

        /// <summary>
        /// The curvature and slope extremes start from the caller's values. After the walk, both
        /// distances are rewritten as length minus the value GetPositionRec left there, so with a
        /// length of 30 and a reported 12 the caller gets 18.
        /// </summary>
        public bool TryGetPosition(float extrapolationTime, ref float length, float lateralCoefficient, float lateralDeviationCoefficient,
            ref float minSignedCurvatureRadius, ref float minSignedCurvatureRadiusDistance, ref float maxNegativeSlopeRadius, ref float maxNegativeSlopeRadiusDistance,
            out Vector3 position, out RacingLineItem item, out float lerpCoefficient)
        {
            if (!IsInitialized)
            {
                position = Vector3.zero;
                item = null;
                lerpCoefficient = -1f;
                return false;
            }
            position = _GetPosition(extrapolationTime, ref length, lateralCoefficient, lateralDeviationCoefficient,
                ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance,
                out item, out lerpCoefficient);

            minSignedCurvatureRadiusDistance = length - minSignedCurvatureRadiusDistance;
            maxNegativeSlopeRadiusDistance = length - maxNegativeSlopeRadiusDistance;
            return true;
        }

        public bool TryGetPosition(float extrapolationTime, ref float length, float lateralCoefficient, float lateralDeviationCoefficient,
            out Vector3 position, out RacingLineItem item, out float lerpCoefficient)
        {
            if (!IsInitialized)
            {
                position = Vector3.zero;
                item = null;
                lerpCoefficient = -1f;
                return false;
            }
            // Same walk, with the extremes starting at float.MaxValue, float.MinValue and zero
            // distances; their results are thrown away.
            float minSignedCurvatureRadius = float.MaxValue;
            float minSignedCurvatureRadiusDistance = 0f;
            float maxNegativeSlopeRadius = float.MinValue;
            float maxNegativeSlopeRadiusDistance = 0f;
            position = _GetPosition(extrapolationTime, ref length, lateralCoefficient, lateralDeviationCoefficient,
                ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance,
                out item, out lerpCoefficient);
            return true;
        }

        public bool TryGetPosition(float extrapolationTime, ref float length, float lateralCoefficient, float lateralDeviationCoefficient,
            out Vector3 position)
        {
            if (!IsInitialized)
            {
                position = Vector3.zero;
                return false;
            }
            // Position-only form of the same walk; the item and coefficient are thrown away as
            // well.
            float minSignedCurvatureRadius = float.MaxValue;
            float minSignedCurvatureRadiusDistance = 0f;
            float maxNegativeSlopeRadius = float.MinValue;
            float maxNegativeSlopeRadiusDistance = 0f;
            RacingLineItem item; float lerpCoefficient;
            position = _GetPosition(extrapolationTime, ref length, lateralCoefficient, lateralDeviationCoefficient,
                ref minSignedCurvatureRadius, ref minSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance,
                out item, out lerpCoefficient);
            return true;
        }

        /// <summary>
        /// Distance of the nearest item from the line origin plus the distance between that item's
        /// position and the main-item nearest point; -1 before initialization.
        /// </summary>
        public float GetNearestItemDistanceFromOrigin()
        {
            return _nearestItem != null ? _nearestItem.Distance + (_mainItemNearestPosition - _nearestItem.Position).magnitude : -1f;
        }

        /// <summary>
        /// Right vector blended toward the next item's by the nearest position coefficient and
        /// renormalized; on the last item its own right vector is used. The Up and Forward versions
        /// below blend only when the next item also has a next item, so on the final segment they
        /// take the nearest item's vectors.
        /// </summary>
        public Vector3 GetInterpolatedRight()
        {
            var nextItem = _nearestItem.NextItem;
            return nextItem != null ? Vector3.Lerp(_nearestItem.Right, nextItem.Right, _nearestPositionLerpCoefficient).normalized : _nearestItem.Right;
        }

        /// <summary>
        /// Returns false with a zero vector on the last item, which has no segment to interpolate.
        /// </summary>
        public bool TryGetInterpolatedUp(out Vector3 interpolatedUp)
        {
            var nextItem = _nearestItem.NextItem;
            if (nextItem == null)
            {
                interpolatedUp = Vector3.zero;
                return false;
            }
            interpolatedUp = nextItem.NextItem != null ? Vector3.Lerp(_nearestItem.Up, nextItem.Up, _nearestPositionLerpCoefficient).normalized : _nearestItem.Up;
            return true;
        }

        public bool TryGetInterpolatedForward(out Vector3 interpolatedForward)
        {
            var nextItem = _nearestItem.NextItem;
            if (nextItem == null)
            {
                interpolatedForward = Vector3.zero;
                return false;
            }
            interpolatedForward = nextItem.NextItem != null ? Vector3.Lerp(_nearestItem.Forward, nextItem.Forward, _nearestPositionLerpCoefficient).normalized : _nearestItem.Forward;
            return true;
        }

        /// <summary>
        /// The position is the stored nearest position and is set even when false is returned
        /// because there is no next item.
        /// </summary>
        public bool TryGetInterpolatedTransform(out Vector3 interpolatedPosition, out Vector3 interpolatedUp, out Vector3 interpolatedForward)
        {
            interpolatedPosition = _nearestPosition;
            var nextItem = _nearestItem.NextItem;
            if (nextItem == null)
            {
                interpolatedUp = Vector3.zero;
                interpolatedForward = Vector3.zero;
                return false;
            }
            if (nextItem.NextItem != null)
            {
                interpolatedUp = Vector3.Lerp(_nearestItem.Up, nextItem.Up, _nearestPositionLerpCoefficient).normalized;
                interpolatedForward = Vector3.Lerp(_nearestItem.Forward, nextItem.Forward, _nearestPositionLerpCoefficient).normalized;
            }
            else
            {
                interpolatedUp = _nearestItem.Up;
                interpolatedForward = _nearestItem.Forward;
            }
            return true;
        }

        /// <summary>
        /// Runs a one-off search from the current nearest item for any position, with a zero
        /// direction vector, and leaves the analyzer's state untouched: the underscore locals
        /// shadow the fields, which are read through this. The given direction is tried first and
        /// the opposite one if it fails; both searches use the width limit and explore all items.
        /// </summary>
        public bool TryGetInterpolatedTransform(Vector3 position, bool isForwardSearch, float mainItemMaxLengthOffset, out Vector3 interpolatedPosition, out Vector3 interpolatedUp, out Vector3 interpolatedForward)
        {
            var isOnWrongWay = this._isOnWrongWay;
            bool _isOnWrongWay;
            Vector3 _mainItemNearestPosition = this._mainItemNearestPosition;
            float _mainItemNearestLengthOffset, _mainItemNearestPositionLerpCoefficient;
            Vector3 _nearestPosition = this._nearestPosition;
            float _nearestPositionLerpCoefficient;
            RacingLineItem _nearestItem;
            Vector3 nextNearestPosition;
            float _nearestLengthOffset, _lateralCoefficient, _lateralDeviationCoefficient, _signedWidth;
            if (!this._nearestItem.TryGetNearestPosition(position, Vector3.zero, rejectReversedItem: false, isForwardSearch: isForwardSearch, previousOnWrongWayState: isOnWrongWay, isOnWrongWay: out _isOnWrongWay,
                     mainItemMaxLengthOffset: mainItemMaxLengthOffset, mainItemPreviousNearestPosition: _mainItemNearestPosition, mainItemNearestPosition: out nextNearestPosition, mainItemNearestLengthOffset: out _mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out _mainItemNearestPositionLerpCoefficient,
                     previousNearestPosition: _nearestPosition, nearestItem: out _nearestItem, nearestPosition: out interpolatedPosition, nearestLengthOffset: out _nearestLengthOffset, nearestPositionLerpCoefficient: out _nearestPositionLerpCoefficient, lateralCoefficient: out _lateralCoefficient, lateralDeviationCoefficient: out _lateralDeviationCoefficient,
                     signedWidth: out _signedWidth, widthLimit: true, exploreAllItems: true))
            {
                isForwardSearch = !isForwardSearch;
                if (!this._nearestItem.TryGetNearestPosition(position, Vector3.zero, rejectReversedItem: false, isForwardSearch: isForwardSearch, previousOnWrongWayState: isOnWrongWay, isOnWrongWay: out _isOnWrongWay,
                        mainItemMaxLengthOffset: mainItemMaxLengthOffset, mainItemPreviousNearestPosition: _mainItemNearestPosition, mainItemNearestPosition: out nextNearestPosition, mainItemNearestLengthOffset: out _mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out _mainItemNearestPositionLerpCoefficient,
                        previousNearestPosition: _nearestPosition, nearestItem: out _nearestItem, nearestPosition: out interpolatedPosition, nearestLengthOffset: out _nearestLengthOffset, nearestPositionLerpCoefficient: out _nearestPositionLerpCoefficient, lateralCoefficient: out _lateralCoefficient, lateralDeviationCoefficient: out _lateralDeviationCoefficient,
                        signedWidth: out _signedWidth, widthLimit: true, exploreAllItems: true))
                {
                    interpolatedPosition = Vector3.zero;
                    interpolatedUp = Vector3.zero;
                    interpolatedForward = Vector3.zero;
                    return false;
                }
            }

            // Up and forward come from the item found by this search and its interpolation
            // coefficient, not from the analyzer's current nearest item; false is returned at the
            // end of the line.
            var nextItem = _nearestItem.NextItem;
            if (nextItem == null)
            {
                interpolatedUp = Vector3.zero;
                interpolatedForward = Vector3.zero;
                return false;
            }
            if (nextItem.NextItem != null)
            {
                interpolatedUp = Vector3.Lerp(_nearestItem.Up, nextItem.Up, _nearestPositionLerpCoefficient).normalized;
                interpolatedForward = Vector3.Lerp(_nearestItem.Forward, nextItem.Forward, _nearestPositionLerpCoefficient).normalized;
            }
            else
            {
                interpolatedUp = _nearestItem.Up;
                interpolatedForward = _nearestItem.Forward;
            }
            return true;
        }

        /// <summary>
        /// Gap between each side of the collider and the matching edge of the line, measured along
        /// the right vector and clamped at 0. With right along +x, a left edge at x = -5 and the
        /// collider's farthest left point at x = -3, the left distance is 2. A right edge at x = 5
        /// and a farthest right point at x = 3 also give 2. A collider beyond an edge gives 0.
        /// </summary>
        public void GetWallDistances(out float leftWallDistance, out float rightWallDistance)
        {
            var collider = _dynamics.Collider;

            var nextItem = _nearestItem.NextItem;
            if (nextItem == null)
            {
                var right = _nearestItem.Right;
                leftWallDistance = Mathf.Max(0f, Vector3Extensions.DotProduct(collider.GetFarthestPosition(-right) - _nearestItem.ExtremeLeftPosition, right));
                rightWallDistance = Mathf.Max(0f, Vector3Extensions.DotProduct(_nearestItem.ExtremeRightPosition - collider.GetFarthestPosition(right), right));
                return;
            }

            // Between items, the right vector and both edge points are interpolated with the
            // nearest position coefficient, so the distances follow the segment instead of jumping
            // at each item.
            var interpolatedRight = Vector3.Lerp(_nearestItem.Right, nextItem.Right, _nearestPositionLerpCoefficient).normalized;
            var rightWallExtremeLeftPosition = Vector3.Lerp(_nearestItem.ExtremeLeftPosition, nextItem.ExtremeLeftPosition, _nearestPositionLerpCoefficient);
            var rightWallExtremeRightPosition = Vector3.Lerp(_nearestItem.ExtremeRightPosition, nextItem.ExtremeRightPosition, _nearestPositionLerpCoefficient);
            leftWallDistance = Mathf.Max(0f, Vector3Extensions.DotProduct(collider.GetFarthestPosition(-interpolatedRight) - rightWallExtremeLeftPosition, interpolatedRight));
            rightWallDistance = Mathf.Max(0f, Vector3Extensions.DotProduct(rightWallExtremeRightPosition - collider.GetFarthestPosition(interpolatedRight), interpolatedRight));
        }

        /// <summary>
        /// Distance to the closer of the two sides.
        /// </summary>
        public float GetMinWallDistance()
        {
            float leftWallDistance, rightWallDistance;
            GetWallDistances(out leftWallDistance, out rightWallDistance);
            return Mathf.Min(leftWallDistance, rightWallDistance);
        }

        /// <summary>
        /// Same measure as LateralDeviation but for any position, taken against the current nearest
        /// item only.
        /// </summary>
        public float GetLateralDeviation(Vector3 position)
        {
            return Vector3Extensions.DotProduct(position - _nearestItem.Position, _nearestItem.Right);
        }

        /// <summary>
        /// One step of a chained walk along the line. It searches from previousNearestItem toward
        /// the position, first with the width limit and then without it, and writes the found item
        /// and main nearest point back through the refs, so the next call starts there. It returns
        /// the main-item length offset of this step.
        /// </summary>
        private float GetDistanceOffset(Vector3 position, Vector3 direction, bool rejectReversedItem, bool isForwardSearch, float mainItemMaxLengthOffset, ref RacingLineItem previousNearestItem, ref Vector3 mainItemPreviousNearestPosition)
        {
            bool isOnWrongWay;
            Vector3 mainItemNearestPosition, nextMainItemPreviousNearestPosition; float mainItemNearestLengthOffset; float mainItemNearestPositionLerpCoefficient;
            RacingLineItem currentNearestItem;
            Vector3 nearestPosition; float nearestLengthOffset; float nearestPositionLerpCoefficient;
            float lateralCoefficient, lateralDeviationCoefficient, signedWidth;
            nextMainItemPreviousNearestPosition = mainItemPreviousNearestPosition;
            if (!previousNearestItem.TryGetNearestPosition(position, direction, 
                rejectReversedItem: rejectReversedItem, isForwardSearch: isForwardSearch, previousOnWrongWayState: false, isOnWrongWay: out isOnWrongWay,
                mainItemMaxLengthOffset: mainItemMaxLengthOffset, mainItemPreviousNearestPosition: mainItemPreviousNearestPosition, mainItemNearestPosition: out mainItemNearestPosition, mainItemNearestLengthOffset: out mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out mainItemNearestPositionLerpCoefficient,
                previousNearestPosition: nextMainItemPreviousNearestPosition, nearestItem: out currentNearestItem, nearestPosition: out nearestPosition, nearestLengthOffset: out nearestLengthOffset, nearestPositionLerpCoefficient: out nearestPositionLerpCoefficient, lateralCoefficient: out lateralCoefficient, lateralDeviationCoefficient: out lateralDeviationCoefficient,
                signedWidth: out signedWidth, widthLimit: true, exploreAllItems: true))
            {
                previousNearestItem.TryGetNearestPosition(position, direction,
                    rejectReversedItem: rejectReversedItem, isForwardSearch: isForwardSearch, previousOnWrongWayState: false, isOnWrongWay: out isOnWrongWay,
                    mainItemMaxLengthOffset: mainItemMaxLengthOffset, mainItemPreviousNearestPosition: mainItemPreviousNearestPosition, mainItemNearestPosition: out mainItemNearestPosition, mainItemNearestLengthOffset: out mainItemNearestLengthOffset, mainItemNearestPositionLerpCoefficient: out mainItemNearestPositionLerpCoefficient,
                    previousNearestPosition: nextMainItemPreviousNearestPosition, nearestItem: out currentNearestItem, nearestPosition: out nearestPosition, nearestLengthOffset: out nearestLengthOffset, nearestPositionLerpCoefficient: out nearestPositionLerpCoefficient, lateralCoefficient: out lateralCoefficient, lateralDeviationCoefficient: out lateralDeviationCoefficient,
                    signedWidth: out signedWidth, widthLimit: false, exploreAllItems: true);
            }
            previousNearestItem = currentNearestItem;
            mainItemPreviousNearestPosition = mainItemNearestPosition;
            return mainItemNearestLengthOffset;
        }

        /// <summary>
        /// Measures from the previous step to a checkpoint's position, searching forward with a
        /// 10000 m window and allowing reversed items.
        /// </summary>
        private float GetCheckpointDistanceOffset(Checkpoint checkpoint, ref RacingLineItem previousNearestItem, ref Vector3 mainItemPreviousNearestPosition)
        {
            return GetDistanceOffset(checkpoint.Position, Vector3.zero, rejectReversedItem: false, isForwardSearch: true, mainItemMaxLengthOffset: 10000, previousNearestItem: ref previousNearestItem, mainItemPreviousNearestPosition: ref mainItemPreviousNearestPosition);
        }

        /// <summary>
        /// Initializes race parameters from checkpoints.
        /// </summary>
        private bool TryInitializeRaceData()
        {
            // Without checkpoints there are no laps to measure. The lap length, and with it the
            // default search window of TryUpdate, falls back to 10000 m, and the maximum distance
            // becomes float.MaxValue, so RaceCompleteCoefficient stays near 0.
            if (NoCheckpoint)
            {
                _raceLapLastCheckpointIndex = -1;
                _checkpointData = null;
                _raceLapLength = 10000f;
                _raceMaxMainDistance = float.MaxValue;
                return false;
            }

            // Walks the line from checkpoint to checkpoint, storing each one's cumulative distance
            // and width. The first step goes from the current nearest item to the start checkpoint
            // and its offset is dropped, so every distance is measured from checkpoint 0.
            Checkpoint startCheckpoint = _checkpoints[0];

            RacingLineItem previousNearestItem = _nearestItem;
            Vector3 mainItemPreviousNearestPosition = _nearestPosition;

            GetCheckpointDistanceOffset(startCheckpoint, ref previousNearestItem, ref mainItemPreviousNearestPosition);

            List<KeyValuePair<float, float>> checkpointMarkers = new List<KeyValuePair<float, float>>();
            float distance = 0f;
            // The start checkpoint's width is the line's total width there, with no minimum,
            // unlike the other checkpoints.
            float maxLocalWidth = previousNearestItem.TotalWidth;
            checkpointMarkers.Add(new KeyValuePair<float, float>(distance, maxLocalWidth));

            for (int index = 1; index < _checkpoints.Length; index++)
            {
                Checkpoint positionCheckpoint = _checkpoints[index];
                distance += GetCheckpointDistanceOffset(_checkpoints[index], ref previousNearestItem, ref mainItemPreviousNearestPosition);
                // Widths are at least 30 m for return checkpoints and 40 m for the others. A total
                // width of 25 m gives 30 or 40, and 50 m gives 50. TryUpdate uses them as the
                // radius within which a checkpoint is tested.
                var checkpointWidth = positionCheckpoint.IsReturnCheckpoint ? Math.Max(30f, previousNearestItem.TotalWidth) : Math.Max(40f, previousNearestItem.TotalWidth);
                checkpointMarkers.Add(new KeyValuePair<float, float>(distance, checkpointWidth));
            }

            var lastCheckpointIndex = _checkpoints.Length - 1;
            var lastCheckpoint = _checkpoints[lastCheckpointIndex];
            // A course whose last checkpoint is neither a start nor an end checkpoint loops back
            // to checkpoint 0.
            _isRaceLooping = !lastCheckpoint.IsStartCheckpoint && !lastCheckpoint.IsEndCheckpoint;

            if (!_isRaceLooping)
            {
                _raceLapLastCheckpointIndex = lastCheckpointIndex;
            }
            else
            {
                // A looping lap includes the stretch back to the start. With checkpoints at 0,
                // 300, 650 and 900 m and 200 m back to the start, a lap is 1100 m, three laps make
                // 3300 m, and the lap closes at index 4, which is checkpoint 0 again. Without
                // looping, the lap closes at the last checkpoint, index 3 here, and is 900 m long.
                distance += GetCheckpointDistanceOffset(startCheckpoint, ref previousNearestItem, ref mainItemPreviousNearestPosition);
                _raceLapLastCheckpointIndex = _checkpoints.Length;
            }

            _checkpointData = checkpointMarkers.ToArray();
            _raceLapLength = distance;
            // RaceMaxMainDistance is one lap length per lap in the race.
            _raceMaxMainDistance = _raceLapCount * distance;
            return true;
        }

        /// <summary>
        /// Lap of a running checkpoint index, by integer division by the lap's closing index. With
        /// four looping checkpoints, indexes 0 to 3 are lap 0 and 4 to 7 lap 1. On a course of four
        /// checkpoints that does not loop, the closing index is 3, so crossing checkpoint 3 gives
        /// lap 1 and finishes a one-lap race.
        /// </summary>
        private int GetCheckpointLapIndex(int checkpointIndex)
        {
            // _raceLapLastCheckpointIndex is -1 with no checkpoints and 0 for a single non-looping
            // checkpoint; such a course stays in lap 0.
            return _raceLapLastCheckpointIndex > 0 ? checkpointIndex / _raceLapLastCheckpointIndex : 0;
        }

        /// <summary>
        /// Maps the running index onto the array; with four checkpoints, index 6 is slot 2.
        /// </summary>
        private int GetCheckpointArrayIndex(int checkpointIndex)
        {
            return checkpointIndex % _checkpoints.Length;
        }

        internal Checkpoint GetCheckpoint(int checkpointIndex)
        {
            var checkpointArrayIndex = GetCheckpointArrayIndex(checkpointIndex);
            return _checkpoints[checkpointArrayIndex];
        }

        /// <summary>
        /// Rejects -1, any index beyond the last checkpoint of a course that does not loop, and, on
        /// a looping course, anything past the final return to the start. With four checkpoints and
        /// two laps, index 8 (lap 2, slot 0) is still accepted as the finishing crossing, while 9
        /// (lap 2, slot 1) is rejected.
        /// </summary>
        internal bool TryGetCheckpoint(int checkpointIndex, out Checkpoint checkpoint)
        {
            if (NoCheckpoint || checkpointIndex == -1)
            {
                checkpoint = null;
                return false;
            }

            if (!_isRaceLooping)
            {
                if (checkpointIndex > _raceLapLastCheckpointIndex)
                {
                    checkpoint = null;
                    return false;
                }
            }
            else
            {
                int raceLapIndex = GetCheckpointLapIndex(checkpointIndex);
                int checkpointArrayIndex = GetCheckpointArrayIndex(checkpointIndex);
                if (raceLapIndex > _raceLapCount || raceLapIndex == _raceLapCount && checkpointArrayIndex > 0)
                {
                    checkpoint = null;
                    return false;
                }
            }

            checkpoint = GetCheckpoint(checkpointIndex);
            return true;
        }

        /// <summary>
        /// Cumulative distance of a running checkpoint index: its slot's stored distance plus one
        /// lap length per completed lap. With four looping checkpoints and a lap of 1100 m, index 6
        /// is 650 + 1 × 1100 = 1750 m.
        /// </summary>
        internal float GetDistanceToCheckpoint(int checkpointIndex, out KeyValuePair<float, float> checkpointData)
        {
            var checkpointArrayIndex = GetCheckpointArrayIndex(checkpointIndex);
            checkpointData = _checkpointData[checkpointArrayIndex];
            var distanceInMemory = checkpointData.Key;
            var lapIndex = checkpointIndex / _checkpoints.Length;
            return distanceInMemory + lapIndex * _raceLapLength;
        }

        internal float GetDistanceToCheckpoint(int checkpointIndex)
        {
            KeyValuePair<float, float> checkpointData;
            return GetDistanceToCheckpoint(checkpointIndex, out checkpointData);
        }

        private bool TryGetDistanceToCheckpointPlane(int checkpointIndex, out float distanceToCheckpointPlane, out float signedFrontDistance)
        {
            Checkpoint checkpoint;
            if (!TryGetCheckpoint(checkpointIndex, out checkpoint))
            {
                distanceToCheckpointPlane = float.NaN;
                signedFrontDistance = float.NaN;
                return false;
            }
            // The signed front distance from the collider comes back through the second output;
            // both outputs are NaN when the checkpoint is rejected.
            distanceToCheckpointPlane = _dynamics.Collider.GetSignedMinDistance(checkpoint.Plane, _checkpointDirectionSign, out signedFrontDistance);
            return true;
        }


        #region Rewind procedures
        /// <summary>
        /// Byte count of the rewind record written by TryWrite, adding up to 72 with C# sizeof
        /// values. It must be kept in step with the field order and types used in TryWrite and
        /// TryRead.
        /// </summary>
        public int GetBufferSize()
        {
            return
                  sizeof(float) // _mainDistance
                + sizeof(float) // _distance
                + sizeof(float) // _lateralCoefficient
                + sizeof(float) // _lateralDeviationCoefficient
                + sizeof(float) // _signedWidth
                + sizeof(int) // _blockIndex
                + sizeof(float) // _blockTime
                + sizeof(bool) // _isOnWrongWay
                + sizeof(bool) // _isOnMainWay
                + sizeof(float) * 3 // _mainItemNearestPosition
                + sizeof(float) // _mainItemNearestPositionLerpCoefficient
                + sizeof(short) // _nearestItem.Index
                + sizeof(sbyte) // _nearestItem.CoItemIndex
                + sizeof(float) * 3 // _nearestPosition
                + sizeof(float) // _nearestPositionLerpCoefficient
                + sizeof(byte) // _raceLapIndex
                + sizeof(bool) // _checkpointDirectionSign
                + sizeof(byte) // _previousCheckpointIndex
                + sizeof(byte) // _previousCheckpointIntersectionState
                + sizeof(byte) // _nextCheckpointIndex
                + sizeof(byte) // _nextCheckpointIntersectionState
                + sizeof(byte); // _farthestCheckpointCrossedIndex
        }

        /// <summary>
        /// Writes the rewind record in exactly the order TryRead reads it. The nearest item is
        /// stored by index through WriteItem, not as a reference.
        /// </summary>
        public bool TryWrite(SerializationWriter writer)
        {
            writer.Write(_mainDistance);
            writer.Write(_distance);
            writer.Write(_lateralCoefficient);
            writer.Write(_lateralDeviationCoefficient);
            writer.Write(_signedWidth);
            writer.Write(_blockIndex);
            writer.Write(_blockTime);
            writer.Write(_isOnWrongWay);
            writer.Write(_isOnMainWay);
            _mainItemNearestPosition.Serialize(writer);
            writer.Write(_mainItemNearestPositionLerpCoefficient);
            WriteItem(writer, _nearestItem);
            _nearestPosition.Serialize(writer);
            writer.Write(_nearestPositionLerpCoefficient);
            // Lap and checkpoint indexes are stored as single bytes, so large values wrap. The
            // previous and farthest checkpoint indexes are -1 before the start, so they are stored
            // plus one.
            writer.Write((byte)_raceLapIndex);
            // The direction sign is stored as one boolean, true for +1; any other value reads back
            // as -1.
            writer.Write(_checkpointDirectionSign == +1f);
            writer.Write((byte)(_previousCheckpointIndex + 1));
            writer.Write((byte)_previousCheckpointIntersectionState);
            writer.Write((byte)_nextCheckpointIndex);
            writer.Write((byte)_nextCheckpointIntersectionState);
            writer.Write((byte)(_farthestCheckpointCrossedIndex + 1));
            return true;
        }

        /// <summary>
        /// Restores a rewind record. The checkpoint counters are not simply overwritten: crossings
        /// are replayed one at a time, backward or forward, until the next index matches the stored
        /// one, so Dynamics gets a crossing event with zero elapsed time for each checkpoint
        /// passed. All fields are then overwritten with the stored values, replacing the distances
        /// snapped during the replay.
        /// </summary>
        public bool TryRead(SerializationReader reader, float timeOffset)
        {
            float mainDistance = reader.ReadSingle();
            float distance = reader.ReadSingle();
            float lateralCoefficient = reader.ReadSingle();
            float lateralDeviationCoefficient = reader.ReadSingle();
            float signedWidth = reader.ReadSingle();
            int blockIndex = reader.ReadInt32();
            float blockTime = reader.ReadSingle();
            bool isOnWrongWay = reader.ReadBoolean();
            bool isOnMainWay = reader.ReadBoolean();
            Vector3 mainItemNearestPosition = Vector3.zero;
            Vector3Extensions.Deserialize(ref mainItemNearestPosition, reader);
            float mainItemNearestPositionLerpCoefficient = reader.ReadSingle();
            RacingLineItem nearestItem = ReadItem(reader);
            Vector3 nearestPosition = Vector3.zero;
            Vector3Extensions.Deserialize(ref nearestPosition, reader);
            float nearestPositionLerpCoefficient = reader.ReadSingle();
            byte raceLapIndex = reader.ReadByte();
            float checkpointDirectionSign = reader.ReadBoolean() ? 1f : -1f;
            int previousCheckpointIndex = reader.ReadByte() - 1;
            CheckpointIntersectionState previousCheckpointIntersectionState = (CheckpointIntersectionState)reader.ReadByte();
            int nextCheckpointIndex = reader.ReadByte();
            CheckpointIntersectionState nextCheckpointIntersectionState = (CheckpointIntersectionState)reader.ReadByte();
            // Restored before the replay, so forward crossings keep the larger of the stored index
            // and the one being crossed.
            _farthestCheckpointCrossedIndex = reader.ReadByte() - 1;

            // With a stored next index of 3 and a current one of 5, two backward events run, for
            // checkpoints 4 and then 3. With a stored 6 and a current 4, forward events run for 4
            // and then 5.
            if (nextCheckpointIndex < _nextCheckpointIndex)
            {
                do
                    RaisePreviousCheckpointCrossedEvent(nextCheckpointIntersectionState, 0f);
                while (nextCheckpointIndex < _nextCheckpointIndex);
            }
            else if (nextCheckpointIndex > _nextCheckpointIndex)
            {
                do
                    RaiseNextCheckpointCrossedEvent(previousCheckpointIntersectionState, 0f);
                while (nextCheckpointIndex > _nextCheckpointIndex);
            }

            _mainDistance = mainDistance;
            _distance = distance;
            _lateralCoefficient = lateralCoefficient;
            _lateralDeviationCoefficient = lateralDeviationCoefficient;
            _signedWidth = signedWidth;
            _blockIndex = blockIndex;
            _blockTime = blockTime;
            _isOnWrongWay = isOnWrongWay;
            _isOnMainWay = isOnMainWay;
            _mainItemNearestPosition = mainItemNearestPosition;
            _mainItemNearestPositionLerpCoefficient = mainItemNearestPositionLerpCoefficient;
            _nearestItem = nearestItem;
            _nearestPosition = nearestPosition;
            _nearestPositionLerpCoefficient = nearestPositionLerpCoefficient;
            _raceLapIndex = raceLapIndex;
            _checkpointDirectionSign = checkpointDirectionSign;
            _previousCheckpointIndex = previousCheckpointIndex;
            _previousCheckpointIntersectionState = previousCheckpointIntersectionState;
            _nextCheckpointIndex = nextCheckpointIndex;
            _nextCheckpointIntersectionState = nextCheckpointIntersectionState;
            return true;
        }

        public void StartRewinding()
        {
        }

        public void StopRewinding()
        {
        }

        /// <summary>
        /// A null item is written as index -1 alone. Otherwise the written index is that of the
        /// item's main item when it has one, or its own, followed by the co-item index that selects
        /// the item from it.
        /// </summary>
        private void WriteItem(SerializationWriter writer, RacingLineItem item)
        {
            if (item == null)
                writer.Write((short)-1);
            else
            {
                int index = item.MainItem == null ? item.Index : item.MainItem.Index;
                writer.Write((short)index);
                writer.Write((sbyte)item.CoItemIndex);
            }
        }

        /// <summary>
        /// Reverses WriteItem. The line is chosen from the analyzer's current reversed-line flag,
        /// which the record does not hold.
        /// </summary>
        private RacingLineItem ReadItem(SerializationReader reader)
        {
            short index = reader.ReadInt16();
            if (index == -1)
                return null;
            sbyte coItemIndex = reader.ReadSByte();
            return _isOnReversedRacingLine ? _reversedRacingLine[index].GetItem(coItemIndex) :  _racingLine[index].GetItem(coItemIndex);
        }
        #endregion

        #region Variables

        #region Racing line                
        private RacingLine _racingLine;
        private RacingLine _reversedRacingLine;
        /// <summary>
        /// Set when the initial search had to fall back to the reversed line; it also picks the
        /// line that ReadItem looks indexes up in.
        /// </summary>
        private bool _isOnReversedRacingLine;

        // Dynamics
        private float _mainDistance;
        private float _lastMarkerDistance;
        private float _distance;
        private float _lateralCoefficient;
        private float _lateralDeviationCoefficient;
        private float _signedWidth;
        /// <summary>
        /// -1 until the first initialization sets it from the nearest item.
        /// </summary>
        private int _blockIndex = -1;
        private float _blockTime = -1f;
        private bool _isOnWrongWay;
        /// <summary>
        /// Block index to the frame at which it was first marked no-wrong-way; see
        /// IsOnNoWrongWayBlock.
        /// </summary>
        private Dictionary<int, int> _noWrongWayBlocks = new Dictionary<int, int>();
        private bool _isOnMainWay;

        // Racing line data     
        private RacingLineItem _initialNearestItem;
        /// <summary>
        /// Initial nearest data saved by InitializeNearestData as the origin for reinitialization.
        /// </summary>
        private Vector3 _initialMainItemNearestPosition = Vector3.zero;
        private Vector3 _initialNearestPosition = Vector3.zero;
        private Vector3 _mainItemNearestPosition = Vector3.zero;
        private float _mainItemNearestPositionLerpCoefficient;
        private RacingLineItem _nearestItem;
        private Vector3 _nearestPosition = Vector3.zero;
        private float _nearestPositionLerpCoefficient = 0f;
        #endregion

        #region Race
        private Checkpoint[] _checkpoints;
        private bool _isRaceLooping;
        /// <summary>
        /// -1 only until the constructor stores a value of at least 1.
        /// </summary>
        private int _raceLapCount = -1;
        /// <summary>
        /// Index of the checkpoint that closes a lap: the checkpoint count on a looping course, the
        /// last array index otherwise, and -1 without checkpoints.
        /// </summary>
        private int _raceLapLastCheckpointIndex = -1;
        private KeyValuePair<float, float>[] _checkpointData; // key = distance, value = width
        /// <summary>
        /// One lap length, also used as the search window by TryUpdate's default, Update and the
        /// copying form of Initialize.
        /// </summary>
        private float _raceLapLength = 10000f;
        private float _raceMaxMainDistance = float.MaxValue;
        
        private int _raceLapIndex;
        /// <summary>
        /// +1 or -1 once Initialize sees a start checkpoint, and flipped at each return checkpoint;
        /// it is 0 before that.
        /// </summary>
        private float _checkpointDirectionSign;
        private int _previousCheckpointIndex = -1;
        /// <summary>
        /// Count is used as the out-of-range mark by TryUpdate.
        /// </summary>
        private CheckpointIntersectionState _previousCheckpointIntersectionState;
        private int _nextCheckpointIndex;
        private CheckpointIntersectionState _nextCheckpointIntersectionState;
        /// <summary>
        /// -1 means no checkpoint has been crossed; the rewind record stores it plus one.
        /// </summary>
        private int _farthestCheckpointCrossedIndex = -1;
        #endregion
             
        // Dynamics
        private Dynamics _dynamics;
        private RacingLineEventHandler _wrongWayEventHandler;
        private RacingLineEventHandler _mainWayEventHandler;
        private EventHandler<BlockCrossedEventArgs> _blockCrossedEventHandler;
        /// <summary>
        /// One arguments object is reused for every block-crossed event, with its indexes
        /// overwritten before each raise, so a listener that keeps it will see later values.
        /// </summary>
        private BlockCrossedEventArgs _blockCrossedEventArgs = new BlockCrossedEventArgs();
        #endregion
    }
}
