using System;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Contains specific data about an opponent used when comparing the sort order of a potential collision.
    /// </summary>
    public class OpponentRaceData : IComparable<OpponentRaceData>
    {
        /// <summary>
        /// Reference to the opponent.
        /// </summary>
        public Dynamics Dynamics
        {
            get { return _dynamics; }
            internal set { _dynamics = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is hero.
        /// </summary>
        /// <value><c>true</c> if this instance is hero; otherwise, <c>false</c>.</value>
        public bool IsHero
        {
            // Reads through _dynamics with no null check; this throws until Dynamics has been
            // assigned.
            get { return _dynamics.IsHero; }
        }

        /// <summary>
        ///  Gets a value indicating whether this instance is opponent.
        /// </summary>
        /// <value><c>true</c> if this instance is opponent; otherwise, <c>false</c>.</value>
        public bool IsOpponent
        {
            get { return _dynamics.IsOpponent; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid
        {
            get { return _isValid; }
            set { _isValid = value; }
        }

        /// <summary>
        /// Gets the longitudinal velocity of the opponent.
        /// </summary>
        /// <value>The velocity of the longitudinal.</value>
        public float LongitudinalVelocity
        {
            get { return _longitudinalVelocity; }
            internal set { _longitudinalVelocity = value; }
        }

        /// <summary>
        /// Gets the local relative velocity of the opponent relative to the player.
        /// </summary>
        /// <value>The local relative velocity.</value>
        public Vector3 LocalRelativeVelocity
        {
            get { return _localRelativeVelocity; }
            internal set { _localRelativeVelocity = value; }
        }

        /// <summary>
        /// Steering controller position in global (world) coordinates.
        /// </summary>
        /// <value>The steering control position.</value>
        public float SteeringControlPosition
        {
            get { return _steeringControlPosition; }
            internal set { _steeringControlPosition = value; }
        }

        /// <summary>
        /// Gets or sets the lateral deviation distance from the racing line.
        /// </summary>
        /// <value>The racing line lateral deviation.</value>
        public float RacingLineLateralDeviation
        {
            get { return _racingLineLateralDeviation; }
            internal set { _racingLineLateralDeviation = value; }
        }

        /// <summary>
        /// Gets or sets the offset of the lateral distance from the racing line along the lap spline.
        /// </summary>
        /// <value>The racing line s offset.</value>
        public float RacingLineLapDistanceOffset
        {
            get { return _racingLineLapDistanceOffset; }
            internal set { _racingLineLapDistanceOffset = value; }
        }

        /// <summary>
        /// Gets the local offset.
        /// </summary>
        /// <value>The local offset.</value>
        public Vector3 LocalOffset
        {
            get { return _localOffset; }
            internal set { _localOffset = value; }
        }

        /// <summary>
        /// Gets or sets the overlapping coefficient.
        /// </summary>
        /// <value>The overlapping coefficient.</value>
        public Vector3 LocalOverlappingCoefficient
        {
            get { return _localOverlappingCoefficient; }
            internal set { _localOverlappingCoefficient = value; }
        }

        /// <summary>
        /// Implements IComparable interface to sort opponents based on offset from the hero.
        /// </summary>
        /// <param name="other">Other.</param>
        public int CompareTo(OpponentRaceData other)
        {
            //  Return value           Description
            //         Less than zero  This instance is less than obj.
            //         Zero            This instance is equal to obj.
            //         Greater than zero This instance is greater than obj.

            var sqrOffset = LocalOffset.sqrMagnitude;
            // Comparing squared lengths gives the same order as comparing lengths and avoids a
            // square root. Throws NullReferenceException when other is null, so callers must not
            // sort lists that contain null entries.
            var otherSqrOffset = other.LocalOffset.sqrMagnitude;

            // The result is inverted, so a larger offset sorts first: List.Sort puts the farthest
            // opponent at index 0 and the nearest last. Example: offsets of length 2 and 5 give
            // squares 4 and 25, so the 25 entry comes first.
            if (sqrOffset < otherSqrOffset)
                return 1;
            if (sqrOffset > otherSqrOffset)
                return -1;
            // Equal squared distances compare as equal, and List.Sort is not stable, so ties can
            // come out in any order. NaN components make both tests false and also land here.
            return 0;
        }
        /// <summary>
        /// Set only through the internal Dynamics setter, so IsHero and IsOpponent depend on code
        /// in this assembly having assigned it first.
        /// </summary>
        Dynamics _dynamics;
        /// <summary>
        /// Defaults to false; nothing here sets it from the other fields, so callers decide when
        /// the data counts as valid.
        /// </summary>
        bool _isValid;
        float _longitudinalVelocity;

        /// <summary>
        /// Vector3 is a struct, so these initializers only restate the default zero; every getter
        /// returns a copy.
        /// </summary>
        Vector3 _localRelativeVelocity = Vector3.zero;
        float _steeringControlPosition;

        float _racingLineLateralDeviation;
        float _racingLineLapDistanceOffset;
        Vector3 _localOffset = Vector3.zero;
        Vector3 _localOverlappingCoefficient = Vector3.zero;
    };
}
