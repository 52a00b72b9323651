/*
 * Resolves shaders by name for the graphics code. While a GraphicsManager instance exists, its
 * serialized shader list is searched first. If there is no instance, or the list has no match,
 * Unity's Shader.Find is used.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario;

namespace Drasario.Graphics
{
    public abstract class GraphicsManager : Singleton<GraphicsManager>
    {
        [HideInInspector]
        [SerializeField]
        private List<Shader> _shaders = new List<Shader>();

        public abstract Camera GetMainCamera();

        public List<Shader> Shaders
        {
            get { return _shaders; }
            set { _shaders = value; }
        }

        /// <summary>
        /// A static entry point, so callers such as ShadowMap need no reference to the manager.
        /// HasInstance decides which route is taken.
        /// </summary>
        public static Shader Find(string name)
        {
            if (HasInstance)
            {
                return Instance.InternalFind(name);
            }
            return Shader.Find(name);
        }

        /// <summary>
        /// Linear scan that skips null entries. The first entry with that exact name wins, so any
        /// later duplicates are never returned.
        /// </summary>
        private Shader InternalFind(string name)
        {
            for (int i = 0; i < _shaders.Count; ++i)
            {
                if (_shaders[i] != null && _shaders[i].name == name)
                {
                    return _shaders[i];
                }
            }
            return Shader.Find(name);
        }
    }
}
