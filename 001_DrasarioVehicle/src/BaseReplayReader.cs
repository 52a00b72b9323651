/*
 * Plays back a recorded replay stream into a Dynamics instance and keeps a rewind history of its
 * playback state. The constructor parses the header (version, duration, offset of the checkpoint
 * frame-count table), loads that table and then returns the stream to the start of the motion
 * data. CreateInstance reads the leading mode byte first and picks the subclass. Each TryRead call
 * advances the frame counters and lets TryReadMotion consume the initial and locked-motion records
 * before a subclass reads its own frame data. It writes a rewind snapshot whenever a whole frame
 * boundary is crossed, and rewinding restores those snapshots through DeserializeRewind; reading,
 * rewind restores, restarting and stopping each take one shared lock.
 */
using System;
using System.Linq;
using UnityEngine;
using Drasario;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public abstract class BaseReplayReader : IDisposable
    {
        #region Variables

        /// <summary>
        /// Monitor shared by reading, rewinding, restarting and disposal; Restart takes it and then
        /// re-enters it through _Restart, which C# monitors allow on the same thread.
        /// </summary>
        private readonly object _locker = new object();

        protected Dynamics _dynamics;

        protected SerializationReader _reader;
        protected bool _isReading;

        private int _version = -1;

        private float _duration = -1;
        private float _timeScale = 1;

        /// <summary>
        /// Stream offset just after the header, where motion data begins; _Restart seeks back here
        /// to replay from the start.
        /// </summary>
        private int _initialStreamPosition = -1;

        /// <summary>
        /// Set once the initial motion record has been consumed; _Restart clears it so the next
        /// read parses that record again.
        /// </summary>
        private bool _isInitialMotionRead;
        private BaseMotion _initialMotion;

        /// <summary>
        /// Locked-motion blending: _lockedMotion is interpolated between the previous and next
        /// locked records while the dynamics report locked motion.
        /// </summary>
        private LockedMotion _previousLockedMotion = new LockedMotion();
        private LockedMotion _lockedMotion = new LockedMotion();

        private LockedMotion _nextLockedMotion = new LockedMotion();
        private bool _isReadingLockedMotionSequence;
        /// <summary>
        /// Length in frames of the current locked segment, read from a single byte and so 0 to 255;
        /// _lockedMotionFrameCount counts the frames elapsed in it.
        /// </summary>
        private float _nextLockedMotionFrameIntervalSize;
        private float _lockedMotionFrameCount;

        protected float _racingLineDistance;

        /// <summary>
        /// Offset of the checkpoint table, which follows all motion data, so it also marks where
        /// motion data ends for BytesRemaining.
        /// </summary>
        private int _checkpointFrameCountsStreamPosition = -1;
        private float _previousTime;
        /// <summary>
        /// _frameCount advances by the unscaled frame delta, whereas _time advances by _timeStep,
        /// which includes TimeScale.
        /// </summary>
        private float _frameCount;
        private float _frameCountAtStop;
        private float _timeStep;
        protected float _time;
        private float[] _checkpointFrameCounts;
        private int _checkpointIndex;

        private Rewinder _rewinder;
        private SerializationReader _rewindReader;
        /// <summary>
        /// Frames advanced through UpdateRewinder rather than TryRead; Rewind uses these up first
        /// before it changes _frameCount.
        /// </summary>
        private float _additionalFrameCount;

        private bool _isDisposed;

        #endregion

        #region Properties

        public abstract ReplayMode Mode { get; }

        public bool IsReading
        {
            get { return _isReading; }
        }

        /// <summary>
        /// Bytes of motion data left before the checkpoint table; zero means the motion data is
        /// exhausted and the readers stop.
        /// </summary>
        protected int BytesRemaining
        {
            get
            {
                return this._checkpointFrameCountsStreamPosition - (int)_reader.BaseStream.Position;
            }
        }

        public int Version
        {
            get { return _version; }
        }

        public float Duration
        {
            get { return _duration; }
        }

        /// <summary>
        /// Negative values clamp to 0, and _timeStep is recomputed so that each successful read
        /// advances _time by timeScale × ScaledFixedDeltaTime.
        /// </summary>
        public float TimeScale
        {
            get { return this._timeScale; }
            internal set
            {
                var timeScale = Mathf.Max(0, value);
                this._timeScale = timeScale;
                this._timeStep = timeScale * Dynamics.ScaledFixedDeltaTime;
            }
        }

        public bool IsReadingLockedMotionSequence
        {
            get { return this._isReadingLockedMotionSequence; }
        }

        public float RacingLineDistance
        {
            get { return this._racingLineDistance; }
        }

        public float PreviousTime
        {
            get { return this._previousTime; }
        }

        public float FrameCount
        {
            get { return this._frameCount; }
        }

        public float ScaledTime
        {
            get { return this._frameCount * Dynamics.FixedDeltaTime; }
        }

        public float FrameCountAtStop
        {
            get { return _frameCountAtStop; }
        }

        [ShowSubObjects]
        public Rewinder Rewinder
        {
            get { return _rewinder; }
        }

        /// <summary>
        /// The setter acts only on a change, so assigning the current state neither restarts nor
        /// stops the rewinder.
        /// </summary>
        public bool IsRewinding
        {
            get { return _rewinder.IsRewinding; }
            internal set
            {
                if (IsRewinding != value)
                {
                    if (value)
                    {
                        StartRewinding();
                    }
                    else
                    {
                        StopRewinding();
                    }
                }
            }
        }

        /// <summary>
        /// The setter first asks the rewinder which stored frame the coefficient maps to and
        /// restores that frame, then records the coefficient even when no frame was found.
        /// </summary>
        public float RewindCoefficient
        {
            get { return _rewinder.Coefficient; }
            internal set
            {
                int currentFrameIndex;
                if (_rewinder.TryGetCurrentFrameIndex(value, out currentFrameIndex))
                    TryRewind(currentFrameIndex);

                _rewinder.Coefficient = value;
            }
        }

        #endregion

        #region Methods

        #region Instantiation

        /// <summary>
        /// Header layout after the mode byte: Int32 version, Single duration, Int32 checkpoint
        /// table offset. Below version 2 the table is stored as Int32 values and converted here to
        /// floats; later versions store floats directly. The stream is put back after the header so
        /// the first TryReadMotion starts at the initial motion.
        /// </summary>
        internal BaseReplayReader(Dynamics dynamics, SerializationReader reader, int rewinderBufferSize, IRewinderUserData[] rewinderUserData, bool readDebug)
        {
            _dynamics = dynamics;

            _reader = reader;
            _isReading = true;

            _version = reader.ReadInt32();
            _duration = reader.ReadSingle();
            TimeScale = 1;

            this._checkpointFrameCountsStreamPosition = reader.ReadInt32();
            this._initialStreamPosition = (int)reader.BaseStream.Position;
            
            _reader.BaseStream.Position = this._checkpointFrameCountsStreamPosition;

            if (this._version < 2)
            {
                int[] checkpointFrameCounts = reader.ReadInt32Array();
                this._checkpointFrameCounts = new float[checkpointFrameCounts.Length];
                for (int i = 0; i < checkpointFrameCounts.Length; i++)
                {
                    this._checkpointFrameCounts[i] = Convert.ToSingle(checkpointFrameCounts[i]);
                }
            }
            else
            {
                this._checkpointFrameCounts = reader.ReadSingleArray();
            }
            
            _reader.BaseStream.Position = this._initialStreamPosition;

            _rewinder = new Rewinder(rewinderBufferSize, Replay.RewinderMaxFrameCount, rewinderUserData);
            _rewindReader = new SerializationReader(new byte[rewinderBufferSize]);
        }

        /// <summary>
        /// Reads the leading mode byte and builds the matching reader; any other mode value yields
        /// null, so callers must check the result. Each subclass passes its own buffer size plus
        /// rewinderUserDataBufferSize to the base constructor.
        /// </summary>
        internal static BaseReplayReader CreateInstance(Dynamics dynamics, byte[] content, IRewinderUserData[] rewinderUserData, int rewinderUserDataBufferSize, bool readDebug = false)
        {
            var reader = CreateReaderInstance(content);
            var mode = (ReplayMode)reader.ReadByte();

            switch (mode)
            {
                case ReplayMode.Determinist:
                    return new DeterministReplayReader(dynamics, reader, rewinderUserData, rewinderUserDataBufferSize, readDebug);
                case ReplayMode.Keyframe:
                    return new KeyframeReplayReader(dynamics, reader, rewinderUserData, rewinderUserDataBufferSize, readDebug);
                default:
                    return null;
            }
        }

        protected static SerializationReader CreateReaderInstance(byte[] compressedContent)
        {
            Drasario.Serialization.Serialization.SetEnvironmentVariables();
            return new SerializationReader(new System.IO.MemoryStream(compressedContent), -1);
        }

        /// <summary>
        /// Reads only the checkpoint table, without building a reader: skips the mode byte and
        /// duration, jumps to the stored table offset and applies the same version rule as the
        /// constructor.
        /// </summary>
        public static float[] ReadCheckpointFrameCounts(byte[] compressedContent)
        {
            var reader = CreateReaderInstance(compressedContent);

            reader.ReadByte();
            int version = reader.ReadInt32();
            reader.ReadSingle();

            reader.BaseStream.Position = reader.ReadInt32();

            float[] checkpointFrameCounts = null;
            if (version < 2)
            {
                int[] temp = reader.ReadInt32Array();
                checkpointFrameCounts = new float[temp.Length];
                for (int i = 0; i < temp.Length; i++)
                {
                    checkpointFrameCounts[i] = Convert.ToSingle(temp[i]);
                }
            }
            else
            {
                checkpointFrameCounts = reader.ReadSingleArray();
            }

            reader.Close();

            return checkpointFrameCounts;
        }

        /// <summary>
        /// A locked-motion record is a Boolean presence flag, then LockedMotion.BufferSize bytes of
        /// motion and one interval byte; a false flag ends the sequence.
        /// </summary>
        private static bool TrySeekNextLockedMotion(SerializationReader reader)
        {
            if(!reader.ReadBoolean())
            {
                return false;
            }

            reader.TrySeek(LockedMotion.BufferSize);
            reader.ReadByte();

            return true;
        }

        /// <summary>
        /// Skips every locked-motion record, including the final false flag, and leaves the stream
        /// at the data that follows the sequence.
        /// </summary>
        protected static void SeekAllNextLockedMotion(SerializationReader reader)
        {
            do
            {
            } while (TrySeekNextLockedMotion(reader));
        }

        /// <summary>
        /// Picks the entry for the fixed step that contains the given time: the quotient is
        /// truncated and clamped to [0, Length - 1]. With a step of 0.02, a time of 0.05 gives
        /// index 2 and a negative time gives index 0. The array must not be empty.
        /// </summary>
        public static T GetDataFromTime<T>(T[] data, float time)
        {
            return data[Math.Max(0, Math.Min((int)(time / Dynamics.FixedDeltaTime), data.Length - 1))];
        }

        /// <summary>
        /// Drops references and destroys the rewinder, then closes the streams through
        /// Dispose(false). That call sets _isDisposed, so the Dispose(true) that Dispose() makes
        /// afterwards does nothing more.
        /// </summary>
        protected virtual void Destroy()
        {
            _dynamics = null;

            _isReading = false;

            _initialMotion = null;
            this._previousLockedMotion = null;
            this._lockedMotion = null;
            this._nextLockedMotion = null;

            _checkpointFrameCounts = null;

            if (_rewinder != null)
            {
                _rewinder.Destroy();
            }

            Dispose(false);
        }

        public void Dispose()
        {
            lock (_locker)
            {
                Destroy();
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Closes the replay reader, the rewinder and the rewind reader, then sets the flag so that
        /// later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (!_isDisposed)
            {
                if (_reader != null)
                {
                    _reader.Close();
                    _reader = null;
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

        #region Utilities

        /// <summary>
        /// Time between a past frame count and the current one; the result is positive when
        /// frameCount is behind _frameCount.
        /// </summary>
        internal float GetDeltaTime(float frameCount)
        {
            return (_frameCount - frameCount) * Dynamics.FixedDeltaTime;
        }

        /// <summary>
        /// checkpointIndex is 1-based: index 1 reads the first table entry, and 0 would be out of
        /// range.
        /// </summary>
        internal float GetCheckpointTime(int checkpointIndex)
        {
            return _checkpointFrameCounts[checkpointIndex - 1] * Dynamics.FixedDeltaTime;
        }

        /// <summary>
        /// Relies on _checkpointIndex being at least 1; _Restart resets it to 0.
        /// </summary>
        internal float GetCheckpointDeltaTime()
        {
            return GetDeltaTime(_checkpointFrameCounts[_checkpointIndex - 1]);
        }

        #endregion

        #region Read/Write

        /// <summary>
        /// Records snapshots for frames advanced outside TryRead. A snapshot is written only when
        /// the integer part of the accumulated count rises: going from 2.7 and adding 0.5 gives
        /// 3.2, so one snapshot with offset (3.2 - 2) × FixedDeltaTime is written, while going from
        /// 3.2 to 3.9 writes none.
        /// </summary>
        internal void UpdateRewinder(float deltaFrameCount)
        {
            lock (_locker)
            {
                var prevFrameCount = (int)_additionalFrameCount;
                _additionalFrameCount += deltaFrameCount;

                if (prevFrameCount < (int)_additionalFrameCount)
                {
                    var timeOffset = (_additionalFrameCount - prevFrameCount) * Dynamics.FixedDeltaTime;
                    WriteRewind(timeOffset);
                    PostWriteRewind();
                }
            }
        }

        /// <summary>
        /// One playback step, refused after disposal or while rewinding. The subclass reads with
        /// the time-scaled delta, but _frameCount moves by the unscaled delta. Any false result,
        /// including locked frames and a stopped reader, raises ReplayMotionLockedRead instead of
        /// ReplayMotionRead.
        /// </summary>
        internal bool TryRead(float deltaFrameCount)
        {
            lock (_locker)
            {
                if (_rewinder == null)
                {
                    return false;
                }

                if (_rewinder.IsRewinding)
                {
                    return false;
                }

                var result = TryReadMotion(_timeScale * deltaFrameCount);

                if (result)
                {
                    var prevFrameCount = (int)_frameCount;
                    _frameCount += deltaFrameCount;
                    this._time += this._timeStep;

                    // Writes a snapshot once per crossed whole frame, in the same way as
                    // UpdateRewinder.
                    if (prevFrameCount < (int)_frameCount)
                    {
                        var timeOffset = (_frameCount - prevFrameCount) * Dynamics.FixedDeltaTime;
                        WriteRewind(timeOffset);
                        PostWriteRewind();
                    }

                    _dynamics.TryRaiseReplayEvent(EventType.ReplayMotionRead);
                }
                else
                {
                    _dynamics.TryRaiseReplayEvent(EventType.ReplayMotionLockedRead);
                }

                return result;
            }
        }

        /// <summary>
        /// Runs once per playback pass: the initial motion seeds both locked motions, so the first
        /// locked interpolation starts from it.
        /// </summary>
        private bool TryInitialize()
        {
            if(this._isInitialMotionRead)
            {
                return false;
            }

            _initialMotion = _dynamics.CreateMotionInstance();
            _initialMotion.Deserialize(_reader);

            this._previousLockedMotion.Set(_initialMotion);
            this._lockedMotion.Set(_initialMotion);
            
            _dynamics.SetInitialMotion(_initialMotion);

            _isInitialMotionRead = true;

            return true;
        }

        /// <summary>
        /// Stores the presence flag in _isReadingLockedMotionSequence; when a record is present,
        /// loads the target motion and its frame interval and restarts the interval counter.
        /// </summary>
        private bool TryReadNextLockedMotion()
        {
            _isReadingLockedMotionSequence = _reader.ReadBoolean();

            if(!_isReadingLockedMotionSequence)
            {
                return false;
            }

            _nextLockedMotion.Deserialize(_reader);

            _nextLockedMotionFrameIntervalSize = _reader.ReadByte();
            _lockedMotionFrameCount = 0;

            return true;
        }

        /// <summary>
        /// First stage of every frame read. It returns true only when the subclass should go on to
        /// read its own frame data. It returns false while stopped, and also while the dynamics are
        /// locked, in which case locked motion is interpolated instead.
        /// </summary>
        protected virtual bool TryReadMotion(float deltaFrameCount)
        {
            if (!_isReading)
            {
                return false;
            }
            
            // The first call after construction or restart consumes the initial motion and the
            // first locked-motion flag.
            if (TryInitialize())
            {
                _dynamics.ForceState(DynamicsState.Activated);
                
                TryReadNextLockedMotion();

                _dynamics.TryRaiseReplayEvent(EventType.ReplayInitialized);
            }
            
            // Locked segment: with interval 4 and 1 frame per call, coefficients 0.25, 0.5 and
            // 0.75 are applied. On the fourth call the target is applied exactly and the next
            // record is read; any leftover fraction is dropped because the counter resets to 0.
            if (_dynamics.IsMotionLocked || _dynamics.IsMotionLockedNextUpdate)
            {
                if(!this._isReadingLockedMotionSequence)
                {
                    return false;
                }

                this._lockedMotionFrameCount += deltaFrameCount;

                if (this._lockedMotionFrameCount < this._nextLockedMotionFrameIntervalSize)
                {
                    var coefficient = this._lockedMotionFrameCount / this._nextLockedMotionFrameIntervalSize;
                    this._lockedMotion.Lerp(this._previousLockedMotion, this._nextLockedMotion, coefficient);

                    _dynamics.SetLockedMotion(this._lockedMotion);

                    return false;
                }

                _dynamics.SetLockedMotion(this._nextLockedMotion);

                // Playback stops here when the locked record just applied is the last data in the
                // stream.
                if(this.BytesRemaining == 0)
                {
                    this.Stop();
                    return false;
                }

                this._previousLockedMotion.Set(this._nextLockedMotion);

                TryReadNextLockedMotion();

                return false;
            }

            // Once the dynamics are unlocked, any locked records still pending are skipped so the
            // stream is positioned at the subclass's frame data.
            if (this._isReadingLockedMotionSequence)
            {
                do
                {
                    this.TryReadNextLockedMotion();
                }
                while (this._isReadingLockedMotionSequence);
            }

            return true;
        }

        /// <summary>
        /// The snapshot layout must match DeserializeRewind field for field, and subclasses append
        /// their data after it. When playback has stopped, the dynamics motion is saved as well.
        /// </summary>
        protected virtual void WriteRewind(float timeOffset)
        {
            _rewinder.TryWriteUserData();

            var writer = _rewinder.Writer;

            writer.Write(this._isReading);
            writer.Write(this._isInitialMotionRead);
            writer.Write(this._isReadingLockedMotionSequence);
            writer.Write(this._nextLockedMotionFrameIntervalSize);

            writer.Write(this._racingLineDistance);
            writer.Write(this._time);

            writer.Write(_reader.PositionFromHeader);

            if (!this._isReading)
            {
                _dynamics.SerializeMotion(writer);
            }
        }

        private void PostWriteRewind()
        {
            _rewinder.WriteData();
        }

        /// <summary>
        /// Reads the snapshot in write order; _isReading is restored first, so the trailing motion
        /// is read exactly when it was written.
        /// </summary>
        protected virtual void DeserializeRewind(SerializationReader reader, float timeOffset)
        {
            _rewinder.TryReadUserData(reader, timeOffset);

            this._isReading = reader.ReadBoolean();
            this._isInitialMotionRead = reader.ReadBoolean();
            this._isReadingLockedMotionSequence = reader.ReadBoolean();
            this._nextLockedMotionFrameIntervalSize = reader.ReadSingle();

            this._racingLineDistance = reader.ReadSingle();
            this._time = reader.ReadSingle();

            _reader.PositionFromHeader = reader.ReadInt32();

            if (!this._isReading)
            {
                _dynamics.DeserializeMotion(reader);
            }
        }

        protected virtual void PostDeserializeRewind()
        {
        }

        private void StartRewinding()
        {
            lock (_locker)
            {
                _rewinder.StartRewinding();
            }
        }

        /// <summary>
        /// Both overloads ask the rewinder for a snapshot, by time shift or by frame index, and
        /// apply it; nothing changes when none is available.
        /// </summary>
        internal bool TryRewind(float timeShift)
        {
            byte[] rewindData;
            int frameOffset;
            if (!_rewinder.TryRewind(timeShift, out rewindData, out frameOffset))
                return false;

            Rewind(rewindData, frameOffset);
            return true;
        }

        private bool TryRewind(int currentFrameIndex)
        {
            byte[] rewindData;
            int frameOffset;
            if (!_rewinder.TryRewind(currentFrameIndex, out rewindData, out frameOffset))
                return false;

            Rewind(rewindData, frameOffset);
            return true;
        }

        /// <summary>
        /// Restores a snapshot and moves _frameCount. Pending additional frames absorb the offset
        /// first: with 3 pending and an offset of -5, the 3 are absorbed and _frameCount drops by
        /// 2; with an offset of -2, 1 stays pending and _frameCount is unchanged. A positive offset
        /// with frames pending only adds to the pending count. The event kind follows the sign of
        /// the original offset.
        /// </summary>
        private void Rewind(byte[] rewindData, int frameOffset)
        {
            lock (_locker)
            {
                _rewindReader.Initialize(rewindData);
                DeserializeRewind(_rewindReader, frameOffset * Dynamics.FixedDeltaTime);
                PostDeserializeRewind();

                var eventType = frameOffset < 0 ? EventType.Rewind : EventType.Forward;

                if (_additionalFrameCount > 0)
                {
                    _additionalFrameCount += frameOffset;
                    frameOffset = (int)Mathf.Min(_additionalFrameCount, 0);
                    _additionalFrameCount = Mathf.Max(0, _additionalFrameCount);
                }

                _frameCount += frameOffset;

                _dynamics.TryRaiseEvent(eventType);
            }
        }

        private void StopRewinding()
        {
            lock (_locker)
            {
                _rewinder.StopRewinding();
            }
        }

        /// <summary>
        /// Scales a projected finish time to frameCount. Unless the race is finished, the remaining
        /// duration - _time is added, converted by 1 / TimeScale, with 10 used when TimeScale is 0.
        /// With _frameCount 100, ScaledTime 2, duration 10, _time 2 and TimeScale 1, a frameCount
        /// of 100 gives 2 + 8 = 10.
        /// </summary>
        internal float ComputeExpectedRaceTime(float frameCount)
        {
            var finishTime = this.ScaledTime;

            if (!this._dynamics.IsRaceFinished)
            {
                var invTimeScale = this._timeScale != 0 ? 1 / this._timeScale : 10;
                finishTime += invTimeScale * Mathf.Max(0, this._duration - this._time);
            }

            return frameCount / this._frameCount * finishTime;
        }

        #endregion

        #region Player State

        internal void Restart()
        {
            lock (_locker)
            {
                _Restart();
            }
        }

        /// <summary>
        /// Seeks the stream back to the motion data and clears the counters and the rewind history.
        /// _previousTime must be computed before _frameCount is zeroed, because it depends on
        /// _frameCount.
        /// </summary>
        protected virtual void _Restart()
        {
            lock (_locker)
            {
                _isReading = true;
                _reader.BaseStream.Position = this._initialStreamPosition;
                
                _isInitialMotionRead = false;

                _previousTime = ComputeExpectedRaceTime(_frameCount);

                _frameCount = 0;

                this._time = 0;
                this._checkpointIndex = 0;

                _rewinder.Clear();
                _additionalFrameCount = 0;

                _dynamics.TryRaiseReplayEvent(EventType.ReplayRestart);
            }
        }

        /// <summary>
        /// Always halts reading, but ReplayStop is raised only when the motion data is exhausted,
        /// so stopping early through TryStop raises no event.
        /// </summary>
        protected void Stop()
        {
            this._isReading = false;

            if(this.BytesRemaining == 0)
            {
                this._dynamics.TryRaiseReplayEvent(EventType.ReplayStop);
            }
        }

        /// <summary>
        /// Returns false when reading has already stopped.
        /// </summary>
        internal bool TryStop()
        {
            lock (_locker)
            {
                if (!_isReading)
                {
                    return false;
                }

                Stop();
                return true;
            }
        }
        
        /// <summary>
        /// Loads the dynamics variables from the replay stream, then runs their
        /// post-deserialization step.
        /// </summary>
        protected void ReadVariables()
        {
            _dynamics.DeserializeVariables(_reader);
            _dynamics.PostDeserializeVariables();
        }

        #endregion

        #endregion
    }
}
