/*
 * Caches Unity's fixed timestep for Dynamics and registers a serialization type surrogate once, in
 * a static constructor that a call to the empty Initialize triggers.
 */
namespace Drasario.Vehicle
{
    using UnityEngine;

    using Drasario.Serialization;

    public static class VehicleCommon
    {
        #region CONSTRUCTORS

        static VehicleCommon()
        {
            Dynamics.FixedDeltaTime = Time.fixedDeltaTime;
            SerializationWriter.TypeSurrogates.Add(new SerializationTypeSurrogate());
        }

        #endregion

        #region METHODS

        internal static void Initialize() { }

        #endregion
    }
}
