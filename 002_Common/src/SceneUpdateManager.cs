using System;
using UnityEngine;
using Drasario.Common;

/// <summary>
/// This class simulates the native Unity update calls, allowing us to call the Update function
/// in the editor
/// </summary>
[ExecuteInEditMode]
public class SceneUpdateManager : MonoBehaviour {
  /// <summary>
  /// Register to this event to update (Working only in editor)
  /// </summary>
  public static event Action UpdateEvent {
    add {
      // Removing first keeps a handler from being registered twice.
      _updateEvent -= value;
      _updateEvent += value;
    }
    remove {
      _updateEvent -= value;
    }
  }

  /// <summary>
  /// Found by name and invoked by StaticConstructorAttribute.Initialize. The object is created only
  /// in play mode.
  /// </summary>
  static void StaticConstructor()
  {
    if (Application.isPlaying)
    {
      GameObject manager = new GameObject();
      manager.name = "UpdateManager";
      manager.hideFlags = HideFlags.HideInHierarchy;
      manager.tag = DontSave.TagName;
      manager.AddComponent<SceneUpdateManager>();
      GameObject.DontDestroyOnLoad(manager);
    }
  }

  void Awake()
  {
    if(_instance != null)
    {
      Debug.LogWarning("UpdateManager already present");
      // The older manager's whole GameObject is destroyed. The newer one takes over.
      GameObject.Destroy(_instance.gameObject);
    }
    _instance = this;
  }

  void OnDestroy()
  {
    _instance = null;
  }

  void Update()
  {
    if(_updateEvent != null)
    {
      _updateEvent();
    }
  }

  private static SceneUpdateManager _instance;
  private static Action _updateEvent;
}
