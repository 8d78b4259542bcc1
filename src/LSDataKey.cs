namespace QuasaVan.DatabaseUtilities
{
    /// <summary>
    /// Describes one key for LSDataSet.OpenTable: its name (1 to 10 characters) and one or two
    /// columns it is built on.
    /// </summary>
    public struct LSDataKey
    {
        public string strKeyName;
        public string strKeyColumn1;
        public string strKeyColumn2;
        public bool fUniqueKeys;
        public bool fAscendingOrder;

        public LSDataKey(LSDataKey lsdk)
        {
            strKeyName = lsdk.strKeyName;
            strKeyColumn1 = lsdk.strKeyColumn1;
            strKeyColumn2 = lsdk.strKeyColumn2;
            fUniqueKeys = lsdk.fUniqueKeys;
            fAscendingOrder = lsdk.fAscendingOrder;
        }
    }
}
