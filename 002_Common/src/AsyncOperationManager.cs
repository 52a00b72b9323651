/*
 * Runs async operations as coroutines and keeps a queue of them that it advances once per
 * SceneUpdateManager update, starting only the head and moving on when the head finishes. Executes
 * hands ExecuteOperationCoroutine to CoroutineManager. That coroutine calls _Start, runs the
 * operation's enumerator, calls _Stop and adds the elapsed time to per-name stats. While an
 * operation runs, it is tracked as the current queued operation or in the scene-activation list,
 * and Aborts undoes that tracking.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// This class executes each async operations
/// </summary>
[StaticConstructor]
public class AsyncOperationManager : TrueSingleton<AsyncOperationManager>
{
    static AsyncOperationManager()
    {
        SceneUpdateManager.UpdateEvent += Instance.UpdateOperations;
    }

    /// <summary>
    /// Updates every queued operations
    /// </summary>
    private void UpdateOperations()
    {
        // i--, i++ leaves i at 0, so every pass looks at the head: it starts the head if it is
        // idle, stops if the head is unfinished, and otherwise removes it and checks the new head
        // in the same update. Example: with [A done, B idle], A is removed and B is started; if B
        // does not finish during its first step, the loop breaks with B at the head.
        for (int i = 0; i < _queuedOperations.Count; i--, i++)
        {
            IAsyncOperation operation = _queuedOperations[i];
            if (!operation.IsRunning && !operation.IsDone)
            {
                // Execute steps the coroutine up to its first wait right away, so an operation
                // that never waits is already done at the next check and is removed in this same
                // update.
                operation.Execute();
            }

            if (!operation.IsDone)
            {
                break;
            }
            _queuedOperations.RemoveAt(i);
        }

        for (int i = 0; i < _allowSceneActivationOperations.Count; i++)
        {
            if (_allowSceneActivationOperations[i].IsDone)
            {
                _allowSceneActivationOperations.RemoveAt(i);
                i--;
            }
        }
    }

    /// <summary>
    /// Add a queued operation
    /// </summary>
    public void AddQueuedOperation(IAsyncOperation operation)
    {
        operation.Queued = true;
        _queuedOperations.Add(operation);
    }

    /// <summary>
    /// Add a queued operation
    /// </summary>
    public void AddFirstQueuedOperation(IAsyncOperation operation)
    {
        operation.Queued = true;
        // The operation becomes the head, so the next update starts it; if the old head was
        // already running, it moves to index 1 and keeps running alongside.
        _queuedOperations.Insert(0, operation);
    }

    /// <summary>
    /// Add a queued operation
    /// </summary>
    public IAsyncOperation AddQueuedOperation(IEnumerator coroutine, string name)
    {
        // The coroutine is stored as the operation's Enumerator, which ExecuteOperationCoroutine
        // prefers over OnExecute.
        IAsyncOperation operation = new IAsyncOperation(coroutine, name);
        operation.Queued = true;
        _queuedOperations.Add(operation);
        return operation;
    }

    /// <summary>
    /// Returns true when there are async operations queue
    /// </summary>
    public bool HasQueuedOperations
    {
        get
        {
            return _queuedOperations.Count != 0;
        }
    }

    public bool HasAllowSceneActivationOperations
    {
        get
        {
            return _allowSceneActivationOperations.Count != 0;
        }
    }

    /// <summary>
    /// Returns the current queued async operation
    /// </summary>
    public IAsyncOperation CurrentQueuedOperation
    {
        get { return _currentQueuedOperation; }
    }

    /// <summary>
    /// Start an operations
    /// </summary>
    public CoroutineEx Executes(IAsyncOperation operation)
    {
        return CoroutineManager.Start(ExecuteOperationCoroutine(operation));
    }

    /// <summary>
    /// Execute operation and store performence stats
    /// </summary>
    public IEnumerator ExecuteOperationCoroutine(IAsyncOperation operation)
    {
        if (operation.Queued)
        {
            _currentQueuedOperation = operation;
        }
        if (operation.AllowSceneActivation)
        {
            _allowSceneActivationOperations.Add(operation);
        }
        operation._Start();
        IEnumerator enumerator = operation.Enumerator != null ? operation.Enumerator : operation.OnExecute();
        // Yielding the enumerator makes CoroutineEx run it as a nested coroutine, so the lines
        // after this resume only once it has finished.
        yield return enumerator;
        operation._Stop();
        if (operation.Queued)
        {
            _currentQueuedOperation = null;
        }
        if (operation.AllowSceneActivation)
        {
            _allowSceneActivationOperations.Remove(operation);
        }

        if (_enabledStats)
        {
            TimeSpan length;
            string name = operation.Name;

            if (string.IsNullOrEmpty(name))
            {
                name = operation.GetType().Name;
            }

            // TryGetValue leaves length at TimeSpan.Zero for a new name, and the entry is removed
            // and re-added because Add throws on an existing key; two runs named Load taking 2 s
            // and 3 s give Load = 5 s.
            if (_operationsLength.TryGetValue(name, out length))
            {
                _operationsLength.Remove(name);
            }

            _operationsLength.Add(name, length + (DateTime.Now - operation.StartTime));
        }
    }

    /// <summary>
    /// Stops an operation
    /// </summary>
    public void Aborts(IAsyncOperation operation)
    {
        if (_currentQueuedOperation == operation)
        {
            _currentQueuedOperation = null;
        }
        _queuedOperations.Remove(operation);
        // The coroutine removal happens at CoroutineManager's next update, and _Stop marks the
        // operation done and fires Done unless an error was set.
        CoroutineManager.Stop(operation._CoroutineEx);
        operation._Stop();
    }

    /// <summary>
    /// Return the stats collected from the operations
    /// </summary>
    public Dictionary<string, TimeSpan> Stats
    {
        get
        {
            return _operationsLength;
        }
    }

    /// <summary>
    /// Clears the stats
    /// </summary>
    public void ClearStats()
    {
        _operationsLength.Clear();
    }

    #region Private Vars

    private IAsyncOperation _currentQueuedOperation;

    private Dictionary<string, TimeSpan> _operationsLength = new Dictionary<string, TimeSpan>();

    private List<IAsyncOperation> _queuedOperations = new List<IAsyncOperation>();
    private List<IAsyncOperation> _allowSceneActivationOperations = new List<IAsyncOperation>();

    private bool _enabledStats = true;

    #endregion
}
