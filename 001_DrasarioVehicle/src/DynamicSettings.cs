/*
 * Holds one 0..1 level per DynamicSettingsLevel entry in a fixed-size array, read through one
 * named property per entry, an enum indexer and an aggregate Level. The named setters, the
 * indexer, the Level setter and Add clamp to 0..1, while the internal Set overloads and
 * SetSingleLevel store values as given. The constructors and Clone go through Set, which copies
 * element values into this instance's own array, so two instances do not share storage. Destroy
 * drops the array, after which the indexed accessors throw NullReferenceException.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Vehicle
{
    [Serializable]
    public class DynamicSettings
    {
        /// <summary>
        /// Sized by the enum's Count entry, so every enum value below Count is a valid index; Count
        /// itself is not a stored level.
        /// </summary>
        float[] _levels = new float[(int)DynamicSettingsLevel.Count];

        public DynamicSettings(float level)
        {
            Set(level);
        }

        public DynamicSettings(float[] levels)
        {
            Set(levels);
        }

        public DynamicSettings(DynamicSettings dynamicSettings)
        {
            Set(dynamicSettings);
        }

        public float[] Levels
        {
            // Returns a copy, so changing the returned array leaves these settings untouched;
            // writes must go through the setters, the indexer or the internal Set and Add methods.
            get { return (float[])_levels.Clone(); }
        }

        public float MassLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.Mass]; }
            set { _levels[(int)DynamicSettingsLevel.Mass] = Mathf.Clamp01(value); }
        }

        public float InertiaTensorSizeLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.InertiaTensorSize]; }
            set { _levels[(int)DynamicSettingsLevel.InertiaTensorSize] = Mathf.Clamp01(value); }
        }

        public float EngineRpmLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.EngineRpm]; }
            set { _levels[(int)DynamicSettingsLevel.EngineRpm] = Mathf.Clamp01(value); }
        }

        public float EngineLowRpmTorqueCurveLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.EngineLowRpmTorqueCurve]; }
            set { _levels[(int)DynamicSettingsLevel.EngineLowRpmTorqueCurve] = Mathf.Clamp01(value); }
        }

        public float EngineHighRpmTorqueCurveLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.EngineHighRpmTorqueCurve]; }
            set { _levels[(int)DynamicSettingsLevel.EngineHighRpmTorqueCurve] = Mathf.Clamp01(value); }
        }

        public float GearBoxEfficiencyLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.GearBoxEfficiency]; }
            set { _levels[(int)DynamicSettingsLevel.GearBoxEfficiency] = Mathf.Clamp01(value); }
        }

        public float GearBoxShiftingLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.GearBoxShifting]; }
            set { _levels[(int)DynamicSettingsLevel.GearBoxShifting] = Mathf.Clamp01(value); }
        }

        public float LateralFrictionLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.LateralFriction]; }
            set { _levels[(int)DynamicSettingsLevel.LateralFriction] = Mathf.Clamp01(value); }
        }

        public float LongitudinalFrictionLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.LongitudinalFriction]; }
            set { _levels[(int)DynamicSettingsLevel.LongitudinalFriction] = Mathf.Clamp01(value); }
        }

        public float DriftToLongitudinalBoostLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.DriftToLongitudinalBoost]; }
            set { _levels[(int)DynamicSettingsLevel.DriftToLongitudinalBoost] = Mathf.Clamp01(value); }
        }

        public float BrakingLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.Braking]; }
            set { _levels[(int)DynamicSettingsLevel.Braking] = Mathf.Clamp01(value); }
        }

        public float KersLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.Kers]; }
            set { _levels[(int)DynamicSettingsLevel.Kers] = Mathf.Clamp01(value); }
        }

        public float AeroDampingLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.AeroDamping]; }
            set { _levels[(int)DynamicSettingsLevel.AeroDamping] = Mathf.Clamp01(value); }
        }

        public float AeroLateralDampingLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.AeroLateralDamping]; }
            set { _levels[(int)DynamicSettingsLevel.AeroLateralDamping] = Mathf.Clamp01(value); }
        }

        public float AeroLoadLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.AeroLoad]; }
            set { _levels[(int)DynamicSettingsLevel.AeroLoad] = Mathf.Clamp01(value); }
        }

        public float AeroGroundLoadLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.AeroGroundLoad]; }
            set { _levels[(int)DynamicSettingsLevel.AeroGroundLoad] = Mathf.Clamp01(value); }
        }

        public float WearLevel
        {
            get { return _levels[(int)DynamicSettingsLevel.Wear]; }
            set { _levels[(int)DynamicSettingsLevel.Wear] = Mathf.Clamp01(value); }
        }

        public float Level
        {
            // Sum of all levels divided by the entry count: if every level is 0.4 this reads 0.4,
            // and if half are 1 and half are 0 it reads 0.5.
            get { return _levels.Sum() / (int)DynamicSettingsLevel.Count; }
            set
            {
                // Clamps once and writes the same value to every entry, so setting 1.5 makes all
                // levels 1 and Level then reads back 1.
                float clampedValue = Mathf.Clamp01(value);

                for (int i = 0; i < (int)DynamicSettingsLevel.Count; i++)
                {
                    _levels[i] = clampedValue;
                }
            }
        }

        /// <summary>
        /// Casts the enum straight to an index, so passing Count or a value outside the enum throws
        /// IndexOutOfRangeException.
        /// </summary>
        [HideInInspector]
        public float this[DynamicSettingsLevel level]
        {
            get { return _levels[(int)level]; }
            set { _levels[(int)level] = Mathf.Clamp01(value); }
        }

        internal void Destroy()
        {
            // After this call, the getters, setters, Set and Add throw NullReferenceException on
            // this instance.
            _levels = null;
        }

        internal DynamicSettings Clone()
        {
            // The constructor copies _levels into the new instance's own array, so later changes
            // to either side do not affect the other.
            return new DynamicSettings(_levels);
        }

        /// <summary>
        /// Writes level to every entry without clamping, unlike the Level setter; the float
        /// constructor uses this path, so new DynamicSettings(2f) keeps 2 in each entry.
        /// </summary>
        internal void Set(float level)
        {
            for (int i = 0; i < (int)DynamicSettingsLevel.Count; i++)
            {
                _levels[i] = level;
            }
        }

        internal void Set(float[] levels)
        {
            // Copies levels.Length values from the start without clamping: a shorter array leaves
            // the remaining entries unchanged, and a longer one makes Array.Copy throw
            // ArgumentException.
            Array.Copy(levels, _levels, levels.Length);
        }

        internal void Set(DynamicSettings dynamicSettings)
        {
            Set(dynamicSettings._levels);
        }

        internal void Add(float level)
        {
            // Adds the same offset to each level and clamps per entry, e.g. 0.8 + 0.3 gives 1 and
            // 0.2 - 0.5 gives 0.
            for (int i = 0; i < (int)DynamicSettingsLevel.Count; i++)
            {
                _levels[i] = Mathf.Clamp01(_levels[i] + level);
            }
        }

        internal void Add(float[] levels)
        {
            // Element-wise sum with clamping per entry; levels needs at least Count entries or the
            // indexing throws.
            for (int i = 0; i < (int)DynamicSettingsLevel.Count; i++)
            {
                _levels[i] = Mathf.Clamp01(_levels[i] + levels[i]);
            }
        }

        internal void Add(DynamicSettings dynamicSettings)
        {
            Add(dynamicSettings._levels);
        }

        internal void SetSingleLevel(DynamicSettingsLevel level, float value)
        {
            // Puts value, unclamped, in the chosen entry and zeroes all others, e.g. (Braking,
            // 0.7) leaves only Braking at 0.7 and Level then reads 0.7 divided by the entry count.
            for (int i = 0; i < (int)DynamicSettingsLevel.Count; i++)
            {
                _levels[i] = i == (int)level ? value : 0f;
            }
        }
    }
}
