/*
 * Carries the data of a checkpoint-crossed event: which checkpoint plane was crossed, the lap and
 * race progress at that moment, what the next checkpoint is, and the farthest checkpoint reached
 * so far. The constructor tags the instance with EventType.CheckpointCrossed through the base
 * class. The constructor and every setter are internal, so only code in the same assembly can
 * create and fill the object, while handlers elsewhere can only read it. Clear first runs the base
 * reset and then restores the index and flag defaults.
 */
namespace Drasario.Vehicle
{
    using UnityEngine;

    public class CheckpointCrossedEventArgs : BaseEventArgs
    {
        /// <summary>
        /// UnityEngine.Plane is a struct, so this and the other plane fields hold their own copy of
        /// whatever was assigned, and the getters hand back copies too.
        /// </summary>
        private Plane _checkpoint;

        private bool _isLapFinished;

        private bool _isRaceFinished;

        private Plane _nextCheckpoint;

        private bool _willStartNewLap;

        private bool _willFinishRace;

        private Plane _farthestCheckpointCrossed;

        /// <summary>
        /// -1 here and in the index fields below is the value before anything is assigned, so a
        /// reader can tell an unfilled field from a real index such as 0.
        /// </summary>
        private float _time = -1.0f;

        private int _raceLapCount = -1;

        private int _raceLapIndex = -1;

        private int _checkpointIndex = -1;

        private int _nextCheckpointIndex = -1;

        private int _farthestCheckpointCrossedIndex = -1;

        internal CheckpointCrossedEventArgs() : base(EventType.CheckpointCrossed)
        {

        }

        public float Time
        {
            get
            {
                return this._time;
            }

            internal set
            {
                this._time = value;
            }
        }

        public int RaceLapCount
        {
            get
            {
                return this._raceLapCount;
            }

            internal set
            {
                this._raceLapCount = value;
            }
        }

        public int RaceLapIndex
        {
            get
            {
                return this._raceLapIndex;
            }

            internal set
            {
                this._raceLapIndex = value;
            }
        }

        public int CheckpointIndex
        {
            get
            {
                return this._checkpointIndex;
            }

            internal set
            {
                this._checkpointIndex = value;
            }
        }

        public Plane Checkpoint
        {
            get
            {
                return this._checkpoint;
            }

            internal set
            {
                this._checkpoint = value;
            }
        }

        public bool IsLapFinished
        {
            get
            {
                return this._isLapFinished;
            }

            internal set
            {
                this._isLapFinished = value;
            }
        }

        public bool IsRaceFinished
        {
            get
            {
                return this._isRaceFinished;
            }

            internal set
            {
                this._isRaceFinished = value;
            }
        }

        public int NextCheckpointIndex
        {
            get
            {
                return this._nextCheckpointIndex;
            }

            internal set
            {
                this._nextCheckpointIndex = value;
            }
        }

        public Plane NextCheckpoint
        {
            get
            {
                return this._nextCheckpoint;
            }

            internal set
            {
                this._nextCheckpoint = value;
            }
        }

        public bool WillStartNewLap
        {
            get
            {
                return this._willStartNewLap;
            }

            internal set
            {
                this._willStartNewLap = value;
            }
        }

        public bool WillFinishRace
        {
            get
            {
                return this._willFinishRace;
            }

            internal set
            {
                this._willFinishRace = value;
            }
        }

        public int FarthestCheckpointCrossedIndex
        {
            get
            {
                return this._farthestCheckpointCrossedIndex;
            }

            internal set
            {
                this._farthestCheckpointCrossedIndex = value;
            }
        }

        public Plane FarthestCheckpoint
        {
            get
            {
                return this._farthestCheckpointCrossed;
            }

            internal set
            {
                this._farthestCheckpointCrossed = value;
            }
        }

        /// <summary>
        /// Only forwards to the base teardown; every field of this type is a value type, so it has
        /// no references of its own to drop.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
        }

        /// <summary>
        /// Runs the base reset first, then puts the lap count and the four indices back to -1 and
        /// the four flags back to false, the same values the field initializers give; Time and the
        /// three planes are left as they are.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            this._raceLapCount = -1;
            this._raceLapIndex = -1;
            this._checkpointIndex = -1;
            this._isLapFinished = false;
            this._isRaceFinished = false;
            this._nextCheckpointIndex = -1;
            this._willStartNewLap = false;
            this._willFinishRace = false;
            this._farthestCheckpointCrossedIndex = -1;
        }
    }
}
