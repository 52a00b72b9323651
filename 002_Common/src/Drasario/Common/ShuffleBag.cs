using System;
using System.Collections.Generic;
using UnityEngine;


namespace Drasario.Common
{
    /// <summary>
    /// sort of a bag containing only the passed values
    /// and which ensures balanced distribution of the values.
    /// </summary>
    public class ShuffleBag<t_type> {

		#region Private Fields

        private readonly t_type[] _shuffleValues;

        // To be sure the distribution for the bag.
        List<t_type> _shuffleBag = new List<t_type>();

        // number of times the whole bag has been enumerated
        private int _cycles; 

        private Action<int> _cycleFinishedEvent;

		#endregion


		#region Public Properties

        /// <summary>
        /// Retrieves whole set of values used to fill the shuffle bag.
        /// </summary>
        public t_type[] ShuffleValues{
            get 
            { 
				return _shuffleValues; 
			}
        }

		public int Cycles {
			get {
				return _cycles;
			}
		}

		#endregion


		#region Events

        /// <summary>
        /// raised when the bag has been enumerated completely and is shuffled
        /// again for the new cycle
        /// </summary>
        public event Action<int> CycleFinishedEvent {
			add {
				// Removing before adding keeps a handler from being subscribed twice.
				_cycleFinishedEvent -= value;
				_cycleFinishedEvent += value;
			}
			remove {
				_cycleFinishedEvent -= value;
			}
		}

		#endregion


		#region Constructors

        public ShuffleBag(t_type[] shuffleValues) 
        {
            // Store shuffle values
            _shuffleValues = new t_type[shuffleValues.Length];
            // The input array is copied, so later changes to the caller's array do not reach the
            // bag.
            Array.Copy(shuffleValues, _shuffleValues, shuffleValues.Length);

			FillShuffleBag();

			// Reset count
			_cycles = 0;
        }

		public ShuffleBag(List<t_type> shuffleValues)
		{
            _shuffleValues = shuffleValues.ToArray();
            
			FillShuffleBag ();

			// Reset count
			_cycles = 0;
		}

		#endregion


		#region Public Methods

        /// <summary>
        /// Gets next random element from the bag.
        /// </summary>
        public t_type GetNext()
        { 
            // If we're out of bag refill it
            if (_shuffleBag.Count == 0 )
            { 
                FillShuffleBag();
                // Cycles counts refills after the first fill, so the event reports 1 when the
                // second cycle starts.
                _cycles++;
                if ( _cycleFinishedEvent != null ) 
                    _cycleFinishedEvent( _cycles );
            }

            // Pick next element from the bag
            int index = UnityEngine.Random.Range(0, _shuffleBag.Count);
            // AcquireAt is expected to take the element out of the list; otherwise the bag would
            // never empty and never refill. An empty value set makes Range(0, 0) return 0, and
            // AcquireAt is then called on an empty list.
            return _shuffleBag.AcquireAt( index );
        }

		#endregion


		#region Private Methods

        private void FillShuffleBag()
        {
			_shuffleBag = new List<t_type>( _shuffleValues );
        }

        #endregion
    }
}
