/*
 * Skip and Take pair for paging a sequence; both start at zero and accept any int, including
 * negatives.
 */
namespace ELLEDEX.Monitor.Common.Types
{
    public class OffsetModel
    {
        private int _skip;

        private int _take;

        public OffsetModel()
        {
        }

        public int Skip
        {
            get => this._skip;
            set => this._skip = value;
        }

        public int Take
        {
            get => this._take;
            set => this._take = value;
        }
    }
}
