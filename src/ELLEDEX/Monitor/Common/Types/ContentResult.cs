/*
 * Mutable result holder for an operation that yields content in memory: a success flag, a message
 * and the raw bytes, with no checks and defaults of false and null.
 */
namespace ELLEDEX.Monitor.Common.Types
{
    public class ContentResult
    {
        private bool _isSuccess;

        private string _message;

        private byte[] _bytes;

        public ContentResult()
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

        public byte[] Bytes
        {
            get => this._bytes;
            set => this._bytes = value;
        }
    }
}
