/*
 * Generic MonoBehaviour singleton. The first enabled instance to Awake registers itself, and any
 * later instance destroys its own component. Instance falls back to searching the scene when
 * nothing has registered yet.
 */
using UnityEngine;

public class NetworkSingleton <T> : MonoBehaviour where T : MonoBehaviour
{
	static T _instance = default(T);
	private bool _initialized=false;
	public static T Instance 
	{
		get 
		{
			// The search result is cached. When nothing is found, it logs an error and returns
			// null.
			if (_instance == null)
			{
				_instance = (T) FindObjectOfType (typeof(T));
				
				if (_instance == null)
				{
                    Debug.LogError ("An instance of " + typeof(T) + 
						" is needed in the scene, but there is none.");
				}
			}
			
			return _instance;
		}
	}

    public static bool HasInstance
    {
        get
        {
            return _instance != null;
        }
    }

	/// <summary>
	/// A component that is disabled at Awake neither registers nor runs Initialize.
	/// </summary>
	public virtual void Awake()
	{
		if(this.enabled)
		{
			_Initialize();
		}
	}

	protected virtual void Initialize()
	{
		
	}
	
	private void _Initialize()
	{
		if (_instance != null && _instance !=this) {
			
			Debug.LogWarning("Singleton " + typeof(T) + " already present");
			// DestroyImmediate removes only this component, not its GameObject.
			DestroyImmediate(this);
			return;
			
		} else {
			
			_instance = (T)(this as MonoBehaviour);
		}

		// _initialized keeps Initialize to a single run per component.
		if(!_initialized)
		{
			Initialize();
			_initialized=true;
		}
		
	}

	public virtual void OnDestroy()
	{
        if (_instance == this)
        {
            _instance = null;
        }
	}
}
