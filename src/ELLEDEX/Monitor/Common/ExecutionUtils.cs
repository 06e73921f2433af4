using System;
using ELLEDEX.Monitor.Common.Types;

namespace ELLEDEX.Monitor.Common
{
    public static class ExecutionUtils
    {
        /// <summary>
        /// Runs func and keeps its exception in the result instead of throwing it.
        /// </summary>
        public static ExecutionResult<T> DoSafe<T>(Func<T> func)
        {
            try
            {
                return new ExecutionResult<T>(func());
            }
            catch (Exception ex)
            {
                return new ExecutionResult<T>(ex);
            }
        }
    }
}
