/*
 * Replays a race from sparse keyframes, each holding a racing line distance, a motion and a
 * byte-sized frame count to the next keyframe. TryReadMotion keeps the previous and next
 * keyframes, advances a frame counter by the scaled delta and blends between them. When the
 * counter passes the interval it reads further keyframes and carries the excess into the new
 * interval. Positions follow a cubic Bezier built from keyframe positions and velocities, except
 * along the longitudinal axis, where the linear blend is kept. Rewind snapshots add the keyframe
 * pair and its counters, and the curve is rebuilt after a restore.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public class KeyframeReplayReader : BaseReplayReader
    {
        #region Variables

        private static readonly int RewinderBufferSize = 378;
        private static readonly float CurvatureCoefficient = 0.1f;

        private float _previousRacingLineDistance;
        private BaseMotion _previousMotion;

        private BaseMotion _motion;

        private float _nextRacingLineDistance;
        private BaseMotion _nextMotion;

        /// <summary>
        /// Frames in the current keyframe interval, and frames elapsed in it, including any carry
        /// from the previous interval.
        /// </summary>
        private float _nextMotionFrameIntervalSize;
        private Bezier _curve;
        private float _nextMotionFrameCount;

        #endregion

        #region Properties

        public override ReplayMode Mode
        {
            get { return ReplayMode.Keyframe; }
        }

        #endregion

		#region Methods

        #region Instantiation

        internal KeyframeReplayReader(Dynamics dynamics, SerializationReader reader, IRewinderUserData[] rewinderUserData, int rewinderUserDataBufferSize, bool readDebug) : base(dynamics, reader, RewinderBufferSize + rewinderUserDataBufferSize, rewinderUserData, readDebug)
        {
			
        }

        /// <summary>
        /// Builds a per-frame table of racing line distances without creating a reader. It skips
        /// the header, the initial motion and the locked records, then lerps between successive
        /// keyframe distances with one entry per frame: distances 10 and 20 with interval 4 give
        /// 10, 12.5, 15, 17.5. The loop ends when the stream reaches the checkpoint table offset,
        /// and the final distance is appended.
        /// </summary>
        public static float[] ReadRacingLineDistances(byte[] compressedContent)
        {
            var reader = CreateReaderInstance(compressedContent);

            reader.ReadByte();
            reader.ReadInt32();
            reader.ReadSingle();
            // Holds the stream offset of the checkpoint table, which is where the keyframe data
            // ends.
            int checkpointPositionIndex = reader.ReadInt32();

            reader.TrySeek(CarMotion.BufferSize);
            SeekAllNextLockedMotion(reader);

            var previousRacingLineDistance = reader.ReadSingle();
            reader.TrySeek(CarMotion.BufferSize);

            var nextRacingLineDistance = reader.ReadSingle();
            reader.TrySeek(CarMotion.BufferSize);

            int nextMotionFrameIntervalSize = reader.ReadByte();

            int frameCount = 0;
            var racingLineDistances = new List<float>();
            while (true)
            {
                if (frameCount < nextMotionFrameIntervalSize)
                {
                    var coefficient = (float)frameCount / nextMotionFrameIntervalSize;
                    racingLineDistances.Add(Utils.Lerp(previousRacingLineDistance, nextRacingLineDistance, coefficient));
                    ++frameCount;
                    continue;
                }

                if (checkpointPositionIndex == (int)reader.BaseStream.Position)
                {
                    racingLineDistances.Add(nextRacingLineDistance);
                    break;
                }

                previousRacingLineDistance = nextRacingLineDistance;
                nextRacingLineDistance = reader.ReadSingle();
                reader.TrySeek(CarMotion.BufferSize);

                nextMotionFrameIntervalSize = reader.ReadByte();

                frameCount = 0;
            }

            reader.Close();

            return racingLineDistances.ToArray();
        }

        protected override void Destroy()
        {
            base.Destroy();
            this._previousMotion = null;

            this._motion = null;

            this._nextMotion = null;
        }

        /// <summary>
        /// The inner control points sit 0.1 × velocity after the previous position and before the
        /// next one, so the curve leaves and arrives along the recorded velocities.
        /// </summary>
        private void InitializeCurve()
        {
            _curve = new Bezier(
                this._previousMotion.Position,
                this._previousMotion.Position + CurvatureCoefficient * this._previousMotion.Velocity,
                this._nextMotion.Position - CurvatureCoefficient * this._nextMotion.Velocity,
                this._nextMotion.Position);
        }

        #endregion

        #region Read/Write

        /// <summary>
        /// Lerps the distance and the motion, then takes the Bezier point and replaces its
        /// component along the longitudinal axis with that of the lerped position. This is exact
        /// when the axis has unit length, so the curve bends only the other directions.
        /// </summary>
        private void InterpolateMotion(float coefficient)
        {
            _racingLineDistance = Utils.Lerp(_previousRacingLineDistance, _nextRacingLineDistance, coefficient);

            _motion.Lerp(_previousMotion, _nextMotion, coefficient);

            var axisZ = _dynamics.GetAxis(Axis.Longitudinal);

            var projectedY = _motion.Position.DotProduct(axisZ);
            var projectedCurvPos = _curve.GetPosition(coefficient);
            projectedCurvPos += axisZ * (projectedY - projectedCurvPos.DotProduct(axisZ));

            _motion.Position = projectedCurvPos;

            _dynamics.SetMotion(_motion);
        }

        /// <summary>
        /// Promotes the next keyframe to current. When the data is exhausted, the last keyframe is
        /// applied and playback stops. Otherwise a new next keyframe is read and the excess carries
        /// over: a counter of 5.5 over an interval of 5 leaves 0.5 in the new interval. The excess
        /// is taken before the new interval byte overwrites the old one.
        /// </summary>
        private bool TryReadNextMotion()
        {
            _racingLineDistance = _nextRacingLineDistance;
            _motion.Set(_nextMotion);

            if (BytesRemaining == 0)
            {
                _dynamics.SetMotion(_motion);
                Stop();

                return false;
            }

            _previousRacingLineDistance = _nextRacingLineDistance;
            this._previousMotion.Set(this._nextMotion);

            this._nextRacingLineDistance = _reader.ReadSingle();
            this._nextMotion.Deserialize(_reader);

            var overFrameCount = this._nextMotionFrameCount - this._nextMotionFrameIntervalSize;
            this._nextMotionFrameIntervalSize = _reader.ReadByte();

            this._nextMotionFrameCount = overFrameCount;

            return true;
        }

        protected override bool TryReadMotion(float deltaFrameCount)
        {
            if (!base.TryReadMotion(deltaFrameCount))
            {
                return false;
            }

            // First frame data after initialization or restart: loads the first two keyframes;
            // only the second is followed by an interval byte.
            if (this._previousMotion == null)
            {
                this._previousRacingLineDistance = _reader.ReadSingle();
                this._previousMotion = this._dynamics.CreateMotionInstance();
                this._previousMotion.Deserialize(_reader);

                this._motion = this._previousMotion.Clone();
                _dynamics.SetMotion(_motion);

                this._nextRacingLineDistance = _reader.ReadSingle();
                this._nextMotion = this._dynamics.CreateMotionInstance();
                this._nextMotion.Deserialize(_reader);

                this._nextMotionFrameIntervalSize = _reader.ReadByte();
                this._nextMotionFrameCount = 0;

                InitializeCurve();

                return true;
            }

            this._nextMotionFrameCount += deltaFrameCount;

            if (this._nextMotionFrameCount < this._nextMotionFrameIntervalSize)
            {
                var coefficient = this._nextMotionFrameCount / this._nextMotionFrameIntervalSize;
                InterpolateMotion(coefficient);

                return true;
            }

            // Loops so that a large delta or zero-length intervals skip several keyframes: with
            // interval 4, a counter of 3.5 plus 1 reads one keyframe and leaves 0.5.
            do
            {
                if (!TryReadNextMotion())
                {
                    return false;
                }
            }
            while (this._nextMotionFrameCount >= this._nextMotionFrameIntervalSize);

            InitializeCurve();

            // A zero remainder lands exactly on the keyframe, so its motion is applied without
            // interpolation.
            if (this._nextMotionFrameCount > 0)
            {
                var coefficient = this._nextMotionFrameCount / this._nextMotionFrameIntervalSize;
                InterpolateMotion(coefficient);
            }
            else
            {
                _dynamics.SetMotion(_motion);
            }

            return true;
        }

        #endregion

        #region Rewind

        protected override void WriteRewind(float timeOffset)
        {
            base.WriteRewind(timeOffset);

            // Keyframe state is saved only while reading, and DeserializeRewind checks the
            // restored flag, so the writer and reader stay aligned.
            if (this._isReading)
            {
                var writer = this.Rewinder.Writer;

                writer.Write(this._previousRacingLineDistance);
                this._previousMotion.Serialize(writer);

                this._motion.Serialize(writer);

                writer.Write(this._nextRacingLineDistance);
                this._nextMotion.Serialize(writer);

                writer.Write(this._nextMotionFrameIntervalSize);
                writer.Write(this._nextMotionFrameCount);
            }
        }

        /// <summary>
        /// Deserializes into the existing motion instances, so the keyframes must already have been
        /// loaded.
        /// </summary>
        protected override void DeserializeRewind(SerializationReader reader, float timeOffset)
        {
            base.DeserializeRewind(reader, timeOffset);

            if(this._isReading)
            {
                this._previousRacingLineDistance = reader.ReadSingle();
                this._previousMotion.Deserialize(reader);

                this._motion.Deserialize(reader);
                this._dynamics.SetMotion(this._motion);

                this._nextRacingLineDistance = reader.ReadSingle();
                this._nextMotion.Deserialize(reader);

                this._nextMotionFrameIntervalSize = reader.ReadSingle();
                this._nextMotionFrameCount = reader.ReadSingle();
            }
        }

        /// <summary>
        /// The curve is not part of the snapshot, so it is rebuilt from the restored keyframes.
        /// </summary>
        protected override void PostDeserializeRewind()
        {
            base.PostDeserializeRewind();
            InitializeCurve();
        }

        #endregion

        protected override void _Restart()
        {
            base._Restart();

            // Null makes the next TryReadMotion reload the first two keyframes.
            _previousMotion = null;
        }

        #endregion
    }
}
