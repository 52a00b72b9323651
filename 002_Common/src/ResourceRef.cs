/*
 * Holds a Resources path and an asset type, and loads the asset lazily with Resources.Load,
 * caching it until Unresolve or DestroyResource clears it.
 */
using System;
using UnityEngine;
using Drasario.Common;

[Serializable]
public class ResourceRef
{
    public static ResourceRef New<ResourceType>()
    {
        return new ResourceRef(typeof(ResourceType));
    }

    public string FilePath
    {
        get { return _filePath; }
    }

    public Type ResourceType
    {
        get { return _resourceType; }
    }

    public bool IsResolved
    {
        get
        {
            return _resource != null;
        }
    }

    public UnityEngine.Object Resource
    {
        get { return _resource; }
    }

    /// <summary>
    /// Only the path is serialized, and it is hidden in the inspector; the type and the cached
    /// object are not serialized.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    protected string _filePath = string.Empty;
    protected Type _resourceType;

    protected UnityEngine.Object _resource;

    public ResourceRef(Type resourceType)
    {
        _resourceType = resourceType;
    }

    /// <summary>
    /// Loads the asset
    /// </summary>
    public UnityEngine.Object Resolve()
    {
        // Unity's == null also holds for a destroyed object, so a destroyed asset is loaded again.
        if (_resource == null)
        {
            _resource = Resources.Load(_filePath, _resourceType);
        }
        return _resource;
    }

    /// <summary>
    /// Loads the asset
    /// </summary>
    public Type Resolve<Type>() where Type : UnityEngine.Object
    {
        // The generic parameter named Type hides System.Type here; the cast throws if the loaded
        // object has another type, and null passes through.
        return (Type)(object)Resolve();
    }

    /// <summary>
    /// Unload the asset
    /// </summary>
    public void Unresolve()
    {
        // Only drops the reference, so the next Resolve loads the asset again.
        if (_resource != null)
        {
            _resource = null;
        }
    }

    /// <summary>
    /// Destroy the resource and unresolved it
    /// </summary>
    public void DestroyResource()
    {
        if (_resource != null)
        {
            GameObject.Destroy(_resource);
            _resource = null;
        }
    }
}
