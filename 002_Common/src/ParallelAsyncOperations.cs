/*
 * Starts every child in the same pass and polls the children once per update, dropping each one
 * that has finished and ending when none remain.
 */
using System.Collections;

/// <summary>
/// This group of operation will run all at the same time
/// </summary>
public class ParallelAsyncOperations : IAsyncOperationGroup
{
    public override IEnumerator OnExecute()
    {
        do
        {
            for (int i = 0; i < OperationCount; i++)
            {
                IAsyncOperation operation = GetOperation(i);
                if (!operation.IsRunning && !operation.IsDone)
                {
                    operation.Execute();
                }
                // Checked straight after starting, so the first child with an error ends the group
                // at once and copies the child's message.
                if (!operation.IsSuccessFull)
                {
                    _SetError(operation.Error);
                    yield break;
                }
                if (!operation.IsRunning && operation.IsDone)
                {
                    RemoveOperation(operation);
                    i--;
                }
            }
            // The group ends without an extra update once no children remain.
            if (OperationCount > 0)
            {
                yield return null;
            }
        }
        while (OperationCount > 0);
    }
}
