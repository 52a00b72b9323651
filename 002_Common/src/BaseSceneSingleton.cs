using System;
using Drasario.Common;

/// <summary>
/// Base class used by the other singletons, we can add new singleton / autocreation policies
/// </summary>
public class BaseSceneSingleton<T, AutoCreatePolicy> : UnityEngine.MonoBehaviour
    where T : UnityEngine.MonoBehaviour
    where AutoCreatePolicy : class
{
    /// <summary>
    /// Returns the instance of the singleton
    /// </summary>
    public static T Instance {
        get {
            // Lookup order: the cached instance, then any scene object of type T, then creation
            // according to AutoCreatePolicy.
            if (_instance == null) {
                //If no existing instance found...
                _instance = (T)UnityEngine.Object.FindObjectOfType(typeof(T));

                if (_instance == null) {
                    // if autocreation is enabled, create a new instance on a new GameObject that doesnt get destroyed on load
                    if (typeof(AutoCreatePolicy) == typeof(SingletonAutoCreatable))
                    {
                        // CreateNewInstance already stores _instance, so the getter returns the
                        // new component.
                        var go =  CreateNewInstance().gameObject;

                        //Make sure it does not get destroyed.
                        UnityEngine.Object.DontDestroyOnLoad(go);

                        // don't save it with the scene
                        go.hideFlags |= UnityEngine.HideFlags.DontSave;

                    }
                    else if (typeof(AutoCreatePolicy) == typeof(SingletonAutoCreatableForLevel))
                    {
                        // if autocreation is enabled on level load, create a new instance on a new GameObject
                        var go = CreateNewInstance().gameObject;
                        // With no CurrentLevel set, the object stays at the scene root.
                        if(SingletonAutoCreatableForLevel.CurrentLevel != null)
                        {
                            go.transform.parent = SingletonAutoCreatableForLevel.CurrentLevel.transform;
                        }
                    }
                    else
                    {
                        //Just quit and log an error
                        UnityEngine.Debug.LogError("An instance of " + typeof(T) + " is needed in the scene, but there is none.");
                    }
                }
            }

            // Can still be null under the not-auto-creatable policies after the error is logged.
            return _instance;
        }
    }

    /// <summary>
    /// Returns the singleton instance
    /// </summary>
    public static T TryGetInstance
    {
        get
        {
            return _instance;
        }
    }

    /// <summary>
    /// Return true when the instance was found
    /// </summary>
    public static bool CanInstance
    {
        get
        {
            // Searches the scene on every call and does not fill the cache.
            return (T)UnityEngine.Object.FindObjectOfType(typeof(T)) != null;
        }
    }

    /// <summary>
    /// Return true when the instance was found
    /// </summary>
    public static bool HasInstance
    {
        get
        {
            return _instance != null;
        }
    }

    private static T _instance;
    /// <summary>
    /// Per-object flag, so Initialize runs at most once for each component.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Called on object creation
    /// </summary>
    public virtual void Awake()
    {
        // A disabled component does not register here. OnLevelPreLoad gives it another chance.
        if (this.enabled)
        {
            _Initialize();
        }
    }

    /// <summary>
    /// When a new level is loaded
    /// </summary>
    public virtual void OnLevelPreLoad()
    {
        if (this.enabled)
        {
            _Initialize();
        }
    }

    /// <summary>
    /// Called on initialize
    /// </summary>
    protected virtual void Initialize()
    {
    }

    static T CreateNewInstance()
    {
        var go = new UnityEngine.GameObject();
        go.hideFlags = UnityEngine.HideFlags.HideInHierarchy | UnityEngine.HideFlags.HideInInspector;
        go.name = typeof(T).Name;
        go.tag = DontSave.TagName;
        // In Unity, AddComponent runs Awake before returning, so _Initialize has already
        // registered this component.
        _instance = go.AddComponent<T>();
        return _instance;
    }

    private void _Initialize()
    {
        if (_instance != null && _instance != this)
        {
            // Level policies let the newest component replace the old one. Other policies keep the
            // first one and destroy the newcomer.
            if (typeof(AutoCreatePolicy) == typeof(SingletonAutoCreatableForLevel) || typeof(AutoCreatePolicy) == typeof(SingletonNotAutoCreatableForLevel))
            {
                // Destroys only the old component, not its GameObject.
                UnityEngine.Object.DestroyImmediate(_instance);
                _instance = this as T;
            }
            else
            {
                UnityEngine.Debug.LogWarning("Singleton " + typeof(T) + " already present");
                UnityEngine.Object.DestroyImmediate(this);
                return;
            }
        }
        else
        {
            _instance = this as T;
        }

        if (!_initialized)
        {
            Initialize();
            // The first singleton to initialize triggers the global static-constructor scan. Later
            // calls return at once.
            StaticConstructorAttribute.Initialize();
            _initialized = true;
        }
    }

    public virtual void OnDestroy()
    {
        // Only the registered instance clears the slot, so a destroyed duplicate leaves it intact.
        if (_instance == this)
        {
            _instance = null;
        }
    }
}

/// <summary>
/// Singleton class than can't autocreate
/// </summary>
public class SingletonNotAutoCreatable
{
}

/// <summary>
/// Singleton class than can't autocreate for the new level
/// </summary>
public class SingletonNotAutoCreatableForLevel
{
}

/// <summary>
/// Singleton class than can autocreate for the new level
/// </summary>
public class SingletonAutoCreatableForLevel
{
    /// <summary>
    /// GameObject used as parent when creating a new instance
    /// </summary>
    public static UnityEngine.GameObject CurrentLevel;
}

/// <summary>
/// Singleton class that can autocreate
/// </summary>
public class SingletonAutoCreatable
{
}
