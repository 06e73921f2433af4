/*
 * Reports the outcome of an operation, where success means no exception was stored. The generic
 * form adds a Data value, which stays at its default when the result is built from an exception.
 */
using System;

namespace ELLEDEX.Monitor.Common.Types
{
    public class ExecutionResult
    {
        private Exception exception;

        public ExecutionResult()
        {
        }

        public ExecutionResult(Exception exception)
        {
            SetException(exception);
        }

        /// <summary>
        /// IsSuccess is derived, so passing a null exception to the constructor still counts as
        /// success.
        /// </summary>
        public bool IsSuccess => this.Exception == null;

        public Exception Exception => this.exception;

        private void SetException(Exception value)
        {
            this.exception = value;
        }
    }

    public class ExecutionResult<T> : ExecutionResult
    {
        private T data;

        public ExecutionResult(T data) : base()
        {
            this.Data = data;
        }

        public ExecutionResult(Exception exception) : base(exception)
        {
        }
        public T Data {
            get => this.data;
            set => this.data = value;
        }
    }
}
