using System.Data;

namespace QuasaVan.DatabaseUtilities
{
    /// <summary>
    /// One cached record of an LSDataTable, with the bookkeeping the table's cache keeps on it.
    /// </summary>
    public class LSDataRow : DataRow
    {
        /// <summary>
        /// References handed out by reads and not yet given back with ReleaseRecord.
        /// </summary>
        internal int iRefCount;
        /// <summary>
        /// The key of this row in the table's dead-row list while no one references it.
        /// </summary>
        internal uint uiDeadRowIndex;
        /// <summary>
        /// True when the record carries the deletion flag.
        /// </summary>
        public bool fDeleted;
        private int iRecordNum;

        public LSDataRow(DataRowBuilder drb) : base(drb)
        {
        }

        public int RecordNum
        {
            get
            {
                return iRecordNum;
            }
            set
            {
                iRecordNum = value;
            }
        }
    }
}
