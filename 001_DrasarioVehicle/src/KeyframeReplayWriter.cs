/*
 * Records the vehicle as keyframes of racing-line distance plus motion, each followed by a byte
 * counting the frames it closes. A keyframe is written when 20 frames have gathered, the gear
 * changes or the vehicle collides. The first keyframe has no count, and Stop appends one more so
 * that trailing frames are covered.
 */
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    internal class KeyframeReplayWriter : BaseReplayWriter
    {
        /// <summary>
        /// With deltas of 1, the first keyframe sets the count to 1, the next 19 calls raise it to
        /// 20, and the call after that writes a keyframe carrying 20.
        /// </summary>
        private static readonly byte MaxFrameIntervalSize = 20;

        /// <summary>
        /// Separate from the base class's private field of the same name; it tracks whether this
        /// subclass has written its first keyframe.
        /// </summary>
        private bool _isInitialMotionWritten;
        
        internal KeyframeReplayWriter(Dynamics dynamics, SerializationWriter writer, bool isRewinderSimplified, IRewinderUserData[] rewinderUserData, int rewinderUserDataBufferSize, bool writeDebug) : base(dynamics, writer, isRewinderSimplified, rewinderUserData, rewinderUserDataBufferSize, writeDebug)
        {
        }

        protected override bool TryWriteMotion(float deltaFrameCount)
        {
            if (!base.TryWriteMotion(deltaFrameCount))
                return false;

            if (!_isInitialMotionWritten)
            {
                _writer.Write(_dynamics.RacingLineDistance);
                _dynamics.SerializeMotion(_writer);

                _frameIntervalSize = deltaFrameCount;
                _gearBoxRatioId = _dynamics.GearBox.RatioId;

                _isInitialMotionWritten = true;
            }
            else
            {
                GearBoxRatio gearBoxRatioId = _dynamics.GearBox.RatioId;

                // While a collision lasts, a keyframe is written on every call.
                if ((_frameIntervalSize < MaxFrameIntervalSize) && (_gearBoxRatioId == gearBoxRatioId) && !_dynamics.Collider.IsColliding)
                {
                    _frameIntervalSize += deltaFrameCount;
                }
                else
                {
                    _writer.Write(_dynamics.RacingLineDistance);

                    _dynamics.SerializeMotion(_writer);
                    _writer.Write((byte)_frameIntervalSize);

                    _gearBoxRatioId = gearBoxRatioId;
                    _frameIntervalSize = deltaFrameCount;
                }
            }

            return true;
        }

        protected override void DeserializeRewind(SerializationReader reader, float timeOffset)
        {
            base.DeserializeRewind(reader, timeOffset);

            // Snapshots are only taken after the first keyframe, so a rewind never writes it
            // again.
            _isInitialMotionWritten = true;
        }
        
        /// <summary>
        /// The closing keyframe carries the frames accumulated since the previous one, before the
        /// base writes the checkpoint table and patches the header.
        /// </summary>
        protected override void Stop(out byte[] compressedContent)
        {
            _writer.Write(_dynamics.RacingLineDistance);

            _dynamics.SerializeMotion(_writer);
            _writer.Write((byte)_frameIntervalSize);

            base.Stop(out compressedContent);
        }
    }
}
