using System;
using System.Collections;
using Drasario.Common;

/// <summary>
/// Base class for async operations
/// </summary>
public class IAsyncOperation
{
    /// <summary>
    /// Subclasses override OnExecute. The base OnExecute finishes immediately.
    /// </summary>
    public IAsyncOperation()
    {
    }

    /// <summary>
    /// A non-null enumerator is run in place of OnExecute.
    /// </summary>
    public IAsyncOperation(IEnumerator enumerator, string name)
    {
        _enumerator = enumerator;
        _name = name;
    }

    /// <summary>
    /// If we want to queue the operation
    /// Expensive operations should happen over multiple frames, by queueing the operations, we can prevent the frame rate from dropping while
    /// loading levels
    /// </summary>
    public bool Queued
    {
        get { return _queued; }
        set { _queued = value; }
    }

    /// <summary>
    /// Wew want to show a progression bar for this operation
    /// </summary>
    public bool ShowProgression
    {
        get { return _showProgression; }
        set { _showProgression = value; }
    }

    /// <summary>
    /// The manager lists the operation as allowing scene activation while it runs.
    /// </summary>
    public bool AllowSceneActivation
    {
        get { return _allowSceneActivation; }
        set { _allowSceneActivation = value; }
    }

    public IEnumerator Enumerator
    {
        get { return _enumerator; }
        set { _enumerator = value; }
    }

    /// <summary>
    /// Is this operation done?
    /// </summary>
    public bool IsDone
    {
        get { return _isDone; }
    }

    /// <summary>
    /// Is this operation currently running?
    /// False, it he operation hasn't started running or if it's already done.
    /// </summary>
    public bool IsRunning
    {
        get { return _isRunning; }
    }

    /// <summary>
    /// Returns true when the operation is done, without any errors.
    /// </summary>
    public bool IsSuccessFull
    {
        // Any null or empty error counts as success, including before the first run.
        get { return string.IsNullOrEmpty(_error); }
    }

    public string Error
    {
        get { return _error; }
    }

    /// <summary>
    /// The name of this operation
    /// </summary>
    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            _name = value;
        }
    }

    /// <summary>
    /// This name will appear in the progression bar
    /// </summary>
    public virtual string FormatName
    {
        get
        {
            string name = Name;
            if (string.IsNullOrEmpty(name))
            {
                return GetType().Name;
            }
            return name;
        }
    }

    /// <summary>
    /// The start time of this operation, wiw will update anytime the operation is executed
    /// </summary>
    public DateTime StartTime
    {
        get { return _startTime; }
    }

    /// <summary>
    /// Tells us if this operations has progress to report
    /// </summary>
    public virtual bool HasProgress
    {
        get { return false; }
    }

    /// <summary>
    /// Some operations report their progress. Values between 0f and 1f.
    /// We can use this value in our progress bar
    /// </summary>
    public virtual float Progress
    {
        get { return 0f; }
    }

    /// <summary>
    /// Register to this event to know when this operation is done
    /// </summary>
    public event AsyncOperationEvent Done
    {
        // Done fires only from _Stop and only when no error has been set.
        add { _doneEvent += value; }
        remove
        {
            _doneEvent -= value;
        }
    }

    /// <summary>
    /// Register to this event to know when this operation started
    /// </summary>
    public event AsyncOperationEvent Start
    {
        add { _startEvent += value; }
        remove { _startEvent -= value; }
    }

    /// <summary>
    /// This operations will be started
    /// </summary>
    public void Execute()
    {
        // Runs the first step at once. The Start event fires before this returns.
        _coroutineEx = Manager.Executes(this);
    }

    /// <summary>
    /// This operation will be aborted
    /// </summary>
    public void Abort()
    {
        // Does nothing for an operation that has not started or has already finished.
        if (_isRunning)
        {
            Manager.Aborts(this);
        }
    }

    public virtual IEnumerator OnExecute()
    {
        yield break;
    }

    internal void _Stop()
    {
        // Only logs. The operation is still marked done below.
        if (!_isRunning)
        {
            Logger.LogError(FormatName, "Operation is not running");
        }
        _isDone = true;
        _isRunning = false;
        _coroutineEx = null;

        // A failed operation never raises Done. Listeners have to check IsDone and Error.
        if (IsSuccessFull)
        {
            _FireDoneEvent();
        }
    }

    /// <summary>
    /// _Start never clears the error, so once set, IsSuccessFull stays false on later runs.
    /// </summary>
    public void _SetError(string error)
    {
        UnityEngine.Debug.LogError(error);
        _error = error;
    }

    internal void _Start()
    {
        if (_isRunning)
        {
            UnityEngine.Debug.LogError("Operation is running");
        }
        // An operation can be run again. IsDone goes back to false.
        _isDone = false;
        _isRunning = true;
        // ExecuteOperationCoroutine measures the stats duration from this value.
        _startTime = DateTime.Now;

        if (_startEvent != null)
        {
            _startEvent(this);
        }
    }

    internal void _FireDoneEvent()
    {
        if (_doneEvent != null)
        {
            _doneEvent(this);
        }
    }

    internal CoroutineEx _CoroutineEx
    {
        get { return _coroutineEx; }
    }

    #region Private Vars

    private bool _isDone;
    private string _error;
    private AsyncOperationEvent _startEvent;
    private AsyncOperationEvent _doneEvent;
    private DateTime _startTime;
    private bool _isRunning;

    private string _name;

    private IEnumerator _enumerator;

    private bool _queued;

    private bool _showProgression;
    private bool _allowSceneActivation;
    private CoroutineEx _coroutineEx;

    private AsyncOperationManager Manager
    {
        // The first access creates the manager, which hooks it into the scene update.
        get { return TrueSingleton<AsyncOperationManager>.Instance; }
    }

    #endregion
}
