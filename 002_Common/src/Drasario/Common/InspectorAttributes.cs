/*
 * Declares attributes that only carry data for field drawing: a color, a tooltip, an int or float
 * range, a combo box method name, and markers without data.
 */
using UnityEngine;
using System;

namespace Drasario.Common
{
    /// <summary>
    /// Change the color of a field in PropertyDrawers
    /// </summary>
    /// <param name="color">Color of the field</param>
    public class FieldColor : Attribute
    {
        /// <summary>
        /// Attribute arguments must be compile-time constants, so on a field declaration only the
        /// (r, g, b) constructor can be written; these presets and the Color constructor serve code
        /// that builds a FieldColor directly.
        /// </summary>
        public static readonly Color Red = new UnityEngine.Color(0.8f, 0.5f, 0.5f);
        public static readonly Color Green = new UnityEngine.Color(0.6f, 0.8f, 0.4f);
        public static readonly Color Blue = new UnityEngine.Color(0.4f, 0.6f, 0.8f);
        public static readonly Color Purple = new UnityEngine.Color(0.8f, 0.0f, 0.5f);

        public Color color;

        public FieldColor(Color color)
        {
            this.color = color;
        }

        public FieldColor(float r, float g, float b)
        {
            this.color = new UnityEngine.Color(r, g, b);
        }
    }

    /// <summary>
    /// Show a tooltip for the field in PropertyDrawers
    /// </summary>
    /// <param name="tooltip">text to display</param>
    public class FieldTooltip : Attribute
    {
        public readonly string tooltip;

        public FieldTooltip(string tooltip)
        {
            this.tooltip = tooltip;
        }
    }

    public class FieldRangeAttribute : Attribute
    {
        public readonly int imin;
        public readonly int imax;

        public readonly float fmin;
        public readonly float fmax;

        /// <summary>
        /// Only the pair matching the chosen overload is set, and the other pair stays 0.
        /// FieldRange(0, 10) binds to the int constructor, giving imin 0 and imax 10 while fmin and
        /// fmax stay 0; FieldRange(0f, 1f) sets only fmin and fmax.
        /// </summary>
        public FieldRangeAttribute(float min, float max)
        {
            this.fmin = min;
            this.fmax = max;
        }

        public FieldRangeAttribute(int min, int max)
        {
            this.imin = min;
            this.imax = max;
        }
    }

    public class ShowInDebug : Attribute
    {
    }

    public class ListShowRemoveButton : Attribute
    {
    }

    public class ListHideResize : Attribute
    {
    }

    public class ShowMethod : Attribute
    {
    }

    public class ComboBox : Attribute
    {
        private readonly string _comboBoxMethod;

        public string ComboBoxMethod
        {
            get { return _comboBoxMethod; }
        }

        public ComboBox(string comboBoxMethod)
        {
            _comboBoxMethod = comboBoxMethod;
        }
    }
}
