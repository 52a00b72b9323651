using System.Collections.Generic;

/// <summary>
/// Base class for a group of async operations
/// </summary>
public abstract class IAsyncOperationGroup : IAsyncOperation
{
    /// <summary>
    /// Add a new operation to the group
    /// </summary>
    public virtual IAsyncOperation AddOperation(IAsyncOperation operation)
    {
        // Returns the argument so calls can be chained.
        _operations.Add(operation);
        return operation;
    }

    /// <summary>
    /// Remove an operation from the group at index
    /// </summary>
    protected virtual void RemoveOperationAt(int index)
    {
        _operations.RemoveAt(index);
    }

    /// <summary>
    /// Remove an operation from the group
    /// </summary>
    protected virtual void RemoveOperation(IAsyncOperation operation)
    {
        _operations.Remove(operation);
    }

    /// <summary>
    /// Number of operations in the group
    /// </summary>
    public int OperationCount
    {
        get { return _operations.Count; }
    }

    /// <summary>
    /// Get operation stored at index
    /// </summary>
    public IAsyncOperation GetOperation(int index)
    {
        return _operations[index];
    }

    #region Private Values

    /// <summary>
    /// Subclasses remove children as they finish, so the count shrinks during a run.
    /// </summary>
    private List<IAsyncOperation> _operations = new List<IAsyncOperation>();

    #endregion

    /// <summary>
    /// Returns true if there is an operation still running.
    /// </summary>
    public bool IsAnyChildRunning()
    {
        for (int i = 0; i < _operations.Count; i++)
        {
            if (_operations[i].IsRunning)
            {
                return true;
            }
        }
        if (IsRunning)
        {
            _Stop();
        }
        return false;
    }
}
