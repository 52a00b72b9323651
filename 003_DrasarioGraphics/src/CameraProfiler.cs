/*
 * Times a single render of the attached camera: a stopwatch starts in OnPreRender and stops in
 * OnPostRender, storing the elapsed milliseconds and setting IsDone. Call Reset before a render so
 * that IsDone reflects only that render.
 */
#pragma warning disable 1591

using System.Diagnostics;
using UnityEngine;

namespace Drasario.Graphics
{   
    [RequireComponent(typeof(Camera))]
    public class CameraProfiler : MonoBehaviour
    {
        #region Public Properties

        [HideInInspector]
        private Stopwatch _watcher = new Stopwatch();
        [HideInInspector]
        private double _renderTimeInMs;

        public double RenderTimeInMs
        { 
            get { return _renderTimeInMs; }
            set { _renderTimeInMs = value; }
        }

        [HideInInspector]
        private bool _done;

        public bool IsDone
        {
            get { return _done; }
            set { _done = value; }
        }

        [HideInInspector]
        private bool _ignoreNext;

        /// <summary>
        /// When true, one render is left untimed and IsDone is not set; OnPostRender then clears
        /// the flag, so the following render is measured again.
        /// </summary>
        public bool IgnoreNext
        {
            get { return _ignoreNext; }
            set { _ignoreNext = value; }
        }

        #endregion

        #region Public Methods

        public void Reset()
        {
            _renderTimeInMs = 0;
            _done = false;
            _watcher.Reset();
        }

        public void Start(){}

        public void OnPreRender()
        {
            if (!_ignoreNext)
            {
                // Resetting before starting makes each measurement cover only this render, not
                // time carried over from earlier ones.
                _watcher.Reset();
                _watcher.Start();
            }
        }

        public void OnPostRender()
        {
            if (!_ignoreNext)
            {
                _watcher.Stop();
                _renderTimeInMs = _watcher.Elapsed.TotalMilliseconds;
                _done = true;
            }
            else _ignoreNext = false;
        }

        #endregion
    }
}
