/*
 * Holds the root CoroutineEx objects and advances each once per SceneUpdateManager update, then
 * bumps the frame counter that int waits compare against. Start steps a new coroutine at once, so
 * it runs up to its first wait in the caller's frame. Stop only queues a coroutine for removal at
 * the start of the next update.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// This class is responsible for updating all the coroutines
/// </summary>
[StaticConstructor]
public class CoroutineManager {
  static CoroutineManager() {
    _coroutines = new List<CoroutineEx>();
    _coroutinesToRemove = new List<CoroutineEx>();
    _currentFrame = 0;
    _coroutineManagerCreatedEvent = null;

    SceneUpdateManager.UpdateEvent += UpdateCoroutines;
    if (_coroutineManagerCreatedEvent != null) {
      _coroutineManagerCreatedEvent();
    }
  }

  public List<CoroutineEx> Coroutines {
    get {
      return _coroutines;
    }
  }

  /// <summary>
  /// The current frame
  /// </summary>
  public static int CurrentFrame {
    get {
      return _currentFrame;
    }
  }

  public static event Action CoroutineManagerCreatedEvent {
    // Removing before adding keeps a handler from being registered twice.
    add { _coroutineManagerCreatedEvent -= value; _coroutineManagerCreatedEvent += value; }
    remove { _coroutineManagerCreatedEvent -= value; }
  }

  /// <summary>
  /// Update the coroutines
  /// </summary>
  private static void UpdateCoroutines() {
    int coroutinesToRemoveCount = _coroutinesToRemove.Count;
    for (int i = 0; i < coroutinesToRemoveCount; i++) {
      _coroutines.Remove(_coroutinesToRemove[i]);
    }
    _coroutinesToRemove.Clear();

    // Update returns true once a coroutine's stack is empty, and i-- keeps the next coroutine from
    // being skipped after RemoveAt.
    for (int i = 0; i < _coroutines.Count; i++) {
      if (_coroutines[i].Update()) {
        _coroutines.RemoveAt(i);
        i--;
      }
    }
    _currentFrame++;
  }

  /// <summary>
  /// Start a coroutine
  /// </summary>
  public static CoroutineEx Start(System.Collections.IEnumerator enumerator) {
    CoroutineEx coroutine = new CoroutineEx(enumerator);
    _coroutines.Add(coroutine);
    // The root is its own bottom entry, so its Update advances its own enumerator.
    coroutine.AddCoroutine(coroutine);
    coroutine.Update();
    return coroutine;
  }

  public static void Stop(CoroutineEx coroutine) {
    _coroutinesToRemove.Add(coroutine);
  }

  private static List<CoroutineEx> _coroutines;
  private static List<CoroutineEx> _coroutinesToRemove;
  private static int _currentFrame;
  private static Action _coroutineManagerCreatedEvent;
}
