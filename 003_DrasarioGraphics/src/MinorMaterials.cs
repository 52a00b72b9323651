/*
 * A serializable record of material names and paths. IsMinor checks only the names list, by exact
 * name match, so the paths play no part in that test.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace Drasario.Graphics
{
    [Serializable]
    public class MinorMaterials
    {
        [SerializeField]
        [HideInInspector]
        private List<string> _materialNames = new List<string>();

        [SerializeField]
        [HideInInspector]
        private List<string> _materialPath = new List<string>();

        [HideInInspector]
        public List<string> MaterialNames
        {
            get { return _materialNames; }
            set { _materialNames = value; }
        }

        [HideInInspector]
        public List<string> MaterialPath
        {
            get { return _materialPath; }
            set { _materialPath = value; }
        }

        /// <summary>
        /// Case-sensitive, whole-name comparison. A null material cannot be tested because its name
        /// is read.
        /// </summary>
        public bool IsMinor(Material material)
        {
            return _materialNames.Contains(material.name);
        }
    }
}
