/*
 * Writes the first normal frame as full dynamics variables and each later one as a two-byte bit
 * field of control inputs and flags, adding the full motion on frames with a collision. The base
 * TryWriteMotion decides when a normal frame is due and handles locked motion.
 */
using System.Collections.Specialized;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    
    internal class DeterministReplayWriter : BaseReplayWriter
    {
        /// <summary>
        /// Separate from the base class's private field of the same name; it tracks whether this
        /// subclass has written its full-variables frame.
        /// </summary>
        private bool _isInitialMotionWritten;
        
        internal DeterministReplayWriter(Dynamics dynamics, SerializationWriter writer, bool isRewinderSimplified, IRewinderUserData[] rewinderUserData, int rewinderUserDataBufferSize,  bool writeDebug) : base(dynamics, writer, isRewinderSimplified, rewinderUserData, rewinderUserDataBufferSize, writeDebug)
        {
        }

        protected override bool TryWriteMotion(float deltaFrameCount)
        {
            if (!base.TryWriteMotion(deltaFrameCount))
                return false;

            if (!_isInitialMotionWritten)
            {
                _dynamics.SerializeVariables(_writer);

                _isInitialMotionWritten = true;
            }
            else
            {
                // Only the low 16 bits are written, as two bytes with the low byte first, so every
                // Replay mask must fit there. A pedal is stored as 1 only when it is exactly fully
                // pressed; anything less reads back as 0.
                var frameDatas = new BitVector32();

                frameDatas[Replay.MotionLockedMask] = _dynamics.IsMotionLocked ? 1 : 0;
                frameDatas[Replay.EnginePedalPositionMask] = _dynamics.Engine.PedalPosition == 1f ? 1 : 0;
                frameDatas[Replay.BrakingControlPedalPositionMask] = _dynamics.BrakingControl.PedalPosition == 1f ? 1 : 0;
                frameDatas[Replay.SteeringControlPositionMask] = _dynamics.ConvertedSteeringControlPosition;

                bool isColliding = _dynamics.Collider.IsColliding;
                frameDatas[Replay.CollidingMask] = isColliding ? 1 : 0;

                _writer.Write((byte)frameDatas.Data);
                _writer.Write((byte)(frameDatas.Data >> 8));

                if (isColliding)
                    _dynamics.SerializeMotion(_writer);
            }

            return true;
        }

        protected override void DeserializeRewind(SerializationReader reader, float timeOffset)
        {
            base.DeserializeRewind(reader, timeOffset);

            // Snapshots are only taken after a frame has been written, so the full-variables frame
            // is never written again after a rewind.
            _isInitialMotionWritten = true;
        }
    }
}
