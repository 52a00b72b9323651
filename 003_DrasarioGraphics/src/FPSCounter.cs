using UnityEngine;

namespace Drasario.Graphics {
	public class FPSCounter : MonoBehaviour 
	{
		public float updateInterval = 0.5f;
		
		private float accum = 0; // Time accumulated over the interval
		private int frames = 0; // Frames drawn over the interval
		private float timeleft; // Left time for current interval
		private string text;
		private Color color;
		private float lastFrameTime = 0.0f;
		
		void Start()
		{
			timeleft = updateInterval;  
		}
		
		void Update()
		{
			// Real time ignores Time.timeScale. lastFrameTime starts at zero, so the first delta
			// spans all time since startup and can end the first interval at once.
			float delta = Time.realtimeSinceStartup - lastFrameTime;
			lastFrameTime = Time.realtimeSinceStartup;
			timeleft -= delta;
			accum += delta;
			++frames;
			
			// Interval ended - update GUI text and start new interval
			if( timeleft <= 0.0 )
			{
				// For example, 30 frames over 0.5 s gives 60 FPS.
				float fps = frames / accum;
				text = System.String.Format("<size=50>{0:F2} FPS</size>", fps);
				
				if( fps < 20)
					color = Color.red;
				else if( fps < 25)
					color = Color.yellow;
				else
					color = Color.green;
				
				timeleft = updateInterval;
				accum = 0;
				frames = 0;
			}
		}

		void OnGUI()
		{
			GUI.contentColor = color;
			GUI.color = color;
			
			GUI.Label(new Rect(30, 30, 500, 200), text);
		}
	}
}
