/// <summary>
/// Singleton that automatically instanciate itself. Does not inherit from MonoBehaviour.
/// Can't have public behaviours.
/// </summary>
public abstract class TrueSingleton<T> where T : TrueSingleton<T>, new()
{
    /// <summary>
    /// volatile makes the unlocked null check see a fully published instance.
    /// </summary>
    private static volatile T _instance;
    private static object _locker = new object();

    /// <summary>
    /// Return the instance. Creates it if it does not already exist.
    /// </summary>
    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_locker)
                {
                    // Checks again under the lock, so concurrent first calls create only one
                    // instance.
                    if (_instance == null)
                    {
                        _instance = new T();
                    }
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Return true if there is an instance of the singleton.
    /// </summary>
    public static bool HasInstance
    {
        get
        {
            return _instance != null;
        }
    }

    /// <summary>
    /// Clears the instance
    /// </summary>
    public static void Nullify()
    {
        // OnNullify runs before the slot is cleared. The next Instance access creates a new
        // object.
        if (_instance != null)
        {
            lock (_locker)
            {
                _instance.OnNullify();
                _instance = null;
            }
        }
    }

    /// <summary>
    /// Call when we want to clear the singleton
    /// </summary>
    protected virtual void OnNullify()
    {
    }
}
