/*
 * Mutable result holder for an operation that produces a file: a success flag, a message and the
 * path of a temporary file, all set by the caller without checks.
 */
namespace ELLEDEX.Monitor.Common.Types
{
    public class ContentFileResult
    {
        private bool _isSuccess;

        private string _message;

        private string _temporaryFilePath;

        public ContentFileResult()
        {
        }

        public bool IsSuccess
        {
            get => this._isSuccess;
            set => this._isSuccess = value;
        }

        public string Message
        {
            get => this._message;
            set => this._message = value;
        }

        public string TemporaryFilePath
        {
            get => this._temporaryFilePath;
            set => this._temporaryFilePath = value;
        }
    }
}
