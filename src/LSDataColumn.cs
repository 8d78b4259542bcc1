namespace QuasaVan.DatabaseUtilities
{
    /// <summary>
    /// Describes one column for LSDataSet.OpenTable: its name (1 to 10 characters), its type, and
    /// for strings and binaries its length, for floats its number of decimals.
    /// </summary>
    public class LSDataColumn
    {
        public string strColumnName;
        public FieldType eDataType;
        public uint uiMaxLength;
        public uint uiPrecision;
    }
}
