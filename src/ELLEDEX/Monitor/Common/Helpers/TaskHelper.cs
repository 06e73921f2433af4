/*
 * Reports whether a task has not yet reached a final state; a null task throws
 * ArgumentNullException.
 */
using System;
using System.Threading.Tasks;

namespace ELLEDEX.Monitor.Common.Helpers
{
    public class TaskHelper
    {
        public static bool IsTaskPendingOrRunning(Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(ResourceStringDecoder.GetString(-735867060));
            }

            // Any of these five statuses counts as unfinished, so RanToCompletion, Faulted and
            // Canceled all return false.
            return task.Status == TaskStatus.Running
                || task.Status == TaskStatus.Created
                || task.Status == TaskStatus.WaitingForActivation
                || task.Status == TaskStatus.WaitingForChildrenToComplete
                || task.Status == TaskStatus.WaitingToRun;
        }
    }
}
