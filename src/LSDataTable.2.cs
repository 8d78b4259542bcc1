using System;
using System.Collections;
using System.Data;
using System.IO;

///////////////////////////////////////////////////////////////////////////////
//
// Description: Class for reading and writing cached rows of a DB file table
//
///////////////////////////////////////////////////////////////////////////////

namespace QuasaVan.DatabaseUtilities
{
    /// <summary>
    /// Permits reading and writing content from DBF database files
    /// </summary>
    public partial class LSDataTable : System.Data.DataTable, System.Collections.IEnumerable
    {
        #region "Class Fields Declarations"

        private char[] _acWhiteSpace = new char[] {' '};

        private string              strTableName;                   // Table name associated with this Table object
        private LSDataSet           DS;                             // The LSDataSet object that contains this object

        private CodeBase.Data4      D4;                             // The CodeBasse Data4 object 
        private CodeBase.Tag4info   T4;                             // The CodeBase Tag4info inverted seek index object 
        private object[]            aF4;                            // The CodeBase Field4 Objects to access columnar data

        private LSDataKey[]         aTblKeys;                       // The LSDataKey list specified in SetIndexInfo()  
        private FieldType[]         aFldTypes;                      // The column types specified in the LSDataColumn list
        private Hashtable           htDeadRows;                     // Holds LSDataRow objects whose ref count is zero
        private uint                uiDeadFirst;                    // Index of first dead row number
        private uint                uiDeadNext;                     // Index of next dead row number
        private char[]              acR4Types;                      // CodeBase Field4 object types for each column
        private uint[]              auiMaxLengths;                  // Maximum size of each column
        private uint[]              auiPrecisions;                  // Float/Double number of digits expected on right

        private string[]            astrKeyFormats;                 // Format of the string representing the key value
        private Hashtable           htNameToCol;                    // Provides column number from name string
        private Hashtable           htNameToKey;                    // Provides key number from name string
        private bool                fSchemaSet;                     // True when the column list has been imported
        private bool                fTableOpen;                     // True if the file is currently open
        private uint                uiNumCols;                      // The number of Data columns excluding internal ones

        private int                 iCacheLimit;                    // Maximum number of LSDataRow objects to retain
        private int                 iCurrIndex;                     // The index number of the currently selected index
        private ErrorCode           eLastError;                     // The last detected error condition
        private int                 iLastErrorEx;                   // The last native or CodeBase error

        private bool                fAutoFlush;                     // True when all updates and additions are forced to file

        #endregion /* Class Fields Declarations */

        #region "Constructors & Destructor"

        /// <summary>
        /// Constructor for the LSDataTable class
        /// </summary>
        /// <param name="ds">The LSDataSet the new table will be part of</param>
        /// <param name="strName">The table name to associate with the new table</param>
        public LSDataTable(LSDataSet ds, string strName) : base(strName)
        {
            DS = ds;
            strTableName = strName;
            fSchemaSet = false;
            fTableOpen = false;
            fAutoFlush = true;
            iCacheLimit = 500;

            D4 = new CodeBase.Data4();

            T4 = null;

            htDeadRows = new Hashtable(iCacheLimit);
        }

        /// <summary>
        /// Destructor for the LSDataTable class
        /// </summary>
        ~LSDataTable()
        {
            Close();
        }

        /// <summary>
        /// Creates and returns a new LSDataRow object
        /// </summary>
        /// <param name="drb">A private data management object</param>
        /// <returns>Returns a new LSDataRow object</returns>
        protected override DataRow NewRowFromBuilder(DataRowBuilder drb)
        {
            return new LSDataRow(drb);
        }

        /// <summary>
        /// Creates and returns an enumeration object for this object
        /// </summary>
        /// <returns>Returns an IEnumerator object</returns>
        public IEnumerator  GetEnumerator()
        {
            return base.Rows.GetEnumerator();
        }

        #endregion /* Constructors & Destructor */

        #region "Class Properties"

        /// <summary>
        /// Permits enabling and disabling automatic cache forced updates
        /// </summary>
        public bool AutoFlush 
        {
            get
            {
                return fAutoFlush;
            }
            set
            {
                fAutoFlush = value;
            }
        }

        /// <summary>
        /// Provides the last error code set
        /// </summary>
        public ErrorCode LastError
        {
            get
            {
                return eLastError;
            }
        }

        /// <summary>
        /// Provides the last error extended or native code
        /// </summary>
        public int LastErrorEx
        {
            get
            {
                return iLastErrorEx;
            }
        }

        /// <summary>
        /// Provides the numeber of active rows within the cache for this object
        /// </summary>
        public int ActiveRows
        {
            get
            {
                return base.Rows.Count - htDeadRows.Count;
            }
        }

        /// <summary>
        /// Set or clear the maximum number of rows to retain in cache
        /// </summary>
        public int CacheLimit
        {
            get
            {
                return iCacheLimit;
            }
            set
            {
                if (value != iCacheLimit)
                {
                    if (value < 0)
                    {
                        iCacheLimit = 0;
                    }
                    else
                    {
                        iCacheLimit = value;
                    }

                    while (base.Rows.Count > iCacheLimit &&
                        htDeadRows.Count > 0 && uiDeadFirst != uiDeadNext)
                    {
                        LSDataRow dr = (LSDataRow)htDeadRows[uiDeadFirst];

                        if (dr != null)
                        {
                            base.Rows.Remove(dr);
                            htDeadRows.Remove(uiDeadFirst);
                        }
                        uiDeadFirst++;
                    }
                }
            }
        }

        #endregion /* Class Properties */

        #region "Public Member Methods"

        public bool LockAll()
        {
            return D4.lockAll() >= 0;
        }

        /// <summary>
        /// Create a default row to be filled with the content to add or update in this Table
        /// </summary>
        /// <returns>Returns an instantiated LSDataRow object</returns>
        public LSDataRow LSNewRow()
        {
            return (LSDataRow)base.NewRow();
        }

        /// <summary>
        /// Compress the memo fields, pack the table and clear the row cache.
        /// </summary>
        /// <returns>Returns true if successful</returns>
        public bool Pack()
        {
            int iError, iITError;

            iError = D4.memoCompress();
            iITError = D4.pack();
            if (iError == 0 && iITError == 0)
            {
                Rows.Clear();
                htDeadRows.Clear();

                return true;
            }

            return false;
        }

        #region LSDataSet Connected Methods

        /// <summary>
        /// Specifies the column widths, column names, and data types of this Table object.
        /// </summary>
        /// <param name="aTblColInfo">An LSDataColumn array that completely describes the contents of the table</param>
        /// <returns>Returns true if the Column definition has been set</returns>
        internal bool SetSchema(LSDataColumn[] aTblColInfo)
        {
            if (fSchemaSet)
            {
                eLastError = ErrorCode.ecSchemaAlreadySet;
                return false;
            }

            if (aTblColInfo == null || aTblColInfo.Length == 0)
            {
                eLastError = ErrorCode.ecNoSchemaSpecified;
                return false;
            }

            Columns.Clear();
            
            uiNumCols = (uint)aTblColInfo.Length;
            aFldTypes = new FieldType[uiNumCols];
            acR4Types = new char[uiNumCols];
            auiMaxLengths = new uint[uiNumCols];
            auiPrecisions = new uint[uiNumCols];
            htNameToCol = new Hashtable((int)uiNumCols);

            bool fOKSoFar = true;
            uint ui;
            uint uiMaxLength, uiPrecision;
            char chType;
            Type dotNetType;
            LSDataColumn tblColInfo;
            System.Data.DataColumn dtCol;

            for (ui = 0; fOKSoFar && ui < uiNumCols; ui++)
            {
                tblColInfo = aTblColInfo[ui];

                if (tblColInfo == null || tblColInfo.strColumnName == null ||
                    tblColInfo.strColumnName.Length < 1 ||
                    tblColInfo.strColumnName.Length > 10)
                {
                    fOKSoFar = false;
                    break;
                }

                uiMaxLength = tblColInfo.uiMaxLength;
                uiPrecision = tblColInfo.uiPrecision;

                switch (tblColInfo.eDataType)
                {
                    case FieldType.ftBool:
                        uiMaxLength = 1;
                        chType = 'L';
                        dotNetType = typeof(bool);
                        break;

                    case FieldType.ftString:
                        if (uiMaxLength <= 254)
                        {
                            chType = 'C';
                        }
                        else
                        {
                            chType = 'M';
                        }
                        dotNetType = typeof(string);
                        break;

                    case FieldType.ftInt:
                        uiMaxLength = 12;
                        chType = 'N';
                        dotNetType = typeof(int);
                         break;

                    case FieldType.ftUInt:
                        uiMaxLength = 10;
                        chType = 'N';
                        dotNetType = typeof(uint);
                        break;

                    case FieldType.ftLong:
                        uiMaxLength = 20;
                        chType = 'N';
                        dotNetType = typeof(long);
                        break;

                    case FieldType.ftULong:
                        uiMaxLength = 20;
                        chType = 'N';
                        dotNetType = typeof(ulong);
                        break;

                    case FieldType.ftFloat:
                        uiMaxLength = 20;
                        chType = 'F';
                        dotNetType = typeof(float);
                        break;

                    case FieldType.ftDouble:
                        uiMaxLength = 8;
                        chType = 'B';
                        dotNetType = typeof(double);
                        break;

                    case FieldType.ftDateTime:
                        uiMaxLength = 8;
                        chType = 'T';
                        dotNetType = typeof(DateTime);
                        break;

                    case FieldType.ftBinary:
                        if (uiMaxLength <= 254)
                        {
                            chType = 'Z';
                        }
                        else
                        {
                            chType = 'X';
                        }
                        dotNetType = typeof(byte[]);
                        break;

                    case FieldType.ftStringW:
                        uiMaxLength *= 2;
                        if (uiMaxLength <= 254)
                        {
                            chType = 'W';
                        }
                        else
                        {
                            chType = 'X';
                        }
                        dotNetType = typeof(string);
                        break;

                    default:
                        fOKSoFar = false;
                        chType = ' ';
                        dotNetType = typeof(string);
                        break;
                }

                if (fOKSoFar)
                {
                    dtCol = new System.Data.DataColumn(tblColInfo.strColumnName,
                        dotNetType);
                    this.Columns.Add(dtCol);
                    htNameToCol.Add(tblColInfo.strColumnName, ui);
                    auiMaxLengths[ui] = uiMaxLength;
                    auiPrecisions[ui] = uiPrecision;
                    aFldTypes[ui] = tblColInfo.eDataType;
                    acR4Types[ui] = chType;
                }
            }

            if (fOKSoFar) 
            {
                // Add a last column to hold record number
                DataColumn dtcol = new DataColumn("_RECORDNUM_", typeof(int));
                dtcol.ReadOnly = true;
                this.Columns.Add(dtcol);
            }
            else
            {
                eLastError = ErrorCode.ecInvalidDataTypeInSchema;
            }

            fSchemaSet = fOKSoFar;
            return fSchemaSet;
        }

        /// <summary>
        /// Provide the indexing information to build indexing keys and/or to build 
        /// the indexing content for the table.
        /// </summary>
        /// <param name="aTblKeyInfo">A list of LSDataKey structures describing the index names and data contained in the key fields</param>
        /// <returns>Returns true if the index information has been accepted</returns>
        internal bool SetIndexInfo(LSDataKey[] aTblKeyInfo)
        {
            if (!fSchemaSet)
            {
                eLastError = ErrorCode.ecSchemaNotSet;
                return false;
            }

            if (fTableOpen)
            {
                eLastError = ErrorCode.ecTableAlreadyOpen;
                return false;
            }

            if (T4 != null)
            {
                eLastError = ErrorCode.ecIndexInfoAlreadySet;
                return false;
            }

            if (aTblKeyInfo == null || aTblKeyInfo.Length == 0)
            {
                return true;
            }

            T4 = new CodeBase.Tag4info(DS.C4);

            uint uiKey = 0;

            int iNumKeys = aTblKeyInfo.Length;
            aTblKeys = new LSDataKey[iNumKeys];
            astrKeyFormats = new string[iNumKeys];
            htNameToKey = new Hashtable(iNumKeys);

            if (T4 == null || aTblKeys == null || astrKeyFormats == null
                || htNameToKey == null) 
            {
                // Allocation failed
                T4 = null;
                aTblKeys = null;
                astrKeyFormats = null;
                htNameToKey = null;
                eLastError = ErrorCode.ecAllocIndexInfoFailed;
                return false;
            }

            while (uiKey < iNumKeys)
            {
                uint uiColNum, uiMaxLength;
                string strKeyExpr, strKeyFormat;
                short sFlags;
                ushort usDescending;

                int iError;

                LSDataKey tblKeyInfo = aTblKeyInfo[uiKey];

                if (tblKeyInfo.strKeyName == null ||
                    tblKeyInfo.strKeyName.Length == 0 ||
                    tblKeyInfo.strKeyName.Length > 10 ||
                    tblKeyInfo.strKeyColumn1 == null ||
                    htNameToCol[tblKeyInfo.strKeyColumn1] == null)
                {
                    // Schema Info error
                    T4 = null;
                    aTblKeys = null;
                    astrKeyFormats = null;
                    htNameToKey = null;
                    eLastError = ErrorCode.ecInvalidKey1InfoSpecified;
                    return false;
                }

                uiColNum = (uint)htNameToCol[tblKeyInfo.strKeyColumn1];
                DataColumn dtCol = (DataColumn)base.Columns[(int)uiColNum];
                uiMaxLength = auiMaxLengths[uiColNum];
                if (uiMaxLength > 254)
                {
                    // Invalid Schema Info
                    T4 = null;
                    aTblKeys = null;
                    astrKeyFormats = null;
                    htNameToKey = null;
                    eLastError = ErrorCode.ecInvalidKey1FieldSpecified;
                    return false;
                }

                char chType = acR4Types[uiColNum];

                if (chType == 'B' || chType == 'F')
                {
                    strKeyFormat = "{0," + uiMaxLength.ToString() + ":F" +
                        auiPrecisions[uiColNum].ToString() + "}";
                }
                else if (chType == 'N')
                {
                    strKeyFormat = "{0," + uiMaxLength.ToString() + ":D}";
                }
                else if (chType == 'W')
                {
                    strKeyFormat = "{0}";
                }
                else
                {
                    strKeyFormat = "{0,-" + uiMaxLength.ToString() + "}";
                }
        
                strKeyExpr = tblKeyInfo.strKeyColumn1;
                if (tblKeyInfo.strKeyColumn2 != null && tblKeyInfo.strKeyColumn2.Length > 0)
                {

                    if (htNameToCol[tblKeyInfo.strKeyColumn2] == null)
                    {
                        // Invalid index info
                        T4 = null;
                        aTblKeys = null;
                        astrKeyFormats = null;
                        htNameToKey = null;
                        eLastError = ErrorCode.ecInvalidKey2InfoSpecified;
                        return false;
                    }

                    uiColNum = (uint)htNameToCol[tblKeyInfo.strKeyColumn2];
                    dtCol = (DataColumn)base.Columns[(int)uiColNum];
                    uiMaxLength = auiMaxLengths[uiColNum];
                    if (uiMaxLength > 254)
                    {
                        // Invalid schema info
                        T4 = null;
                        aTblKeys = null;
                        astrKeyFormats = null;
                        htNameToKey = null;
                        eLastError = ErrorCode.ecInvalidKey2FieldSpecified;
                        return false;
                    }

                    strKeyExpr += " + " + tblKeyInfo.strKeyColumn2;

                    chType = acR4Types[uiColNum];

                    if (chType == 'B' || chType == 'F')
                    {
                        strKeyFormat = strKeyFormat + "{1," + uiMaxLength.ToString() + ":F" +
                            auiPrecisions[uiColNum].ToString() + "}";
                    }
                    else if (chType == 'N')
                    {
                        strKeyFormat = strKeyFormat + "{1," + uiMaxLength.ToString() + ":D}";
                    }
                    else if (chType == 'W')
                    {
                        strKeyFormat = strKeyFormat + "{1}";
                    }
                    else
                    {
                        strKeyFormat = strKeyFormat + "{1,-" + uiMaxLength.ToString() + "}";
                    }
                }

                // Push the keyvalues onto the lists of keynames and objects
                htNameToKey.Add(tblKeyInfo.strKeyName, (int)uiKey);
                aTblKeys[uiKey] = new LSDataKey(tblKeyInfo);
                astrKeyFormats[uiKey] = strKeyFormat;

                // Add the index tag to the index info object
                sFlags = (tblKeyInfo.fUniqueKeys? (short)20 : (short)0);
                usDescending = (tblKeyInfo.fAscendingOrder? (ushort)0 : (ushort)10);
                iError = T4.add(tblKeyInfo.strKeyName, strKeyExpr, null, sFlags, usDescending);
                if (iError != 0)
                {
                    T4 = null;
                    aTblKeys = null;
                    astrKeyFormats = null;
                    htNameToKey = null;
                    iLastErrorEx = iError;
                    eLastError = ErrorCode.ecAddIndexInfoFailed;
                    return false;
                }

                uiKey++;
            }

            return true;
        }

        /// <summary>
        /// Releases any locks on a data file and any locks obtained within a database transaction
        /// </summary>
        /// <returns>Returns true if all locks are successfully released</returns>
        public bool Unlock()
        {
            return D4.unlock() >= 0;
        }

        #endregion /* LSDataSet Connected Methods */

        #region DBF File Open/Close Methods

        /// <summary>
        /// Open the table to allow read, append and update access to the data within the table.
        /// </summary>
        /// <param name="fCreate">Create the table if it does not exist true/false</param>
        /// <returns>Returns true if the open or create operation is successful and false otherwise</returns>
        public bool Open(bool fCreate)
        {
            if (fTableOpen)
            {
                return true;   // Don't worry if its already open
            }

            if (strTableName == null || strTableName == "")
            {
                eLastError = ErrorCode.ecNoTableNameSpecified;
                return false;
            }

            if (!fSchemaSet)
            {
                eLastError = ErrorCode.ecNoSchemaSpecified;
                return false;
            }

            if (!File.Exists(strTableName))
            {
                if (!fCreate)
                {
                    eLastError = ErrorCode.ecTableDoesNotExist;
                    return false;
                }

                // Create the file based on the Columns information in the DataTable object
                CodeBase.Field4info F4 = new CodeBase.Field4info(ref DS.C4);

                uint ui = 0;
                while (ui < uiNumCols)
                {
                    DataColumn dtCol = (DataColumn)base.Columns[(int)ui];

                    F4.add(dtCol.ColumnName, acR4Types[ui], (int)auiMaxLengths[ui],
                        (int)(auiPrecisions[ui]), (ushort)0);

                    ui++;
                }

                int iError;

                DS.C4.errorCode = CodeBase.Consts.e4success;
                iError = D4.create(ref DS.C4, strTableName, ref F4, ref T4);
                if (iError != 0)
                {
                    iLastErrorEx = iError;
                    eLastError = ErrorCode.ecCreateTableFileFailed;
                    return false;
                }
            }
            else
            {
                int iError;

                DS.C4.errorCode = CodeBase.Consts.e4success;
                iError = D4.open(ref DS.C4, strTableName);
                if (iError != 0)
                {
                    iLastErrorEx = iError;
                    eLastError = ErrorCode.ecOpenTableFileFailed;
                    return false;
                }

                T4 = new CodeBase.Tag4info(D4);
            }

            // Create the field list points to reference the DBF field contents
            aF4 = new object[uiNumCols];
            
            uint uiColIndex = 0;
            while (uiColIndex < uiNumCols)
            {
                DataColumn DC = (DataColumn)base.Columns[(int)uiColIndex];

                CodeBase.Field4 F4;

                if (auiMaxLengths[uiColIndex] > 254)
                {
                    CodeBase.Field4memo F4memo;
                
                    F4memo = new CodeBase.Field4memo(D4, DC.ColumnName);

                    aF4[uiColIndex] = F4memo;
                }
                else
                {
                    F4 = new CodeBase.Field4(D4, DC.ColumnName);
                
                    if (F4.fld() == 0 || F4.len() != auiMaxLengths[uiColIndex])
                    {
                        DS.C4.errorCode = CodeBase.Consts.e4success;
                        D4.close();
                        eLastError = ErrorCode.ecSchemaMismatch;
                        return false;
                    }

                    aF4[uiColIndex] = F4;
                }
                uiColIndex++;
            }

            DS.C4.errorCode = CodeBase.Consts.e4success;

            iCurrIndex = -2;        // Forces selection of the requested or -1 index
            if (aTblKeys != null && aTblKeys.Length > 0)
            {
                SelectIndex(0);    // Defaults to selecting the first Finding index
            }
            else
            {
                SelectIndex(-1);   // Defaults to selection of the record number index
            }

            fTableOpen = true;

            return true;
        }

        #endregion /* DBF File Open/Close Methods */

        #region DBF Read, Seek, Remove Methods

        /// <summary>
        /// Close the Table and remove all cached rows from RAM
        /// </summary>
        public void Close()
        {
            lock(D4)
            {
                if (fTableOpen)
                {
                    fTableOpen = false;
                    
                    DS.C4.errorCode = CodeBase.Consts.e4success;
                    D4.close();
                    
                    Rows.Clear();
                    htDeadRows.Clear();
                    uiDeadFirst = 0;
                    uiDeadNext = 0;
                }
            }
        }

        #region Local Removal and Release Functions

        private void AddRowToCache(LSDataRow dr)
        {
            dr[(int)uiNumCols] = D4.recNo();
            dr.iRefCount++;
            Rows.Add(dr);
            dr.AcceptChanges();

            // Remove the dead rows when the cachelimit is exceeded
            if (Rows.Count > iCacheLimit)
            {
                while (htDeadRows.Count > 0 && uiDeadFirst != uiDeadNext)
                {
                    LSDataRow tstDr = (LSDataRow)htDeadRows[uiDeadFirst];

                    if (tstDr != null)
                    {
                        Rows.Remove(tstDr);
                        htDeadRows.Remove(uiDeadFirst);
                    }
                    uiDeadFirst++;
                }
            }
        }

        private void FillRow(LSDataRow dr)
        {
            dr.RecordNum = D4.recNo();
            dr.fDeleted = (D4.deleted() != 0);

            for (uint ui = 0; ui < uiNumCols; ui++)
            {
                switch (aFldTypes[ui])
                {
                    case FieldType.ftBool:
                        bool boolValue;
                        GetField(ui, out boolValue);
                        dr[(int)ui] = boolValue;
                        break;

                    case FieldType.ftString:
                        string strValue;
                        GetField(ui, out strValue);
                        dr[(int)ui] = strValue;
                        break;

                    case FieldType.ftInt:
                        int intValue;
                        GetField(ui, out intValue);
                        dr[(int)ui] = intValue;
                        break;

                    case FieldType.ftUInt:
                        uint uintValue;
                        GetField(ui, out uintValue);
                        dr[(int)ui] = uintValue;
                        break;

                    case FieldType.ftLong:
                        long longValue;
                        GetField(ui, out longValue);
                        dr[(int)ui] = longValue;
                        break;

                    case FieldType.ftULong:
                        ulong ulongValue;
                        GetField(ui, out ulongValue);
                        dr[(int)ui] = ulongValue;
                        break;

                    case FieldType.ftFloat:
                        float floatValue;
                        GetField(ui, out floatValue);
                        dr[(int)ui] = floatValue;
                        break;

                    case FieldType.ftDouble:
                        double doubleValue;
                        GetField(ui, out doubleValue);
                        dr[(int)ui] = doubleValue;
                        break;

                    case FieldType.ftDateTime:
                        DateTime dtValue;
                        GetField(ui, out dtValue);
                        dr[(int)ui] = dtValue;
                        break;

                    case FieldType.ftBinary:
                        byte[] byteValue;
                        GetField(ui, out byteValue);
                        dr[(int)ui] = byteValue;
                        break;

                    case FieldType.ftStringW:
                        GetFieldW(ui, out strValue);
                        dr[(int)ui] = strValue;
                        break;

                    default:
                        GetField(ui, out strValue);
                        dr[(int)ui] = strValue;
                        break;

                }
            }

            AddRowToCache(dr);
        }

        private void GetFieldsFromRow(LSDataRow dr)
        {
            for (uint ui = 0; ui < uiNumCols; ui++)
            {
                switch (aFldTypes[ui])
                {
                    case FieldType.ftBool:
                        SetField(ui, (bool)dr[(int)ui]);
                        break;

                    case FieldType.ftString:
                        SetField(ui, (string)dr[(int)ui]);
                        break;

                    case FieldType.ftInt:
                        SetField(ui, (int)dr[(int)ui]);
                        break;

                    case FieldType.ftUInt:
                        SetField(ui, (uint)dr[(int)ui]);
                        break;

                    case FieldType.ftLong:
                        SetField(ui, (long)dr[(int)ui]);
                        break;

                    case FieldType.ftULong:
                        SetField(ui, (ulong)dr[(int)ui]);
                        break;

                    case FieldType.ftFloat:
                        SetField(ui, (float)dr[(int)ui]);
                        break;

                    case FieldType.ftDouble:
                        SetField(ui, (double)dr[(int)ui]);
                        break;

                    case FieldType.ftDateTime:
                        DateTime dt = (DateTime)dr[(int)ui];
                        SetField(ui, dt);
                        break;

                    case FieldType.ftBinary:
                        SetField(ui, (byte[])dr[(int)ui]);
                        break;

                    case FieldType.ftStringW:
                        SetFieldW(ui, (string)dr[(int)ui]);
                        break;

                    default:
                        SetField(ui, (string)dr[(int)ui]);
                        break;
                }
            }
        }

        #endregion /* Local Removal and Release Functions */

        /// <summary>
        /// Obtain the total count of records in the DBF file
        /// </summary>
        public int NumRecords
        {
            get
            {
                int iRecCount;

                lock(D4)
                {
                    if (fTableOpen)
                    {
                        iRecCount = D4.recCount();
                    }
                    else
                    {
                        iRecCount = 0;
                    }
                }
                return iRecCount;
            }
        }

        /// <summary>
        /// Select the index to use between index number -1 and (number of indexes - 1)
        /// </summary>
        /// <param name="iKeyNum">Index number between -1 and (number of indexes - 1)</param>
        /// <returns>Returns true if the selection was successfully accepted without error</returns>
        public bool SelectIndex(int iKeyNum)
        {
            // Re-create the primary key DataTable object references
            if (iCurrIndex != iKeyNum)
            {
                lock(D4)
                {
                    DS.C4.errorCode = CodeBase.Consts.e4success;
                    if (iKeyNum == -1)
                    {
                        D4.select();
                    }
                    else
                    {
                        if (T4 == null || iKeyNum < 0 || iKeyNum >= aTblKeys.Length)
                        {
                            eLastError = ErrorCode.ecSpecifiedKeyDoesNotExist;
                            return false;
                        }

                        LSDataKey tblKeyInfo = aTblKeys[iKeyNum];

                        D4.select(tblKeyInfo.strKeyName);
                    }

                    int iError = DS.C4.errorCode;
                    if (iError != CodeBase.Consts.e4success)
                    {
                        eLastError = ErrorCode.ecUnableToSelectIndex;
                        return false;
                    }

                    iCurrIndex = iKeyNum;

                    DataColumn[] aDCPrimaryKey;
                    if (iKeyNum < 0)
                    {
                        aDCPrimaryKey = new DataColumn[1];
                        aDCPrimaryKey[0] = (DataColumn)base.Columns[(int)uiNumCols]; // Default Record Number Index
                    }
                    else
                    {
                        LSDataKey tblKeyInfo = aTblKeys[iKeyNum];

                        if (tblKeyInfo.strKeyColumn2 == null)
                        {
                            if (tblKeyInfo.fUniqueKeys)
                            {
                                aDCPrimaryKey = new DataColumn[1];
                            }
                            else
                            {
                                aDCPrimaryKey = new DataColumn[2];
                                aDCPrimaryKey[1] = (DataColumn)base.Columns[(int)uiNumCols]; // Default Rec Num Index
                            }
                        }
                        else
                        {
                            if (tblKeyInfo.fUniqueKeys)
                            {
                                aDCPrimaryKey = new DataColumn[2];
                            }
                            else
                            {
                                aDCPrimaryKey = new DataColumn[3];
                                aDCPrimaryKey[2] = (DataColumn)base.Columns[(int)uiNumCols]; // Default Rec Num Index
                            }
                            aDCPrimaryKey[1] = (DataColumn)base.Columns[tblKeyInfo.strKeyColumn2];
                        }
                        aDCPrimaryKey[0] = (DataColumn)base.Columns[tblKeyInfo.strKeyColumn1];
                    }
                    base.PrimaryKey = aDCPrimaryKey;
                }
            }

            return true;
        }

        /// <summary>
        /// Locate a specific record by its record number in the DBF file
        /// </summary>
        /// <param name="iRecordNum">The record number (greater than zero) of the record to locate</param>
        /// <param name="dr">Returned LSDataRow object of the matching record if the row is found</param>
        /// <returns>Returns true if the specified record is found and has been returned in -dr-</returns>
        public bool ReadRecordByNumber(int iRecordNum, out LSDataRow dr)
        {
            dr = null;
            lock(D4)
            {
                if (!fTableOpen)
                {
                    eLastError = ErrorCode.ecTableNotOpen;
                    return false;
                }

                if (iCurrIndex >= 0)
                {
                    eLastError = ErrorCode.ecIndexSelected;
                    return false;
                }

                if (iRecordNum <= 0)
                {
                    eLastError = ErrorCode.ecInvalidRecordNumber;
                    return false;
                }

                // Determine whether the record is already loaded into cache
                object[] aPK = new object[1];
                aPK[0] = iRecordNum;
                dr = (LSDataRow)base.Rows.Find(aPK);

                if (dr != null)
                {
                    LSDataRow dr1 = dr;
                    if ((dr1.iRefCount = dr1.iRefCount + 1) == 1)  // Increment its ref count
                    {
                        // Remove it from the dead row list
                        htDeadRows.Remove(dr.uiDeadRowIndex);

                        if (dr.uiDeadRowIndex == uiDeadFirst)
                        {
                            uiDeadFirst++;
                        }
                        else if (dr.uiDeadRowIndex == uiDeadNext - 1)
                        {
                            uiDeadNext--;
                        }
                    }
                    return true;
                }

                // There is no LSDataRow object in memory so create one and fill it with matching record contents
                int iError;
                DS.C4.errorCode = CodeBase.Consts.e4success;
                iError = D4.go(iRecordNum);

                if (iError == CodeBase.Consts.e4success)
                {
                    dr = LSNewRow();

                    // Pull in all the fields of the file into LSDataRow
                    FillRow(dr);

                    return true;
                }
                else
                {
                    eLastError = ErrorCode.ecRecordNotFound;
                    iLastErrorEx = iError;
                }
            }

            return false;
        }

        /// <summary>
        /// Locate a single value referenced by a key as long as the key refers to a one to one link between
        /// the data in the DBF file and the index key given
        /// </summary>
        /// <param name="KeyPart1">First part of a key whose data refers directly to a record in file</param>
        /// <param name="dr">Returned LSDataRow object of the row matching KeyPart1</param>
        /// <returns>Returns true if the required record is found and has been returned in -dr-</returns>
        public bool ReadRecordByKey(object KeyPart1, out LSDataRow dr)
        {
            return ReadRecordByKey(KeyPart1, null, out dr);
        }

        /// <summary>
        /// Locate a single record referenced by a complex key as long as the key refers to a one to one link between
        /// the data in the DBF file and the two parts of an index key given
        /// </summary>
        /// <param name="KeyPart1">First part of a key whose data refers directly to a record in file</param>
        /// <param name="KeyPart2">Second part of a key whose data refers directly to a record in file</param>
        /// <param name="dr">Returned LSDataRow object of the row matching KeyPart1 KeyPart 2</param>
        /// <returns>Returns true if the required record is found and has been returned in -dr-</returns>
        public bool ReadRecordByKey(object KeyPart1, object KeyPart2, out LSDataRow dr)
        {
            dr = null;
            lock (D4)
            {
                if (!fTableOpen)
                {
                    eLastError = ErrorCode.ecTableNotOpen;
                    return false;
                }

                if (iCurrIndex < 0)
                {
                    eLastError = ErrorCode.ecNoIndexSelected;
                    return false;
                }

                if (KeyPart1 == null)
                {
                    eLastError = ErrorCode.ecNoKeyValueSpecified;
                    return false;
                }

                // Determine whether the record is already loaded into cache
                object[] aPK;
                if (KeyPart2 == null)
                {
                    aPK = new object[1];
                }
                else
                {
                    aPK = new object[2];
                    aPK[1] = KeyPart2;
                }
                aPK[0] = KeyPart1;
                dr = (LSDataRow)base.Rows.Find(aPK);

                if (dr != null)
                {
                    LSDataRow dr1 = dr;
                    if ((dr1.iRefCount = dr1.iRefCount + 1) == 1)  // Increment its ref count
                    {
                        // Remove it from the dead row list
                        htDeadRows.Remove(dr.uiDeadRowIndex);

                        if (dr.uiDeadRowIndex == uiDeadFirst)
                        {
                            uiDeadFirst++;
                        }
                        else if (dr.uiDeadRowIndex == uiDeadNext - 1)
                        {
                            uiDeadNext--;
                        }
                    }
                    return true;
                }

                // There is no LSDataRow object in memory so create one and fill it with matching record contents
                int iError;
                string strKey;

                if (KeyPart2 != null)
                {
                    strKey = String.Format(astrKeyFormats[iCurrIndex], KeyPart1, KeyPart2);
                }
                else
                {
                    strKey = String.Format(astrKeyFormats[iCurrIndex], KeyPart1);
                }

                DS.C4.errorCode = CodeBase.Consts.e4success;
                if (acR4Types[iCurrIndex] == 'W') // Key contains wide string
                {
                    char[] EOS = new char[auiMaxLengths[iCurrIndex] >> 1];
                    strKey += new string(EOS);

                    iError = D4.seek(strKey, (short)(auiMaxLengths[iCurrIndex]));
                }
                else if (acR4Types[iCurrIndex] == 'B') // Key contains fixed double
                {
                    iError = D4.seek((double)KeyPart1);
                }
                else // Key is string, fixed or uint32 = assigned as such
                {
                    iError = D4.seek(strKey);
                }

                if (iError == CodeBase.Consts.e4success)
                {
                    dr = LSNewRow();

                    // Pull in all the fields of the file into LSDataRow
                    FillRow(dr);

                    return true;
                }
                else
                {
                    iLastErrorEx = iError;
                    eLastError = ErrorCode.ecRecordNotFound;
                }
            }
            return false;
        }

        #endregion /* DBF Read, Seek, Remove Methods */

        #region DBF Remove EOT, Append, Update Methods

        /// <summary>
        /// Force immediate commit of all pending record add, update or delete requests to the DBF file
        /// </summary>
        /// <returns>Returns true if the commit is successful</returns>
        public bool Flush()
        {
            int iError;

            lock (D4)
            {
                if (!fTableOpen)
                {
                    eLastError = ErrorCode.ecTableNotOpen;
                    return false;
                }

                DS.C4.errorCode = CodeBase.Consts.e4success;
                iError = D4.flush();
                if (iError != CodeBase.Consts.e4success)
                {
                    eLastError = ErrorCode.ecWriteRecordFailed;
                    iLastErrorEx = iError;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Create a new record with no content and specify how to append it to the file if commited
        /// </summary>
        /// <param name="dr">The new LSDataRow object that can be used to populate and commit contents to the file</param>
        /// <returns>Returns true if the new row is assigned to -dr-</returns>
        public bool NewRecord(out LSDataRow dr)
        {
            if (!fTableOpen)
            {
                dr = null;
                eLastError = ErrorCode.ecTableNotOpen;
                return false;
            }

            dr = LSNewRow();
            return true;
        }

        /// <summary>
        /// Write a modified or newly added LSDataRow object to the file
        /// </summary>
        /// <param name="dr">The updated LSDAtaRow object</param>
        /// <returns>Returns true if the content was successfully updated on file</returns>
        public bool WriteRecord(LSDataRow dr)
        {
            int iError = CodeBase.Consts.e4success;

            bool fOK = false;

            lock(D4)
            {
                if (!fTableOpen)
                {
                    eLastError = ErrorCode.ecTableNotOpen;
                    return false;
                }

                // Determine if this is an update
                if (dr.RowState == DataRowState.Modified)
                {
                    DS.C4.errorCode = CodeBase.Consts.e4success;
                    iError = D4.go(dr.RecordNum);
                    if (iError == CodeBase.Consts.e4success)
                    {
                        GetFieldsFromRow(dr);

                        DS.C4.errorCode = CodeBase.Consts.e4success;
                        if (fAutoFlush)
                        {
                            iError = D4.flush();
                        }
                        else
                        {
                            iError = D4.write();
                        }
                        if (iError == CodeBase.Consts.e4success)
                        {
                            fOK = true;
                        }
                        else
                        {
                            iLastErrorEx = iError;
                            eLastError = ErrorCode.ecWriteRecordFailed;
                        }
                    }
                    else
                    {
                        iLastErrorEx = iError;
                       eLastError = ErrorCode.ecRecordMissing;
                    }
                }
                else if (dr.RowState == DataRowState.Added)
                {
                    DS.C4.errorCode = CodeBase.Consts.e4success;
                    iError = D4.appendStart();
                    if (iError == CodeBase.Consts.e4success)
                    {
                        DS.C4.errorCode = CodeBase.Consts.e4success;
                        D4.blank();

                        DS.C4.errorCode = CodeBase.Consts.e4success;
                        D4.recall();

                        GetFieldsFromRow(dr);

                        DS.C4.errorCode = CodeBase.Consts.e4success;
                        iError = D4.append();
                        if (iError == CodeBase.Consts.e4success)
                        {
                            DS.C4.errorCode = CodeBase.Consts.e4success;
                            if (fAutoFlush)
                            {
                                iError = D4.flush();
                            }
                            else
                            {
                                iError = D4.write();
                            }
                            if (iError == CodeBase.Consts.e4success)
                            {
                                // Update the LSDataRow to reflect the record number added
                                dr.RecordNum = D4.recNo();

                                // Add the row into the cache
                                AddRowToCache(dr);
                                
                                fOK = true;
                            }
                            else
                            {
                                iLastErrorEx = iError;
                                eLastError = ErrorCode.ecWriteRecordFailed;
                            }
                        }
                        else
                        {
                            iLastErrorEx = iError;
                            eLastError = ErrorCode.ecAppendRecordFailed;
                        }
                    }
                    else
                    {
                        iLastErrorEx = iError;
                        eLastError = ErrorCode.ecLockTableFailed;
                    }
                }
            }
            return fOK;
        }

        /// <summary>
        /// Immediately remove a record from the DBF file without resetting the RecordNum in the LSDataRow object
        /// </summary>
        /// <param name="dr">The LSDataRow object of the record to remove</param>
        /// <returns>Returns true if the record is removed</returns>
        public bool DeleteRecord(LSDataRow dr)
        {
            bool fOK = false;
            int iError;

            lock(D4)
            {
                if (dr.iRefCount > 1)
                {
                    eLastError = ErrorCode.ecRecordInUse;
                    return false;
                }

                if (dr.RowState == DataRowState.Added)
                {
                    eLastError = ErrorCode.ecRecordNeverAdded;
                    return false;
                }

                DS.C4.errorCode = CodeBase.Consts.e4success;
                iError = D4.go(dr.RecordNum);
                if (iError == CodeBase.Consts.e4success)
                {
                    DS.C4.errorCode = CodeBase.Consts.e4success;
                    D4.deleteRec();

                    DS.C4.errorCode = CodeBase.Consts.e4success;
                    if (fAutoFlush)
                    {
                        iError = D4.flush();
                    }
                    else
                    {
                        iError = D4.write();
                    }

                    // Remove it from the collection
                    if (iError == CodeBase.Consts.e4success)
                    {
                        dr.fDeleted = true;
                        ReleaseRecord(dr);
                        fOK = true;
                    }
                    else
                    {
                        iLastErrorEx = iError;
                        eLastError = ErrorCode.ecWriteRecordFailed;
                    }
                }
                else
                {
                    iLastErrorEx = iError;
                    eLastError = ErrorCode.ecRecordMissing;
                }
            }

            return fOK;
        }

        /// <summary>
        /// Decrements the reference count for a reference LSDataRow object obtained by ReadRecordByNumber()
        /// or ReadRecordByKey() and removes the reference from cache if its reference ct reaches zero and 
        /// the cache limit is exceeded
        /// </summary>
        /// <param name="dr">The LSDataRow object whose ref count is to to decremented</param>
        /// <returns>The updated reference count (zero if object discarded from cache)</returns>
        public int ReleaseRecord(LSDataRow dr)
        {
            lock(D4)
            {
                if (dr.iRefCount > 0)
                {
                    if (--dr.iRefCount == 0)
                    {
                        // Is it time to to discard everything or just this row
                        if (Rows.Count > iCacheLimit)
                        {
                            Rows.Remove(dr);
                        }
                        else
                        {
                            // Hold back for future disposal rather than disposing right now
                            htDeadRows.Add(uiDeadNext, dr);
                            dr.uiDeadRowIndex = uiDeadNext++;
                        }
                    }
                }
            }

            return dr.iRefCount;
        }

        #endregion /* DBF Remove EOT, Append, Update Methods */

        #region DBF Field Text/Value Conversion Methods
        
        private bool GetField(uint uiColNum, out bool fValue)
        {
            string str = ((CodeBase.Field4)aF4[uiColNum]).str();
            if (str == "F" || str == "N" || str == "0")
            {
                fValue = false;
            }
            else 
            {
                fValue = true;
            }

            return true;
        }

        private bool GetField(uint uiColNum, out string strValue)
        {
            if (auiMaxLengths[uiColNum] > 254)
            {
                strValue = ((CodeBase.Field4memo)aF4[uiColNum]).str();
                return true;
            }
            else
            {
                strValue = ((CodeBase.Field4)aF4[uiColNum]).str().TrimEnd(_acWhiteSpace);
                return true;
            }
        }

        private bool GetField(uint uiColNum, out int iValue)
        {
            iValue = ((CodeBase.Field4)aF4[uiColNum]).getInt();

            return true;
        }

        private bool GetField(uint uiColNum, out uint uiValue)
        {
            uiValue =(uint)(((CodeBase.Field4)aF4[uiColNum]).getInt());

            return true;
        }

        private bool GetField(uint uiColNum, out long lValue)
        {
            lValue = ((CodeBase.Field4)aF4[uiColNum]).getInt();

            return true;
        }

        private bool GetField(uint uiColNum, out ulong ulValue)
        {
            ulValue = (ulong)(((CodeBase.Field4)aF4[uiColNum]).getInt());

            return true;
        }

        private bool GetField(uint uiColNum, out float flValue)
        {
            flValue = (float)(((CodeBase.Field4)aF4[uiColNum]).getDouble());

            return true;
        }

        private bool GetField(uint uiColNum, out double dblValue)
        {
            dblValue = ((CodeBase.Field4)aF4[uiColNum]).getDouble();

            return true;
        }

        private bool GetField(uint uiColNum, out byte[] abValue)
        {
            uint uiMaxLength;

            uiMaxLength = auiMaxLengths[uiColNum];

            if (uiMaxLength > 254)
            {
                uiMaxLength = ((CodeBase.Field4memo)aF4[uiColNum]).len();
                abValue = new byte[uiMaxLength];
                if (abValue != null && uiMaxLength == 
                   ((CodeBase.Field4memo)aF4[uiColNum]).bytes(abValue, uiMaxLength))
                {
                    return true;
                }
            }
            else
            {
                abValue = new byte[uiMaxLength];
                if (abValue != null)
                {
                    (((CodeBase.Field4)aF4[uiColNum])).bytes(abValue, (int)uiMaxLength);
                    return true;
                }
            }
            return false;
        }

        private bool GetFieldW(uint uiColNum, out string strValue)
        {
            if (auiMaxLengths[uiColNum] > 254)
            {
                strValue = ((CodeBase.Field4memo)aF4[uiColNum]).str();
                return true;
            }
            else
            {
                strValue = ((CodeBase.Field4)aF4[uiColNum]).str().TrimEnd(_acWhiteSpace);
                return true;
            }
        }

        private bool SetField(uint uiColNum, bool fValue)
        {
            if (fTableOpen && uiColNum < uiNumCols && 
                auiMaxLengths[uiColNum] == 1)
            {
                if (fValue) 
                {
                    ((CodeBase.Field4)aF4[uiColNum]).assign("T");
                }
                else
                {
                    ((CodeBase.Field4)aF4[uiColNum]).assign("F");
                }
                return true;
            }
            return false;
        }

        private bool SetField(uint uiColNum, string strValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] > 254)
                {
                    ((CodeBase.Field4memo)aF4[uiColNum]).assign(strValue);
                }
                else
                {
                    ((CodeBase.Field4)aF4[uiColNum]).assign(strValue);
                }
                return true;
            }
            return false;

        }

        private bool SetField(uint uiColNum, int iValue)
        {
            if (fTableOpen && uiColNum < uiNumCols &&
                auiMaxLengths[uiColNum] == 12)
            {
                ((CodeBase.Field4)aF4[uiColNum]).assignInt(iValue);
                return true;
            }
            return false;
        }

        private bool SetField(uint uiColNum, uint uiValue)
        {
            if (fTableOpen && uiColNum < uiNumCols &&
                auiMaxLengths[uiColNum] == 10)
            {
                ((CodeBase.Field4)aF4[uiColNum]).assignInt((int)uiValue);
                return true;
            }
            return false;
        }

        private bool SetField(uint uiColNum, long lValue)
        {
            if (fTableOpen && uiColNum < uiNumCols &&
                auiMaxLengths[uiColNum] == 20)
            {
                ((CodeBase.Field4)aF4[uiColNum]).assignInt((int)lValue);
                return true;
            }
            return false;
        }

        private bool SetField(uint uiColNum, ulong ulValue)
        {
            if (fTableOpen && uiColNum < uiNumCols &&
                auiMaxLengths[uiColNum] == 20)
            {
                ((CodeBase.Field4)aF4[uiColNum]).assignInt((int)ulValue);
                return true;
            }
            return false;
        }

        private bool SetField(uint uiColNum, float flValue)
        {
            if (fTableOpen && uiColNum < uiNumCols &&
                auiMaxLengths[uiColNum] == 20)
            {
                ((CodeBase.Field4)aF4[uiColNum]).assignDouble(flValue);
                return true;
            }
            return false;
        }

        private bool SetField(uint uiColNum, double dblValue)
        {
            if (fTableOpen && uiColNum < uiNumCols &&
                auiMaxLengths[uiColNum] == 8)
            {
                ((CodeBase.Field4)aF4[uiColNum]).assignDouble(dblValue);
                return true;
            }
            return false;
        }

        private bool SetField(uint uiColNum, DateTime dtValue)
        {
            if (fTableOpen && uiColNum < uiNumCols &&
                acR4Types[uiColNum] == 'T')
            {
                ((CodeBase.Field4)aF4[uiColNum]).assignDateTime(dtValue.ToString("yyyyMMddHHmmssff"));
                return true;
            }
            return false;
        }

        private bool SetField(uint uiColNum, byte[] abValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] > 254)
                {
                    ((CodeBase.Field4memo)aF4[uiColNum]).assignBytes(abValue, (uint)abValue.Length);
                }
                else
                {
                    ((CodeBase.Field4)aF4[uiColNum]).assignBytes(abValue, abValue.Length);
                }
                return true;
            }
            return false;
        }

        private bool SetFieldW(uint uiColNum, string strValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] > 254)
                {
                    ((CodeBase.Field4memo)aF4[uiColNum]).assignUnicode(strValue);
                }
                else
                {
                    ((CodeBase.Field4)aF4[uiColNum]).assignUnicode(strValue);
                }
                return true;
            }
            return false;
        }

        #endregion /* DBF Field Text/Value Conversion Methods */

        #endregion /* Public Member Methods */
    } // class LSDataTable
} // namespace DatabaseUtilities
