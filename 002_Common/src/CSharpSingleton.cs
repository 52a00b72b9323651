using System;

/// <summary>
/// Non inherited singletons classes that are autocreatable and that are put in the scene.
/// We cannot put this singleton on a GameObject and have Unity registered callbacks.
/// Obsolete, use "TrueSingleton" for new classes
/// </summary>
/// <typeparam name="T">Instance type</typeparam>
[Obsolete("Use TrueSingleton instead, which does not inherit from MonoBehaviour")]
public class SingletonAutoCreatable<T> : BaseSceneSingleton<T, SingletonAutoCreatable> where T : UnityEngine.MonoBehaviour
{
}

/// <summary>
/// Created on demand under SingletonAutoCreatableForLevel.CurrentLevel. A newer instance replaces
/// the existing one.
/// </summary>
public class SingletonAutoCreatableForLevel<T> : BaseSceneSingleton<T, SingletonAutoCreatableForLevel> where T : UnityEngine.MonoBehaviour
{
}

/// <summary>
/// Has to be placed in the scene. Duplicates are destroyed.
/// </summary>
public class Singleton<T> : BaseSceneSingleton<T, SingletonNotAutoCreatable> where T : UnityEngine.MonoBehaviour
{
}

/// <summary>
/// Never created on demand. A newer instance replaces the existing one.
/// </summary>
public class SingletonForLevel<T> : BaseSceneSingleton<T, SingletonNotAutoCreatableForLevel> where T : UnityEngine.MonoBehaviour
{
}
