using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// The graphics manager a scene holds: its main camera is the camera tagged MainCamera.
    /// </summary>
    public class SceneGraphicsManager : GraphicsManager
    {
        public override Camera GetMainCamera()
        {
            return Camera.main;
        }
    }
}
