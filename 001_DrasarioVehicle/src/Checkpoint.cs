/*
 * Holds the data for one point along a route: a position, a plane and three role flags (start,
 * end, return). All values are set once in the constructor and are exposed read-only.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class Checkpoint
    {
        Vector3 _position;
        /// <summary>
        /// Only stored and returned here; nothing in this class tests points against the plane.
        /// </summary>
        Plane _plane;

        bool _isStartCheckpoint;
        bool _isEndCheckpoint;
        bool _isReturnCheckpoint;

        public Checkpoint(Vector3 position, Plane plane, bool isStartCheckpoint, bool isEndCheckpoint, bool isReturnCheckpoint)
        {
            _position = position;
            _plane = plane;
            _isStartCheckpoint = isStartCheckpoint;
            _isEndCheckpoint = isEndCheckpoint;
            _isReturnCheckpoint = isReturnCheckpoint;
        }

        public Vector3 Position => _position;
        public Plane Plane => _plane;

        public bool IsStartCheckpoint => _isStartCheckpoint;
        public bool IsEndCheckpoint => _isEndCheckpoint;
        public bool IsReturnCheckpoint => _isReturnCheckpoint;
    }
}
