/*
 * Resolves the instance on first access by searching loaded objects, then by loading the Resources
 * path Singletons/Singleton_ followed by typeof(T) as text, and finally by creating a new one. For
 * example, a type named GameSettings with no namespace loads from
 * Singletons/Singleton_GameSettings. Any instance that gets enabled replaces the cached one, and
 * destroying any instance clears the cache, so the next access searches again.
 */
using UnityEngine;

/// <summary>
/// Singleton class for scriptable objects
/// </summary>
public class SingletonScriptableObject<T> : ScriptableObject where T : ScriptableObject
{
    #region Private variables

    private static T _instance = null;
    private static object _locker = new object();

    #endregion

    #region Public properties

    /// <summary>
    /// The singleton Instance
    /// </summary>
    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_locker)
                {
                    var instance = FindObjectOfType<T>();
                    if (instance == null)
                    {
                        var resourceName = "Singleton_" + typeof(T);
                        instance = Resources.Load<T>("Singletons/" + resourceName);
                        if (instance == null)
                        {
                            // CreateInstance and Resources.Load can trigger OnEnable, which takes
                            // the same lock again; Monitor locks are reentrant, so this does not
                            // block, and _instance ends up holding the same object.
                            instance = CreateInstance<T>();
                        }
                    }

                    _instance = instance;
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Singleton Is Ready
    /// </summary>
    public static bool HasInstance
    {
        get
        {
            return _instance != null;
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// On Enable
    /// </summary>
    protected virtual void OnEnable()
    {
        lock (_locker)
        {
            _instance = this as T;
        }
    }

    /// <summary>
    /// On Destroy
    /// </summary>
    protected virtual void OnDestroy()
    {
        lock (_locker)
        {
            _instance = null;
        }
    }

    #endregion
}
