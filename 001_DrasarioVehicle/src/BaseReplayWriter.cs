/*
 * Records a vehicle's replay into a serialization stream and keeps a short in-memory history of
 * snapshots that can be scrubbed back and forth. CreateInstance writes the mode byte and picks a
 * subclass, and the constructor then writes the version and reserves slots for the duration and
 * the checkpoint table offset. Each TryWrite asks TryWriteMotion, which the subclass extends, to
 * append frame data. It then advances the fractional frame count and stores a rewind snapshot
 * whenever a whole frame boundary is crossed. A rewind restores vehicle state and the replay
 * writer's position from a snapshot, and StopRewinding trims checkpoints from the abandoned
 * future. TryStop fills the reserved slots and returns the stream bytes; writing, rewinding,
 * checkpoint changes and stopping take a shared lock.
 */
using Drasario.Common;
using Drasario.Serialization;
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

namespace Drasario.Vehicle
{
    public abstract class BaseReplayWriter : IDisposable
    {
        /// <summary>
        /// Locked-motion records are written once this many frames have accumulated, or sooner on a
        /// gear change; in between, deltas only add to _frameIntervalSize.
        /// </summary>
        private static readonly byte LockedMotionFrameIntervalSize = 2;
        /// <summary>
        /// Checkpoint add and remove calls with a distance below this are refused and leave the
        /// checkpoint table untouched.
        /// </summary>
        private static readonly float MinDistanceToAddCheckpoint = 5f;

        /// <summary>
        /// Per-snapshot rewinder buffer size when full dynamics variables are stored;
        /// rewinderUserDataBufferSize is added on top.
        /// </summary>
        private static readonly int RewinderBufferSize = 2236;

        /// <summary>
        /// Smaller per-snapshot size used when snapshots hold only motion.
        /// </summary>
        private static readonly int SimplifiedRewinderBufferSize = 132;

        protected Dynamics _dynamics;
        
        protected SerializationWriter _writer;
        /// <summary>
        /// Fractional frame counter advanced by each successful TryWrite; its integer part decides
        /// when a rewind snapshot is taken, and rewinding moves it by whole frames.
        /// </summary>
        private float _frameCount;
        private float _frameCountAtStop;
        private bool _isInitialMotionWritten;
        /// <summary>
        /// Frames accumulated since the last locked-motion record or keyframe. It is written as a
        /// byte, so any fractional part is truncated.
        /// </summary>
        protected float _frameIntervalSize;

        /// <summary>
        /// Guards writing, rewinding, checkpoint changes, stopping and disposal against each other.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// Stream offsets of the placeholders reserved in the constructor; Stop seeks back to them
        /// to write the final values.
        /// </summary>
        private int _durationStreamPosition = -1;
        private int _checkpointFrameCountsStreamPosition = -1;
        private int _checkpointKey;

        /// <summary>
        /// Maps each checkpoint key to the frame count at which it was first reached; the entry
        /// count also becomes _checkpointKey.
        /// </summary>
        private Dictionary<int, float> _checkpointFrameCounts = new Dictionary<int, float>();

        /// <summary>
        /// Stays -1 until Stop stores Time here; _raceCompleteCoefficientAtStop is set at the same
        /// moment.
        /// </summary>
        private float _duration = -1f;

        private float _raceCompleteCoefficientAtStop = -1f;

        private bool _isRewinderSimplified;
        private Rewinder _rewinder;
        private SerializationReader _rewindReader;

        private bool _isDisposed;

        private LockedMotion _lockedMotion = new LockedMotion();

        /// <summary>
        /// Gear at the last written record, where a change forces a new locked-motion record or
        /// keyframe. It holds GearBoxRatio.Count until the first motion is written.
        /// </summary>
        protected GearBoxRatio _gearBoxRatioId = GearBoxRatio.Count;

        
        /// <summary>
        /// The version follows the mode byte that CreateInstance already wrote, and then a float
        /// and an int are reserved, with their offsets kept for Stop. The rewinder and the reader
        /// that replays its snapshots share one buffer size: the base size for the chosen snapshot
        /// kind plus the user data size.
        /// </summary>
        internal BaseReplayWriter(Dynamics dynamics, SerializationWriter writer, bool isRewinderSimplified, IRewinderUserData[] rewinderUserData, int rewinderUserDataBufferSize, bool writeDebug)
        {
            _dynamics = dynamics;
            _writer = writer;

            _writer.Write(Replay.Version);

            _durationStreamPosition = (int)_writer.BaseStream.Position;
            _writer.Write(default(float)); // reserve space for duration

            _checkpointFrameCountsStreamPosition = (int)_writer.BaseStream.Position;
            _writer.Write(default(int)); // reserve space for checkpoint frame counts

            _isRewinderSimplified = isRewinderSimplified;
            int rewinderBufferSize = (isRewinderSimplified ? SimplifiedRewinderBufferSize : RewinderBufferSize) + rewinderUserDataBufferSize;
            _rewinder = new Rewinder(rewinderBufferSize, Replay.RewinderMaxFrameCount, rewinderUserData);
            _rewindReader = new SerializationReader(new byte[rewinderBufferSize]);
        }

		public Dynamics Dynamics => _dynamics;

		public bool IsWriting => _writer != null;

        public float Duration => _duration;

        public float FrameCount => _frameCount;

        public float Time => _frameCount * Dynamics.FixedDeltaTime;

        public float FrameCountAtStop => _frameCountAtStop;

        public float RaceCompleteCoefficientAtStop => _raceCompleteCoefficientAtStop;

        public int CheckpointKey => _checkpointKey;

        [ShowSubObjects]
        public Rewinder Rewinder => _rewinder;
        
        /// <summary>
        /// Setting true freezes the history and enters rewinding, and setting false keeps the
        /// current rewound position as the new present. Setting the current value does nothing.
        /// </summary>
        public bool IsRewinding
        {
            get => _rewinder != null && _rewinder.IsRewinding;

            set
            {
                if (IsRewinding != value)
                {
                    if (value)
                        StartRewinding();
                    else
                        StopRewinding();
                }
            }
        }

        /// <summary>
        /// The value is converted by the rewinder to a snapshot index, and that snapshot is
        /// restored only if it differs from the current one. The clamped value is then stored.
        /// </summary>
        public float RewindCoefficient
        {
            get => _rewinder.Coefficient;

            set
            {
                if (_rewinder.TryGetCurrentFrameIndex(value, out int currentFrameIndex))
                    TryRewind(currentFrameIndex);

                _rewinder.Coefficient = value;
            }
        }

        #region Creation/Destruction

        /// <summary>
        /// The mode is written as the stream's first byte so that a reader can pick the matching
        /// format. Modes other than the two handled return null.
        /// </summary>
        internal static BaseReplayWriter CreateInstance(Dynamics dynamics, ReplayMode mode, bool isRewinderSimplified, IRewinderUserData[] rewinderUserData, int rewinderUserDataBufferSize, bool writeDebug = false)
        {
            SerializationWriter writer = Replay.CreateWriterInstance(4096, true);
            writer.Write((byte)mode);

            switch (mode)
            {
                case ReplayMode.Determinist:
                    return new DeterministReplayWriter(dynamics, writer, isRewinderSimplified, rewinderUserData, rewinderUserDataBufferSize, writeDebug);

                case ReplayMode.Keyframe:
                    return new KeyframeReplayWriter(dynamics, writer, isRewinderSimplified, rewinderUserData, rewinderUserDataBufferSize, writeDebug);

                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Clears references and the checkpoint table, destroys the rewinder, then runs
        /// Dispose(false). Because Dispose(bool) ignores its flag, that call already closes the
        /// writer, rewinder and reader and marks the object disposed.
        /// </summary>
        internal virtual void Destroy()
        {
            _dynamics = null;

            _lockedMotion = null;

            if (_checkpointFrameCounts != null)
            {
                _checkpointFrameCounts.Clear();
                _checkpointFrameCounts = null;
            }

            if (_rewinder != null)
                _rewinder.Destroy();

            Dispose(false);
        }
        
        /// <summary>
        /// Since Destroy has already disposed everything, the following Dispose(true) finds
        /// _isDisposed set and does nothing more.
        /// </summary>
        public void Dispose()
        {
            lock (_locker)
            {
                Destroy();

                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (!_isDisposed)
            {
                if (_writer != null)
                {
                    _writer.Close();
                    _writer = null;
                }

                if (_rewinder != null)
                {
                    _rewinder.Close();
                    _rewinder = null;
                }

                if (_rewindReader != null)
                {
                    _rewindReader.Close();
                    _rewindReader = null;
                }

                _isDisposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Seconds elapsed since a given frame count. Example: at frame 150 with a 0.02 s fixed
        /// step, GetDeltaTime(100) gives 50 × 0.02 = 1.0.
        /// </summary>
        internal float GetDeltaTime(float frameCount)
        {
            return (_frameCount - frameCount) * Dynamics.FixedDeltaTime;
        }

        /// <summary>
        /// Stores the current frame count the first time a key is reached, and repeats keep the
        /// first value. The result says whether the table now holds exactly checkpointKey entries.
        /// With keys taken in order 1, 2, 3 each call returns true; reaching key 5 with three
        /// entries gives four entries and false.
        /// </summary>
        internal bool TryAddCheckpoint(int checkpointKey, float distance)
        {
            lock (_locker)
            {
                if (distance < MinDistanceToAddCheckpoint)
                    return false;
                
                if (!_checkpointFrameCounts.ContainsKey(checkpointKey))
                {
                    _checkpointFrameCounts.Add(checkpointKey, _frameCount);
                    _checkpointKey = _checkpointFrameCounts.Count;
                }

                return _checkpointFrameCounts.Count == checkpointKey;
            }
        }

        /// <summary>
        /// Uses the same count check as TryAddCheckpoint. Removing key 3 from {1, 2, 3} leaves two
        /// entries and returns false, because the result is true only when the remaining count
        /// equals the passed key.
        /// </summary>
        internal bool TryRemoveCheckpoint(int checkpointKey, float distance)
        {
            lock (_locker)
            {
                if (distance < MinDistanceToAddCheckpoint)
                    return false;
                
                if (_checkpointFrameCounts.Remove(checkpointKey))
                    _checkpointKey = _checkpointFrameCounts.Count;

                return _checkpointFrameCounts.Count == checkpointKey;
            }
        }

        /// <summary>
        /// Nothing is written while rewinding. After motion is written the frame count advances,
        /// and a snapshot is taken only when its integer part changes. From 3.6 with a delta of 0.5
        /// the count becomes 4.1, and since 3 &lt; 4 one snapshot is stored; going from 4.1 to 4.6
        /// stores none.
        /// </summary>
        internal bool TryWrite(float deltaFrameCount)
        {
            lock (_locker)
            {
                if (_rewinder == null || _rewinder.IsRewinding)
                    return false;

                bool hasWritten = TryWriteMotion(deltaFrameCount);
                if (hasWritten)
                {
                    int currentFrame = (int)_frameCount;
                    _frameCount += deltaFrameCount;

                    if (currentFrame < (int)_frameCount)
                    {
                        WriteRewind();
                        PostWriteRewind();
                    }
                }

                return hasWritten;
            }
        }

        /// <summary>
        /// The full motion is written only on the first recording call, along with the current
        /// gear; later calls return false.
        /// </summary>
        private bool TryInitialize()
        {
            if (_isInitialMotionWritten)
                return false;

            _dynamics.SerializeMotion(_writer);
            _gearBoxRatioId = _dynamics.GearBox.RatioId;

            _isInitialMotionWritten = true;

            return true;
        }

        /// <summary>
        /// Writes a true marker, the locked motion state and the frames accumulated since the
        /// previous record, then restarts the count from this call's delta.
        /// </summary>
        private void WriteLockedMotion(float deltaFrameCount)
        {
            _writer.Write(true);

            _dynamics.SaveLockedMotion(_lockedMotion).Serialize(_writer);
            _writer.Write((byte)_frameIntervalSize);

            _gearBoxRatioId = _dynamics.GearBox.RatioId;

            _frameIntervalSize = deltaFrameCount;
        }

        /// <summary>
        /// Frames accumulate while the count is under LockedMotionFrameIntervalSize and the gear is
        /// unchanged; otherwise a record is written. With deltas of 1 and the count at 0, two calls
        /// raise it to 1 and then 2, and the third writes a record carrying 2 and resets the count
        /// to 1.
        /// </summary>
        private bool TryWriteLockedMotion(float deltaFrameCount)
        {
            GearBoxRatio gearBoxRatioId = _dynamics.GearBox.RatioId;

            if ((_frameIntervalSize < LockedMotionFrameIntervalSize) && (_gearBoxRatioId == gearBoxRatioId))
            {
                _frameIntervalSize += deltaFrameCount;
                return false;
            }

            WriteLockedMotion(deltaFrameCount);

            return true;
        }

        /// <summary>
        /// Returns true only when the subclass should append a normal frame, and nothing is written
        /// during a rolling start. A false marker tells a reader that normal frames follow; it
        /// comes after the initial motion, or after the last locked record when locking ends. While
        /// motion is locked only locked records are written and false is returned.
        /// </summary>
        protected virtual bool TryWriteMotion(float deltaFrameCount)
        {
            if (!IsWriting || _dynamics.IsRollingStartContextActive)
                return false;

            if (TryInitialize() && !_dynamics.IsMotionLocked)
                _writer.Write(false);

            if (_dynamics.IsMotionLocked)
            {
                TryWriteLockedMotion(deltaFrameCount);
                return false;
            }

            if (_dynamics.IsMotionLockedPreviousUpdate)
            {
                WriteLockedMotion(deltaFrameCount);
                _writer.Write(false);
            }

            return true;
        }

        /// <summary>
        /// Snapshot layout; DeserializeRewind must read the same fields in the same order. Storing
        /// the replay writer position lets a rewind put the replay writer back to where it was when
        /// this snapshot was taken.
        /// </summary>
        protected virtual void WriteRewind()
        {
            _rewinder.TryWriteUserData();

            SerializationWriter rewinderWriter = _rewinder.Writer;

            rewinderWriter.Write(_isInitialMotionWritten);
            rewinderWriter.Write((byte)_frameIntervalSize);
            rewinderWriter.Write((byte)_gearBoxRatioId);

            rewinderWriter.Write(_writer.PositionFromHeader);

            if (_isRewinderSimplified)
                _dynamics.SerializeMotion(rewinderWriter);
            else
                _dynamics.SerializeVariables(rewinderWriter);
        }

        private void PostWriteRewind()
        {
            _rewinder.WriteData();
        }

        /// <summary>
        /// Also restores the writer flags and gear, so the next TryWriteMotion behaves as it did
        /// when the snapshot was taken. timeOffset is the signed time jump passed on to user data.
        /// </summary>
        protected virtual void DeserializeRewind(SerializationReader reader, float timeOffset)
        {
            _rewinder.TryReadUserData(reader, timeOffset);

            _isInitialMotionWritten = reader.ReadBoolean();
            _frameIntervalSize = reader.ReadByte();
            _gearBoxRatioId = (GearBoxRatio)reader.ReadByte();

            _writer.PositionFromHeader = reader.ReadInt32();

            if (_isRewinderSimplified)
                _dynamics.DeserializeMotion(reader);
            else
                _dynamics.DeserializeVariables(reader);
        }

        /// <summary>
        /// Full variable snapshots need a post-step after loading; motion-only snapshots do not.
        /// </summary>
        protected virtual void PostDeserializeRewind()
        {
            if (!_isRewinderSimplified)
                _dynamics.PostDeserializeVariables();
        }

        private void StartRewinding()
        {
            lock (_locker)
            {
                _rewinder.StartRewinding();
            }
        }

        /// <summary>
        /// Moves by a signed time rather than to an index, and returns false when the rewinder
        /// stays on the same snapshot.
        /// </summary>
        internal bool TryRewind(float timeShift)
        {
            lock (_locker)
            {
                if (!_rewinder.TryRewind(timeShift, out byte[] rewindData, out int frameOffset))
                    return false;

                Rewind(rewindData, frameOffset);

                return true;
            }
        }

        private bool TryRewind(int currentFrameIndex)
        {
            lock (_locker)
            {
                if (!_rewinder.TryRewind(currentFrameIndex, out byte[] rewindData, out int frameOffset))
                    return false;

                Rewind(rewindData, frameOffset);

                return true;
            }
        }

        /// <summary>
        /// A negative offset rewinds back in time and raises Rewind. A positive offset moves
        /// forward and raises Forward.
        /// </summary>
        private void Rewind(byte[] rewindData, int frameOffset)
        {
            // The snapshot is loaded with the index offset converted to seconds for user data, and
            // then the frame count shifts by the same number of frames.
            _rewindReader.Initialize(rewindData);
            DeserializeRewind(_rewindReader, frameOffset * Dynamics.FixedDeltaTime);
            PostDeserializeRewind();
            
            _frameCount += frameOffset;

            var eventType = frameOffset < 0 ? EventType.Rewind : EventType.Forward;
            _dynamics.TryRaiseEvent(eventType);
        }

        /// <summary>
        /// Only checkpoints reached at or before the rewound frame count are kept, and
        /// _checkpointKey is recounted, so checkpoints passed in the abandoned future can be added
        /// again. The rewinder then discards snapshots after the current one.
        /// </summary>
        private void StopRewinding()
        {
            lock (_locker)
            {
                Dictionary<int, float> newCheckpointFrameCounts = new Dictionary<int, float>();
                for (int i = 0; i < _checkpointFrameCounts.Count; ++i)
                {
                    KeyValuePair<int, float> entry = _checkpointFrameCounts.ElementAt(i);
                    
                    if (entry.Value > _frameCount || newCheckpointFrameCounts.ContainsKey(entry.Key))
                        continue;

                    newCheckpointFrameCounts.Add(entry.Key, entry.Value);
                }
                _checkpointFrameCounts = newCheckpointFrameCounts;
                _checkpointKey = _checkpointFrameCounts.Count;

                _rewinder.StopRewinding();
            }
        }

        /// <summary>
        /// Extrapolates a full-race time by dividing Time by the race completion coefficient and
        /// scaling by frameCount over the current frame count. Example: 30 s at a coefficient of
        /// 0.5 predicts 60 s, and asking for half the current frames gives 30. After stopping, the
        /// values saved by Stop are used instead.
        /// </summary>
        internal float ComputeExpectedRaceTime(float frameCount)
        {
            if (IsWriting)
            {
                RacingLineAnalyzer racingLineAnalyzer = _dynamics.Brain.RacingLineAnalyzer;
                float raceCompleteCoefficient = racingLineAnalyzer != null ? racingLineAnalyzer.RaceCompleteCoefficient : -1f;
                return (frameCount / _frameCount) * (Time / raceCompleteCoefficient);
            }
            else
                return (frameCount / _frameCountAtStop) * (_duration / _raceCompleteCoefficientAtStop);
        }

        /// <summary>
        /// Appends the checkpoint frame counts in dictionary enumeration order, then updates the
        /// header. It then fills the reserved slots with the duration and with the offset of that
        /// array. MemoryStream.ToArray returns the whole stream whatever the final Position.
        /// </summary>
        protected virtual void Stop(out byte[] compressedContent)
        {
            int checkpointFrameCountsPosition = (int)_writer.BaseStream.Position;
            List<float> checkpointFrameCounts = new List<float>(_checkpointFrameCounts.Values);
            _writer.Write(checkpointFrameCounts.ToArray());

            _writer.UpdateHeader();

            _duration = Time;

            _writer.BaseStream.Position = _durationStreamPosition;
            _writer.Write(_duration);

            _frameCountAtStop = _frameCount;

            RacingLineAnalyzer racingLineAnalyzer = _dynamics.Brain.RacingLineAnalyzer;
            _raceCompleteCoefficientAtStop = racingLineAnalyzer != null ? racingLineAnalyzer.RaceCompleteCoefficient : -1f;

            _writer.BaseStream.Position = _checkpointFrameCountsStreamPosition;
            _writer.Write(checkpointFrameCountsPosition);

            var memoryStream = (System.IO.MemoryStream)_writer.BaseStream;
            compressedContent = memoryStream.ToArray();
        }

        /// <summary>
        /// Returns false with null content once the writer has been released, for example after
        /// disposal.
        /// </summary>
        internal bool TryStop(out byte[] compressedContent)
        {
            lock (_locker)
            {
                if (!IsWriting)
                {
                    compressedContent = null;
                    return false;
                }

                Stop(out compressedContent);

                return true;
            }
        }
    }
}
