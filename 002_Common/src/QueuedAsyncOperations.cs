/*
 * Runs children one after another by yielding each one. The driving CoroutineEx starts an idle
 * child inline and resumes this loop only when that child is done. A child's error is copied with
 * _SetError, but the remaining children still run.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// This group of operation will run sequentially
/// </summary>
public class QueuedAsyncOperations : IAsyncOperationGroup
{
    public override IEnumerator OnExecute()
    {
        for (int i = 0; i < OperationCount; i++)
        {
            IAsyncOperation currentOperation = GetOperation(i);
            _currentOperation = currentOperation;
            yield return currentOperation;
            if (!currentOperation.IsSuccessFull)
            {
                _SetError(currentOperation.Error);
            }
            // Removing the finished child and decrementing i keeps i at 0 while the list shrinks
            // to empty.
            RemoveOperationAt(i);
            i--;
        }
        _currentOperation = null;
    }

    /// <summary>
    /// The operation currently executed
    /// </summary>
    public IAsyncOperation CurrentOperation
    {
        get { return _currentOperation; }
    }

    public override string FormatName
    {
        // Reports the current child's name, and is empty before the first child and after the
        // last.
        get { return _currentOperation == null ? string.Empty : _currentOperation.FormatName; }
    }

    public override bool HasProgress
    {
        get { return _currentOperation == null ? false : _currentOperation.HasProgress; }
    }

    public override float Progress
    {
        get { return _currentOperation.Progress; }
    }

    #region Private vars

    private IAsyncOperation _currentOperation;

    #endregion
}
