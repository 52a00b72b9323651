/*
 * Replays a race by feeding recorded driver inputs back into the simulation rather than reading a
 * position for every frame. After the base stage accepts a frame, the first frame loads the
 * dynamics variables. Each later frame reads a 16-bit input word, plus a full motion when the
 * collision bit is set. Rewind snapshots also hold the dynamics variables, so the simulation
 * resumes from the same state.
 */
using System.Collections.Specialized;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    internal class DeterministReplayReader : BaseReplayReader
    {
        #region Variables

        private static readonly int RewinderBufferSize = 3000;

        /// <summary>
        /// Separate from the base class's private field of the same name; it marks that the
        /// variables record has been read, and _Restart clears it.
        /// </summary>
        private bool _isInitialMotionRead = false;

        #endregion

        #region Properties

        public override ReplayMode Mode
        {
            get { return ReplayMode.Determinist; }
        }

        #endregion

        #region Methods

        internal DeterministReplayReader(Dynamics dynamics, SerializationReader reader, IRewinderUserData[] rewinderUserData, int rewinderUserDataBufferSize, bool readDebug) : base(dynamics, reader, RewinderBufferSize + rewinderUserDataBufferSize, rewinderUserData, readDebug)
        {
        }

        #region Read Motion

        protected override bool TryReadMotion(float deltaFrameCount)
        {
            if (!base.TryReadMotion(deltaFrameCount))
            {
                return false;
            }

            if (BytesRemaining == 0)
            {
                Stop();

                return false;
            }

            if (!this._isInitialMotionRead)
            {
                base.ReadVariables();
                this._isInitialMotionRead = true;
                return true;
            }

            // The input word is two bytes with the low byte first; the pedal sections are read as
            // on (1) or off (0), and steering takes its raw section value.
            var bv = new BitVector32(_reader.ReadByte() | (_reader.ReadByte() << 8));

            _dynamics.Engine.PedalPosition = bv[Replay.EnginePedalPositionMask] == 1 ? 1 : 0;
            _dynamics.BrakingControl.PedalPosition = bv[Replay.BrakingControlPedalPositionMask] == 1 ? 1 : 0;
            _dynamics.ConvertedSteeringControlPosition = bv[Replay.SteeringControlPositionMask];

            // Collision frames carry a full motion, which replaces the simulated motion before the
            // transform is updated.
            if (bv[Replay.CollidingMask] == 1)
            {
                _dynamics.Collider.TryActivate();
                _dynamics.DeserializeMotion(_reader);

                _dynamics.UpdateTransform();
            }
            else
            {
                _dynamics.Collider.TryDeactivate();
            }
            
            return true;
        }

        #endregion

        #region Rewind

        protected override void WriteRewind(float timeOffset)
        {
            base.WriteRewind(timeOffset);
            this._dynamics.SerializeVariables(this.Rewinder.Writer);
        }

        protected override void DeserializeRewind(SerializationReader reader, float timeOffset)
        {
            base.DeserializeRewind(reader, timeOffset);
            this._dynamics.DeserializeVariables(reader);
        }

        protected override void PostDeserializeRewind()
        {
            base.PostDeserializeRewind();
            this._dynamics.PostDeserializeVariables();
        }

        #endregion

        protected override void _Restart()
        {
            base._Restart();
            this._isInitialMotionRead = false;
        }

        #endregion
    }
}
