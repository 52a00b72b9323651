/*
 * Drives one coroutine as a stack of wait entries, innermost at index 0, each wrapping what a
 * yield produced: a nested enumerator, a frame count, seconds, an async operation or another
 * CoroutineEx. Update checks the top entry and pops it when finished, so the entry below resumes,
 * until one must still wait. CoroutineManager.Start makes the root its own bottom entry, so the
 * root's enumerator is driven the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Our own modified coroutine, that works like Unity's but provides new features
/// </summary>
public class CoroutineEx {
  public CoroutineEx(object data) {
    _data = data;
    _time = DateTime.Now;
    _frame = CoroutineManager.CurrentFrame;
  }

  public void AddCoroutine(CoroutineEx coroutine) {
    _coroutines.Add(coroutine);
  }

  /// <summary>
  /// Continues the corouitne
  /// </summary>
  public bool Update() {
    // i--, i++ keeps i at 0, so only the top entry is checked each time, and the loop ends at the
    // first one that is unfinished.
    for (int i = 0; i < _coroutines.Count; i--, i++) {
      CoroutineEx coroutine = _coroutines[i];
      if (!Update(coroutine)) {
        break;
      }
      _coroutines.RemoveAt(i);
    }

    return _coroutines.Count == 0;
  }

  /// <summary>
  /// Return true when all the operations executed
  /// </summary>
  public bool IsDone {
    get {
      return _coroutines.Count == 0;
    }
  }
  
  private bool Update(CoroutineEx coroutine) {
    if (coroutine == null) {
      return true;
    }
    object data = coroutine._data;
    if (data == null) {
      return true;
    }
    else if (data is IEnumerator) {
      IEnumerator enumerator = (IEnumerator)data;
      return UpdateEnumerator(enumerator);
    }
    else if (data is int) {
      // An int waits that many manager updates: a yield of 2 made at frame 10 finishes once
      // CurrentFrame reaches 12.
      return CoroutineManager.CurrentFrame - coroutine._frame >= (int)data;
    }
    else if (data is float) {
      // A float waits wall-clock seconds counted from when the entry was created; 0.5f finishes
      // after 500 ms.
      return (float)(DateTime.Now - coroutine._time).TotalMilliseconds / 1000f >= (float)data;
    }
    else if (data is CoroutineWaitForSeconds) {
      return (float)(DateTime.Now - coroutine._time).TotalMilliseconds / 1000f >= ((CoroutineWaitForSeconds)data).Seconds;
    }
    else if (data is IAsyncOperation) {
      return ((IAsyncOperation)data).IsDone;
    }
    else if (data is AsyncOperation) {
      return ((AsyncOperation)data).isDone;
    }
    else if (data is WWW) {
      return ((WWW)data).isDone;
    }
    else if (data is CoroutineEx) {
      return ((CoroutineEx)data).IsDone;
    }
    else if (data is Coroutine) {
      Debug.LogError("Unity coroutines not supported, use CoroutineEx");
    }
    else {
      Debug.LogWarning("Unknown yield operation");
    }

    return true;
  }

  private bool UpdateEnumerator(IEnumerator enumerator) {
    while (enumerator.MoveNext()) {
      object current = enumerator.Current;
      IAsyncOperation op = current as IAsyncOperation;
      if (op != null && !op.IsRunning) {
        // An idle IAsyncOperation is run inline by swapping in its ExecuteOperationCoroutine,
        // outside the manager's queue; a running one is pushed as a plain entry and waited on
        // through IsDone.
        current = TrueSingleton<AsyncOperationManager>.Instance.ExecuteOperationCoroutine(op);
      }
      IEnumerator en = current as IEnumerator;
      if (en != null) {
        _coroutines.Insert(0, new CoroutineEx(en));
        if (!UpdateEnumerator(en)) {
          return false;
        }
      }
      else if (current != null) {
        _coroutines.Insert(0, new CoroutineEx(current));
        return false;
      }
      else {
        // A null yield pushes a null entry, which the next Update treats as finished, so it waits
        // exactly one update.
        _coroutines.Insert(0, null);
        return false;
      }
    }

    return true;
  }

  private List<CoroutineEx> _coroutines = new List<CoroutineEx>();

  private object _data;
  private int _frame;
  private DateTime _time;
}
