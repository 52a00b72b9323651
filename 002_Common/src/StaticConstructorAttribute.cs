/*
 * Scans loaded assemblies whose full name contains Assembly-CSharp or Drasario, but only on the
 * first call. It forces the static constructors of types marked with this attribute or inheriting
 * the mark, and invokes a static method named StaticConstructor on any type that has one. Failures
 * are logged and the scan continues. BaseSceneSingleton calls Initialize, which is how marked
 * managers subscribe to SceneUpdateManager.UpdateEvent and how SceneUpdateManager creates its
 * object.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class StaticConstructorAttribute : Attribute
{
    public static bool initialized = false;
    public static void Initialize()
    {
        if (initialized)
        {
            return;
        }
        // Set before scanning, so a call made during the scan returns at once.
        initialized = true;

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = assembly.FullName;
            if (name.Contains("Assembly-CSharp") ||
                name.Contains("Drasario"))
            {
                foreach (var type in assembly.GetTypes())
                {
                    if (type.IsDefined(typeof(StaticConstructorAttribute), true))
                    {
                        try
                        {
                            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                        }
                        catch (TypeInitializationException e)
                        {
                            Debug.LogError(e.InnerException);
                        }
                    }

                    // FlattenHierarchy also finds a public or protected StaticConstructor declared
                    // on a base class, so that method is invoked again for each derived type.
                    var flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy;

                    var method = type.GetMethod("StaticConstructor", flags);
                    if (method != null)
                    {
                        try
                        {
                            method.Invoke(null, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogError(e.InnerException);
                        }
                    }
                }
            }
        }
    }
}
