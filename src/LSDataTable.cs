/*
 * Presents one xBase table file, opened through CodeBase's Data4, as a DataTable whose Rows
 * collection is a reference-counted cache of records. Setup must run in a fixed order: SetSchema
 * builds typed columns plus a trailing record-number column, the optional SetIndexInfo builds tags
 * and key formats, and Open creates or opens the file and binds a field object per column. Reads
 * move to a record by number or by key, copy its fields into a new row and cache it. ReleaseRecord
 * parks unreferenced rows for oldest-first eviction once Rows passes CacheLimit. Writes copy row
 * values back to update or append; failures return false and set LastError and LastErrorEx.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;

using CodeBase;

namespace QuasaVan.DatabaseUtilities
{
    /// <summary>
    /// Inherits DataTable so cached records are ordinary rows that Rows.Find can locate through
    /// PrimaryKey. Enumeration hands out the cache's enumerator, so it covers only rows currently
    /// cached, not every record in the file.
    /// </summary>
    public class LSDataTable : DataTable, IEnumerable
    {
        /// <summary>
        /// The file path that Open checks with File.Exists and passes to Data4 create and open; it
        /// is also the DataTable name until LSDataSet holds the table under the name it was given.
        /// </summary>
        private string strTableName;
        /// <summary>
        /// DS.C4 is passed by reference to Field4info, Tag4info, Data4.create and Data4.open. Its
        /// errorCode is zeroed before Data4 calls and read after an index selection.
        /// </summary>
        private LSDataSet DS;
        /// <summary>
        /// Besides its file operations, D4 is the monitor object that the lock statements below use
        /// to serialize record access.
        /// </summary>
        private Data4 D4;
        /// <summary>
        /// Null until SetIndexInfo adds tags, and stays null when no keys are given; a non-null
        /// value makes a second SetIndexInfo call fail with ecIndexInfoAlreadySet.
        /// </summary>
        private Tag4info T4;
        /// <summary>
        /// One entry per user column, built in Open: a Field4memo when the column's stored length
        /// exceeds 254, otherwise a Field4. The GetField and SetField overloads cast with the same
        /// length test, so the two must stay in step.
        /// </summary>
        private object[] aF4;
        /// <summary>
        /// Key definitions in the order they were given; a key's position is the key number
        /// SelectIndex takes and the index into astrKeyFormats.
        /// </summary>
        private LSDataKey[] aTblKeys;
        private FieldType[] aFldTypes;
        /// <summary>
        /// Cached rows whose reference count has dropped to zero, keyed by a running sequence
        /// number. uiDeadFirst is the oldest number that may still be present and uiDeadNext is the
        /// number the next released row receives, so eviction walks upward from uiDeadFirst.
        /// </summary>
        private Hashtable htDeadRows;
        private uint uiDeadFirst;
        private uint uiDeadNext;
        /// <summary>
        /// Per-column xBase type letter chosen in SetSchema, with the stored length and decimal
        /// count kept beside it in auiMaxLengths and auiPrecisions; all three are indexed by column
        /// position.
        /// </summary>
        private char[] acR4Types;
        private uint[] auiMaxLengths;
        private uint[] auiPrecisions;
        /// <summary>
        /// One composite format string per key; it turns key values into the padded text that
        /// ReadRecordByKey seeks with.
        /// </summary>
        private string[] astrKeyFormats;
        /// <summary>
        /// Maps a column name to its position, boxed as uint; SetIndexInfo uses it to validate and
        /// locate key columns.
        /// </summary>
        private Hashtable htNameToCol;
        private Hashtable htNameToKey;
        private bool fSchemaSet;
        private bool fTableOpen;
        /// <summary>
        /// Count of user columns; the record-number column sits at exactly this position, right
        /// after them.
        /// </summary>
        private uint uiNumCols;
        private int iCacheLimit;
        /// <summary>
        /// -1 means natural record order and a value of 0 or more means a key number. Open sets it
        /// to -2 before its first selection so that SelectIndex's early return cannot skip that
        /// selection.
        /// </summary>
        private int iCurrIndex;
        /// <summary>
        /// Assigned only on failure paths and never cleared on success, so it describes the most
        /// recent failure, not the most recent call.
        /// </summary>
        private ErrorCode eLastError;
        private int iLastErrorEx;
        private bool fAutoFlush;
        /// <summary>
        /// Characters trimmed from the end of fixed-length text fields, which come back padded with
        /// spaces.
        /// </summary>
        private char[] _acWhiteSpace = {' '};

        // Constructor
        public LSDataTable(LSDataSet ds, string strName) : base(strName)
        {
            // The table name passed to the base class is also the file path used by Open.
            DS = ds;
            strTableName = strName;

            fSchemaSet = false;
            fTableOpen = false;
            fAutoFlush = true;
            // Up to 500 rows are cached before unreferenced rows start being evicted; the dead-row
            // table is presized to the same count.
            iCacheLimit = 500;	//default

            // Not attached to any file here; Open attaches it, and Close detaches it.
            D4 = new Data4();
            T4 = null;

            htDeadRows = new Hashtable(iCacheLimit);
        }

        ~LSDataTable()
        {
            // Close does nothing unless the table is open; otherwise it closes the file and
            // empties the cache.
            Close(); 
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder drb)
        {
            // Makes NewRow produce LSDataRow instances, which the casts in LSNewRow, on Rows.Find
            // results and in the cache code all depend on.
            return new LSDataRow(drb);
        }

        public IEnumerator	GetEnumerator()
        {
            // Also enumerates unreferenced rows that are still waiting on the dead list.
            return Rows.GetEnumerator();
        }

        //******************
        //	public api
        //******************
        /// <summary>
        /// AutoFlush=true means each Write is flushed to disk immediately
        /// </summary>
        public bool AutoFlush
        {
            get
            {
                return fAutoFlush;
            }
            set
            {
                // Read on every write: true makes WriteRecord and DeleteRecord call D4.flush after
                // the change, false makes them call D4.write instead.
                fAutoFlush = value;
            }
        }

        public ErrorCode LastError
        {
            get
            {
                return eLastError;
            }
        }
        
        /// <summary>
        /// Raw nonzero CodeBase code from the last failure that captured one; some failure paths
        /// set only LastError and leave this unchanged.
        /// </summary>
        public int LastErrorEx
        {
            get
            {
                return iLastErrorEx;
            }
        }


        /// <summary>
        /// this is only used for references to active rows
        /// </summary>
        public int ActiveRows
        {
            get
            {
                // Every cached row either has a positive reference count or sits in htDeadRows, so
                // the difference counts referenced rows; for example, 10 cached rows with 4
                // released gives 6.
                return Rows.Count - htDeadRows.Count;
            }
        }

        public int CacheLimit
        {
            get
            {
                return iCacheLimit;
            }
            set
            {
                // Changes the cache under the same lock as record reads.
                lock(D4)
                {
                    if (value != iCacheLimit)
                    {
                        // A negative limit is clamped to 0, which makes every released row eligible
                        // for eviction.
                        if (value < 0)
                            iCacheLimit = 0;
                        else
                            iCacheLimit = value;

                        //remove rows from cache until we've reached the new limit, or
                        //we've removed all the rows that are available to be removed
                        while (Rows.Count > iCacheLimit && htDeadRows.Count > 0 && uiDeadFirst != uiDeadNext)
                        {
                            LSDataRow	dr = (LSDataRow)htDeadRows[uiDeadFirst];
                            // A null slot is a row that was revived from the middle of the list;
                            // only the counter moves past it.
                            if (dr != null)
                            {
                                Rows.Remove(dr);
                                htDeadRows.Remove(uiDeadFirst);
                            }
                            uiDeadFirst++;
                        }
                    }
                }
            }
        }
    
        public bool LockAll()
        {
            // Only 0 from lockAll is success; a positive code means another user holds a lock.
            return D4.lockAll() == 0;
        }

        public LSDataRow	LSNewRow()
        {
            //this call can't handle exceptions gracefully
            return (LSDataRow)NewRow();
        }

        public bool Pack()
        {
            lock(D4)
            {
                int iErrMemoComp;
                int iErrCodeBase;

                // Memo compression runs first and the pack runs even if it fails; success needs
                // both calls to return 0.
                iErrMemoComp = D4.memoCompress();

                iErrCodeBase = D4.pack();

                if (iErrMemoComp == 0 && iErrCodeBase == 0)
                {
                    // Packing removes deleted records and renumbers the rest, so every cached row,
                    // referenced or not, is dropped instead of being left with a stale record
                    // number.
                    Rows.Clear();
                    htDeadRows.Clear();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Maps each LSDataColumn to a typed DataColumn and stores its xBase type letter, stored
        /// length and decimal count in the parallel arrays, then appends the read-only _RECORDNUM_
        /// column. It can succeed only once. A failed call leaves fSchemaSet false, so the next
        /// call starts over at Columns.Clear; columns added before the bad entry stay until that
        /// retry.
        /// </summary>
        internal bool SetSchema(LSDataColumn[] aTblColInfo)
        {
            bool            fSchemaOk = true;
            uint            uiColNum;

            string strColName;
            char cR4Type;
            uint uiMaxLength;
            uint uiPrecision;
            FieldType ftTypeFromUser;
            
            Type tR2Type;

            DataColumn dcR2Col;
            
            //cannot change the schema after it has been set
            if (fSchemaSet)
            {
                eLastError = ErrorCode.ecSchemaAlreadySet;
                return false;
            }
            
            //need to have at least one column to create a table
            //each column needs to fit info required by R2 DataTable
            //  and by R4
            //  check data type consistency
            if (aTblColInfo == null || aTblColInfo.Length == 0)
            {
                eLastError = ErrorCode.ecNoSchemaSpecified;
                return false;
            }

            //clear out anything that was part of a previous (unsuccessful) call
            Columns.Clear();

            uiNumCols = (uint)aTblColInfo.Length;
            aFldTypes = new FieldType[uiNumCols];
            acR4Types = new char[uiNumCols];
            auiMaxLengths = new uint[uiNumCols];
            auiPrecisions = new uint[uiNumCols];
            htNameToCol = new Hashtable((int)uiNumCols);

            for (uiColNum = 0; fSchemaOk && uiColNum < uiNumCols; uiColNum++)
            {
                LSDataColumn lsdc = aTblColInfo[uiColNum];

                // Names must be 1 to 10 characters long, the xBase field-name limit; a null entry
                // or a bad name ends the loop with fSchemaOk false.
                if (lsdc == null || lsdc.strColumnName == null ||
                    lsdc.strColumnName.Length < 1 || lsdc.strColumnName.Length > 10)
                {
                    fSchemaOk = false;
                    break;
                }

                strColName = lsdc.strColumnName;
                uiMaxLength = lsdc.uiMaxLength;
                uiPrecision = lsdc.uiPrecision;
                ftTypeFromUser = lsdc.eDataType;

                //now we know the max length of the field,
                //and we know the type of field as R4 sees it,
                //and we know the R2 data type
                // (although we still need to know the .NET DataType for this DataColumn object)
                switch (ftTypeFromUser)
                {
                    // Fixed-width types overwrite the caller's uiMaxLength with the width they are
                    // stored in, so only string and binary columns keep the length they were
                    // given.
                    case FieldType.ftBool:

                        uiMaxLength = 1;
                        cR4Type = 'L';
                        tR2Type = typeof(System.Boolean);
                        break;
    		    
                    case FieldType.ftString:

                        // Up to 254 characters fit a character field and longer text goes to a
                        // memo field; for example, a length of 100 gives 'C' and 300 gives 'M'.
                        if (uiMaxLength <= 254)
                            cR4Type = 'C';
                        else
                            cR4Type = 'M';
			   			
                        tR2Type = typeof(System.String);
                        break;
			   		
                    // Numeric widths are 12 for int, 10 for uint and 20 for the 64-bit types. The
                    // integer SetField overloads check these exact widths before assigning.
                    case FieldType.ftInt:

                        uiMaxLength = 12;
                        cR4Type = 'N';
                        tR2Type = typeof(System.Int32);
                        break;

                    case FieldType.ftUInt:

                        uiMaxLength = 10;
                        cR4Type = 'N';
                        tR2Type = typeof(System.UInt32);
                        break;			  
			   		
                    case FieldType.ftLong:

                        uiMaxLength = 20;
                        cR4Type = 'N';
                        tR2Type = typeof(System.Int64);
                        break;
			   		
                    case FieldType.ftULong:

                        uiMaxLength = 20;
                        cR4Type = 'N';
                        tR2Type = typeof(System.UInt64);
                        break;		
	
                    case FieldType.ftFloat:

                        uiMaxLength = 20;
                        cR4Type = 'F';
                        tR2Type = typeof(System.Single);
                        break;
			   		
                    case FieldType.ftDouble:

                        // Double is stored as an 8-byte binary field, and SetField(double) accepts
                        // only a stored length of 8.
                        uiMaxLength = 8;
                        cR4Type = 'B';
                        tR2Type = typeof(System.Double);
                        break;
			   		
                    case FieldType.ftDateTime:

                        uiMaxLength = 8;
                        cR4Type = 'T';
                        tR2Type = typeof(System.DateTime);
                        break;
			   		
                    case FieldType.ftBinary:

                        // Uses the same 254 split as strings, choosing between a fixed binary
                        // field and a memo.
                        if (uiMaxLength <= 254)
                            cR4Type = 'Z';
                        else
                            cR4Type = 'X';
			   			
                        tR2Type = typeof(System.Byte[]);
                        break;
			   		
                    case FieldType.ftStringW:

                        // The length is doubled to bytes before the 254 test, so 127 characters is
                        // the largest fixed field: 100 characters become 200 bytes ('W') and 130
                        // become 260 bytes ('X').
                        uiMaxLength *= 2;

                        if (uiMaxLength <= 254)
                            cR4Type = 'W';
                        else
                            cR4Type = 'X';

                        tR2Type = typeof(System.String);
                        break;
			   		
                    default:
			   
                        // An unknown type stops the loop through fSchemaOk; the placeholder type
                        // letter and .NET type are never used.
                        fSchemaOk = false;
                        cR4Type = ' ';
                        tR2Type = typeof(System.String);
                        break;
                }

                if (fSchemaOk)
                {
                    dcR2Col = new DataColumn(strColName, tR2Type);
                    Columns.Add(dcR2Col);

                    // A repeated name has already thrown from Columns.Add above, so the map only
                    // ever receives distinct names.
                    htNameToCol.Add(strColName, uiColNum);
                    auiMaxLengths[uiColNum] = uiMaxLength;
                    auiPrecisions[uiColNum] = uiPrecision;
                    aFldTypes[uiColNum] = ftTypeFromUser;
                    acR4Types[uiColNum] = cR4Type;
                }
            }

            //one more column for record number
            if (fSchemaOk)
            {
                // Placed after the user columns at index uiNumCols, so user column i is always
                // Columns[i]. Under natural order it is the primary key that ReadRecordByNumber
                // searches.
                dcR2Col = new DataColumn("_RECORDNUM_", typeof(System.Int32));
                dcR2Col.ReadOnly = true;
                Columns.Add(dcR2Col);
            }
            else
            {
                eLastError = ErrorCode.ecInvalidDataTypeInSchema;
            }

            fSchemaSet = fSchemaOk;
            return fSchemaSet;
        }

        /// <summary>
        /// Builds one CodeBase tag per key and a matching format string; it must run after
        /// SetSchema and before Open, and can succeed only once. Any invalid key or failed tag add
        /// resets T4, aTblKeys, astrKeyFormats and htNameToKey to null, so a corrected call can run
        /// again.
        /// </summary>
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

            //cannot change the keys after they have been set
            //  the required action is to close and reopen the 
            //  data "reader" with the new key info
            if (T4 != null)
            {
                eLastError = ErrorCode.ecIndexInfoAlreadySet;
                return false;
            }

            //may not want to have any keys
            if (aTblKeyInfo == null || aTblKeyInfo.Length == 0)
            {
                return true;	//and the next call to open will use the default, all records index
            }

            //if only one thread runs the setup methods before any of the data access
            //methods, and constructors are serialized, then we should not need any of
            //the rest of these checks
            T4 = new Tag4info(DS.C4);	//empty tag4info object (array with zero members)
            int iNumKeys = aTblKeyInfo.Length;
            aTblKeys = new LSDataKey[iNumKeys];
            astrKeyFormats = new string[iNumKeys];
            htNameToKey = new Hashtable(iNumKeys);
            if (T4 == null || aTblKeys == null || astrKeyFormats == null || htNameToKey == null)
            {
                T4 = null;
                aTblKeys = null;
                astrKeyFormats = null;
                htNameToKey = null;
                eLastError = ErrorCode.ecAllocIndexInfoFailed;
                return false;
            }


            for (int iNum = 0; iNum < iNumKeys; iNum++)
            {
                uint uiColNum;
                uint uiColNum2;
                uint uiMaxLength;
                uint uiMaxLength2;
                string strKey;
                string strKeyFormat;

                LSDataKey lsdk = aTblKeyInfo[iNum];

                // Key names follow the same 1-to-10-character rule as column names, and the first
                // key column must name a schema column.
                if (
                    lsdk.strKeyName == null ||
                    lsdk.strKeyName.Length == 0 ||
                    lsdk.strKeyName.Length > 10 ||
                    lsdk.strKeyColumn1 == null ||
                    htNameToCol[lsdk.strKeyColumn1] == null
                    )
                {
                    T4 = null;
                    aTblKeys = null;
                    astrKeyFormats = null;
                    htNameToKey = null;
                    eLastError = ErrorCode.ecInvalidKey1InfoSpecified;
                    return false;
                }

                uiColNum = (uint)htNameToCol[lsdk.strKeyColumn1];
                uiMaxLength = auiMaxLengths[uiColNum];
                // A column stored as a memo (stored length over 254) cannot be part of a key.
                if (uiMaxLength > 254)
                {
                    T4 = null;
                    aTblKeys = null;
                    astrKeyFormats = null;
                    htNameToKey = null;
                    eLastError = ErrorCode.ecInvalidKey1FieldSpecified;
                    return false;
                }

                char cCType = acR4Types[uiColNum];
                // Builds the format for key part 0 so that it matches the field's fixed-width
                // text. For example, 'N' width 12 turns 42 into ten spaces followed by 42; 'C'
                // width 10 left-aligns abc with seven trailing spaces; 'F' width 20 precision 2
                // turns 3.5 into 3.50, right-aligned in 20 characters.
                switch (cCType)
                {
                    case 'B':

                        strKeyFormat = "{0," + uiMaxLength + ":F" + auiPrecisions[uiColNum] + "}";
                        break;
			   	
                    case 'F':

                        strKeyFormat = "{0," + uiMaxLength + ":F" + auiPrecisions[uiColNum] + "}";
                        break;
			   	
                    case 'N':

                        strKeyFormat = "{0," + uiMaxLength + ":D}";
                        break;
			   	
                    case 'T':

                        strKeyFormat = "{0:yyyyMMddHHmmssff}";
                        break;
			   	
                    case 'W':

                        // Unicode key parts are formatted without any width or padding.
                        strKeyFormat = "{0}";
                        break;
			   	
                    default:
			   
                        strKeyFormat = "{0,-" + uiMaxLength + "}";
                        break;
                }


                // The tag expression is the column name, or COL1 + COL2 for two columns, which
                // concatenates the text of both fields in the index.
                strKey = lsdk.strKeyColumn1;
                if (lsdk.strKeyColumn2 != null && lsdk.strKeyColumn2.Length > 0)
                {
                    if (htNameToCol[lsdk.strKeyColumn2] == null)
                    {
                        T4 = null;
                        aTblKeys = null;
                        astrKeyFormats = null;
                        htNameToKey = null;
                        eLastError = ErrorCode.ecInvalidKey2InfoSpecified;
                        return false;
                    }

                    uiColNum2 = (uint)htNameToCol[lsdk.strKeyColumn2];
                    uiMaxLength2 = auiMaxLengths[uiColNum2];
                    if (uiMaxLength2 > 254)
                    {
                        T4 = null;
                        aTblKeys = null;
                        astrKeyFormats = null;
                        htNameToKey = null;
                        eLastError = ErrorCode.ecInvalidKey2FieldSpecified;
                        return false;
                    }

                    //if this is changed to more columns, use '+' or '||' as necessary, and check types
                    strKey = strKey + " + " + lsdk.strKeyColumn2;

                    // The second part uses placeholder 1 of the same composite format and is
                    // appended, so one string.Format call yields both parts back to back.
                    char cCType2 = acR4Types[uiColNum2];
                    switch (cCType2)
                    {
                        case 'B':

                            strKeyFormat = strKeyFormat + "{1," + uiMaxLength2 + ":F" + auiPrecisions[uiColNum2] + "}";
                            break;
			   		
                        case 'F':

                            strKeyFormat = strKeyFormat + "{1," + uiMaxLength2 + ":F" + auiPrecisions[uiColNum2] + "}";
                            break;
			   		
                        case 'N':

                            strKeyFormat = strKeyFormat + "{1," + uiMaxLength2 + ":D}";
                            break;
			   		
                        case 'T':

                            strKeyFormat = strKeyFormat + "{1:yyyyMMddHHmmssff}";
                            break;
			   		
                        case 'W':

                            strKeyFormat = strKeyFormat + "{1}";
                            break;
			   		
                        default:
			   
                            strKeyFormat = strKeyFormat + "{1,-" + uiMaxLength2 + "}";
                            break;
                    }
                }

                // A repeated key name makes Hashtable.Add throw instead of returning an error
                // code.
                htNameToKey.Add(lsdk.strKeyName, iNum);

                aTblKeys[iNum] = new LSDataKey(lsdk);
                astrKeyFormats[iNum] = strKeyFormat;

                //now, finally, create the actual index on this table
                short sUnique = lsdk.fUniqueKeys ? (short)20 : (short)0;
                ushort usDescending = lsdk.fAscendingOrder ? (ushort)0 : (ushort)10;

                // fUniqueKeys and fAscendingOrder become the two numeric options passed to T4.add;
                // the null leaves the tag without a filter expression.
                int iErrCode = T4.add(lsdk.strKeyName, strKey, null, sUnique, usDescending);

                // A failed add resets all key state like the validation failures above, and keeps
                // the CodeBase code in LastErrorEx.
                if (iErrCode != 0)
                {
                    T4 = null;
                    aTblKeys = null;
                    astrKeyFormats = null;
                    htNameToKey = null;
                    iLastErrorEx = iErrCode;
                    eLastError = ErrorCode.ecAddIndexInfoFailed;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Any non-negative result from unlock is reported as success.
        /// </summary>
        public bool Unlock()
        {
            //When in doubt, read and write without explicit locks.
            return D4.unlock() >= 0;
        }

        /// <returns>false if there was an error, true otherwise</returns>
        public bool Open(bool fCreate)
        {
            // Requires SetSchema, and calling it again while open succeeds without doing anything.
            // A missing file is created only when fCreate is true, using the schema arrays and T4;
            // an existing file is opened and its fields checked against the schema. It ends by
            // selecting key 0 or natural order, which also sets PrimaryKey for the cache.
            int iErrCode;
            uint uiColNum;
            DataColumn dcColInfo;

            if (fTableOpen)
                return true;
            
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

            // The table name is used as the file path, so a relative name resolves against the
            // current directory.
            if (!File.Exists(strTableName))
            {
                if (!fCreate)
                {
                    eLastError = ErrorCode.ecTableDoesNotExist;
                    return false;
                }
                
                //table doesn't exist, create it
                Field4info F4 = new Field4info(ref DS.C4);

                for (uiColNum = 0; uiColNum < uiNumCols; uiColNum++)
                {
                    dcColInfo = Columns[(int)uiColNum];

                    // Fields are declared in column order with each column's name, type letter,
                    // stored length and decimal count, so the file's field order matches Columns.
                    F4.add(dcColInfo.ColumnName, acR4Types[uiColNum], 
                           (int)auiMaxLengths[uiColNum],
                           (int)auiPrecisions[uiColNum], 0);
                }

                
                DS.C4.errorCode = 0;
                // errorCode is zeroed first so the create result reflects only this call; a
                // nonzero result leaves the table closed.
                iErrCode = D4.create(ref DS.C4, strTableName, ref F4, ref T4);
                if (iErrCode != 0)
                {
                    iLastErrorEx = iErrCode;
                    eLastError = ErrorCode.ecCreateTableFileFailed;
                    return false;
                }
                
            }
            else
            {
                //table does exist, try to open with these fields and keys
                DS.C4.errorCode = 0;
                iErrCode = D4.open(ref DS.C4, strTableName);
                if (iErrCode != 0)
                {
                    iLastErrorEx = iErrCode;
                    eLastError = ErrorCode.ecOpenTableFileFailed;
                    return false;
                }

                // Tag info is rebuilt from the opened file, replacing whatever SetIndexInfo built
                // in T4; aTblKeys and astrKeyFormats still come from SetIndexInfo.
                T4 = new Tag4info(D4);
            }

            aF4 = new object[uiNumCols];
            
            for (uiColNum = 0; uiColNum < uiNumCols; uiColNum++)
            {
                dcColInfo = Columns[(int)uiColNum];

                // Memo columns are bound by name without any check. A fixed column must exist in
                // the file (fld() not 0) with exactly the schema's stored length; for example, a
                // 30-character string column against a 40-wide field fails with ecSchemaMismatch.
                if (auiMaxLengths[uiColNum] > 254)
                {
                    Field4memo F4M = new Field4memo(D4, dcColInfo.ColumnName);
                    aF4[uiColNum] = F4M;
                }
                else
                {
                    Field4 F4 = new Field4(D4, dcColInfo.ColumnName);
                    if (F4.fld() == 0 || F4.len() != auiMaxLengths[uiColNum])
                    {
                        DS.C4.errorCode = 0;
                        // The file is closed on a mismatch so that D4 and fTableOpen agree that
                        // nothing is open.
                        D4.close();
                        eLastError = ErrorCode.ecSchemaMismatch;
                        return false;
                    }
                    else
                    {
                        aF4[uiColNum] = F4;
                    }
                }
            }   //end get field4 or field4memo objects


            DS.C4.errorCode = 0;		//ignore any problems

            iCurrIndex = -2;	//indexSelect uses previous state too
            // Selecting key 0 enables ReadRecordByKey and makes ReadRecordByNumber refuse; with no
            // keys only ReadRecordByNumber works. The result of SelectIndex is not checked here.
            if (aTblKeys != null && aTblKeys.Length > 0)
            {
                SelectIndex(0);	//just use the first one
            }
            else
            {
                SelectIndex(-1);	//natural order index
            }
            // Set only after the selection, so SelectIndex runs while the table still counts as
            // closed.
            fTableOpen = true;
            return true;
        }

        /// <summary>
        /// Stamps the row with the current record number, gives it one reference and adds it to
        /// Rows, so callers must have positioned D4 on the row's record first. Once Rows exceeds
        /// the limit, every row on the dead list is evicted, not just enough to get back under it;
        /// rows with references stay even if the cache remains over the limit.
        /// </summary>
        private void AddRowToCache(LSDataRow dr)
        {
            //save the record number somewhere
            dr[(int)uiNumCols] = D4.recNo();
            
            //keep a reference count so we don't remove referenced rows from cache
            //accumulate the references so that we don't embarrass a reader who forgets
            //to call release rows
            dr.iRefCount++;

            //add to cache
            Rows.Add(dr);
            // Leaves the row Unchanged, so WriteRecord treats it as an update only after a caller
            // edits it, and never appends it a second time.
            dr.AcceptChanges();
            
            if (Rows.Count > iCacheLimit)
            {
                while (htDeadRows.Count > 0 && uiDeadFirst != uiDeadNext)
                {
                    LSDataRow drExcessRow = (LSDataRow)htDeadRows[uiDeadFirst];
                    // Null slots come from revived rows; only the counter moves past them.
                    if (drExcessRow != null)
                    {
                        Rows.Remove(drExcessRow);
                        htDeadRows.Remove(uiDeadFirst);
                    }
                    uiDeadFirst++;
                }
            }
        }

        //adds a reference to a row found in the cache
        private void AddRowReference(LSDataRow dr)
        {
            dr.iRefCount++;

            // A count of 1 means the row had no references and was parked on the dead list, so it
            // is taken off. Only the ends of the list move: with entries 3 to 6 (uiDeadFirst 3,
            // uiDeadNext 7), reviving 3 makes uiDeadFirst 4, reviving 6 makes uiDeadNext 6, and
            // reviving 5 leaves a hole that eviction steps over.
            if (dr.iRefCount == 1)
            {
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
        }

        //assumes the current record is valid and active
        private void FillRow(LSDataRow dr)
        {
            // Copies the record D4 is positioned on into the new row: record number and deleted
            // flag first, then each column through the GetField overload for its declared type,
            // and finally adds it to the cache with one reference. Records flagged as deleted are
            // read like any other; only fDeleted marks them.
            dr.RecordNum = D4.recNo();
            dr.fDeleted = (D4.deleted() != 0);

            for (uint uiColNum = 0; uiColNum < uiNumCols; uiColNum++)
            {
                switch (aFldTypes[uiColNum])
                {
                    case FieldType.ftBool:

                        Boolean	fFieldValue;
                        GetField(uiColNum, out fFieldValue);
                        dr[(int)uiColNum] = fFieldValue;
                        break;
					
                    case FieldType.ftString:

                        string strValue;
                        GetField(uiColNum, out strValue);
                        dr[(int)uiColNum] = strValue;

                        break;
					
                    case FieldType.ftInt:

                        int iValue;
                        GetField(uiColNum, out iValue);
                        dr[(int)uiColNum] = iValue;

                        break;
					
                    case FieldType.ftUInt:

                        uint uiValue;
                        GetField(uiColNum, out uiValue);
                        dr[(int)uiColNum] = uiValue;

                        break;
					
                    case FieldType.ftLong:

                        long lValue;
                        GetField(uiColNum, out lValue);
                        dr[(int)uiColNum] = lValue;

                        break;
					
                    case FieldType.ftULong:

                        ulong ulValue;
                        GetField(uiColNum, out ulValue);
                        dr[(int)uiColNum] = ulValue;

                        break;
					
                    case FieldType.ftFloat:

                        float flValue;
                        GetField(uiColNum, out flValue);
                        dr[(int)uiColNum] = flValue;

                        break;
					
                    case FieldType.ftDouble:

                        double dblValue;
                        GetField(uiColNum, out dblValue);
                        dr[(int)uiColNum] = dblValue;

                        break;
					
                    case FieldType.ftDateTime:

                        DateTime dtValue;
                        GetField(uiColNum, out dtValue);
                        dr[(int)uiColNum] = dtValue;

                        break;
					
                    case FieldType.ftBinary:

                        Byte[] abValue;
                        GetField(uiColNum, out abValue);
                        dr[(int)uiColNum] = abValue;

                        break;
					
                    case FieldType.ftStringW:

                        string wstrValue;
                        GetFieldW(uiColNum, out wstrValue);
                        dr[(int)uiColNum] = wstrValue;

                        break;
					
                    default:

                        // Reached only for a type that SetSchema would have rejected; the value is
                        // read as text.
                        GetField(uiColNum, out strValue);
                        dr[(int)uiColNum] = strValue;
                        break;
                }
            }

            AddRowToCache(dr);
        }

        //assumes the current record is valid and active
        private void GetFieldsFromRow(LSDataRow dr)
        {
            // The reverse of FillRow: pushes each column value into the current record buffer
            // through the SetField overload for its type. Each cast needs a non-null value of the
            // column's type, so a DBNull value throws InvalidCastException; the bool returned by
            // SetField is not examined here.
            for (uint uiColNum = 0; uiColNum < uiNumCols; uiColNum++)
            {
                switch (aFldTypes[uiColNum])
                {
                    case FieldType.ftBool:

                        SetField(uiColNum, (bool)dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftString:

                        SetField(uiColNum, (string)dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftInt:

                        SetField(uiColNum, (int)dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftUInt:

                        SetField(uiColNum, (uint)dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftLong:

                        SetField(uiColNum, (long)dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftULong:

                        SetField(uiColNum, (ulong)dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftFloat:

                        SetField(uiColNum, (float)dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftDouble:

                        SetField(uiColNum, (double)dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftDateTime:

                        SetField(uiColNum, (DateTime)dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftBinary:

                        SetField(uiColNum, (Byte[])dr[(int)uiColNum]);
                        break;
					
                    case FieldType.ftStringW:

                        SetFieldW(uiColNum, (string)dr[(int)uiColNum]);
                        break;
					
                    default:

                        SetField(uiColNum, (string)dr[(int)uiColNum]);
                        break;
                }
            }
        }

        public int NumRecords
        {
            get
            {
                // D4.recCount counts every physical record, including records flagged as deleted
                // that have not yet been packed; it reports 0 while the table is closed.
                lock(D4)
                {
                    int iNumRecords;

                    if (fTableOpen)
                        iNumRecords = D4.recCount();
                    else
                        iNumRecords = 0;

                    return iNumRecords;
                }
            }
        }

        public void Close()
        {
            lock(D4)
            {
                if (fTableOpen)
                {
                    // The flag is cleared first, so any call that takes the D4 lock after this one
                    // sees a closed table.
                    fTableOpen = false;

                    DS.C4.errorCode = 0;
                    D4.close();
                
                    // Every cached row is dropped, including rows callers still hold; their counts
                    // are left as they are but are no longer tracked, and dead-list numbering
                    // restarts at 0.
                    Rows.Clear();
                    htDeadRows.Clear();
                    uiDeadFirst = 0;
                    uiDeadNext = 0;
                }
            }
        }

        /// <summary>
        /// false on an error and leaves the select to try to select between -2 and -1 as the
        ///  thread that first tries to open and select indexes, other than -2 or -1,
        ///  then proceeds.  Threads can only select -1 (the generic index), with
        ///  a guarantee of no synchronization error.
        /// This implementation requires and enforces an ascending unique index on
        ///  the first column.  If this is not a requirement, change the uniqueness
        ///  or ascending order here.
        /// </summary>
        public bool SelectIndex(int iKeyNum)
        {
            // Selects natural order (-1) or tag iKeyNum, then rebuilds PrimaryKey so that
            // Rows.Find matches the same lookup: the record-number column for natural order,
            // otherwise the key columns, with the record number added when keys may repeat.
            // Setting PrimaryKey requires the cached rows to be unique on the new columns.
            DataColumn[] aColInfo;		//these may be placed in a temp array before applying to the
            LSDataKey lsdk;				//actual keys and indexes through tag stuff.
            //  the reason to do this is to recover from errors with
            //  some degree of safety will attempt to re-select -2
            //  or -1.

            if (iCurrIndex == iKeyNum)
                return true;

            // Selection and the PrimaryKey change happen under the same lock as record reads and
            // writes.
            lock(D4)
            {
                DS.C4.errorCode = 0;

                if (iKeyNum == -1)
                {
                    D4.select();
                }
                else
                {
                    // An invalid key number, or any key request when no tags exist, fails before
                    // D4 is touched, and iCurrIndex keeps its old value.
                    if (T4 == null || iKeyNum < 0 || iKeyNum >= aTblKeys.Length)
                    {
                        eLastError = ErrorCode.ecSpecifiedKeyDoesNotExist;
                        return false;
                    }

                    D4.select(aTblKeys[iKeyNum].strKeyName);
                    lsdk = aTblKeys[iKeyNum];
                }

                // select returns no code, so failure is read from DS.C4.errorCode; iCurrIndex and
                // PrimaryKey stay as they were.
                if (DS.C4.errorCode != 0)
                {
                    eLastError = ErrorCode.ecUnableToSelectIndex;
                    return false;
                }

                //make the selected index the current index
                iCurrIndex = iKeyNum;

                //some of this stuff is for the seek operation, so it won't be in sync
                //when the record pointer moves either by way of explicit reading of
                //a record by number, or anything satisfying an sql query, much as the
                //2nd column in the recvw table would not be sorted on string order
                if (iKeyNum < 0)
                {
                    // Natural order keys the cache on the record number alone.
                    aColInfo = new DataColumn[1];
                    // existing order, no need to sort, but unique
                    aColInfo[0] = Columns[(int)uiNumCols];	//record number, last column
                }
                else
                {
                    lsdk = aTblKeys[iKeyNum];
                    // Examples: a unique single-column key gives [col1]; a non-unique
                    // single-column key gives [col1, recnum]; a unique two-column key gives [col1,
                    // col2]; a non-unique two-column key gives [col1, col2, recnum]. The record
                    // number keeps repeated key values distinct in the DataTable.
                    if (lsdk.strKeyColumn2 == null && lsdk.fUniqueKeys)
                    {
                        aColInfo = new DataColumn[1];
                    }
                    else if (lsdk.strKeyColumn2 == null)
                    {
                        aColInfo = new DataColumn[2];
                        aColInfo[1] = Columns[(int)uiNumCols];	//record number, last column
                    }
                    else
                    {
                        if (lsdk.fUniqueKeys)
                        {
                            aColInfo = new DataColumn[2];
                        }
                        else
                        {
                            aColInfo = new DataColumn[3];
                            aColInfo[2] = Columns[(int)uiNumCols];	//record number, last column
                        }

                        aColInfo[1] = Columns[lsdk.strKeyColumn2];
                    }

                    aColInfo[0] = Columns[lsdk.strKeyColumn1];
                }

                PrimaryKey = aColInfo;

            }

            return true;
        }

        /// <summary>
        /// This function assumes:
        ///  -the physical records are ordered to match the index
        ///  -that the records are accessed in a more or less sequential manner
        ///   (so that the object constructors get calls in a reasonable sequence,
        ///   I think, but maybe not, if newer records are accessed first, they get
        ///   the higher instance numbers, and then all the older records get the
        ///   lower instance numbers, which doesn't work to maintain the ascending
        ///   order constraint required by the Find() function on records by key)
        ///   but they don't have to be, if a record is already wrapped in an object
        ///   and a request for the same record comes in after some others are
        ///   created, the Find method will still succeed in matching the record
        ///   numbers.
        /// Considering thread safety, it is only safe to access the record objects
        /// concurrently without any explicit synchronization, because the Find
        /// does have to cover the case where different instances are created
        /// closer together in time (eg. in the testing).
        /// The Find method is nice, because it deals with that situation well,
        /// without using any hash lookup.
        ///
        ///  if I do need instances to be unique by record number, I should do that with a
        ///  different data structure.  Otherwise, the client has to make sure to provide
        ///  locking such that the updates to a particular object are not interleaved.
        /// </summary>
        public bool ReadRecordByNumber(int iRecordNum, out LSDataRow dr)
        {
            // Returns a referenced row for a record number that starts at 1, taken from the cache
            // when present, otherwise read by moving D4 to the record and filling a new row. Every
            // successful call adds one reference, which ReleaseRecord must give back.
            dr = null;

            lock(D4)
            {
                if (!fTableOpen)
                {
                    eLastError = ErrorCode.ecTableNotOpen;
                    return false;
                }

                // Allowed only in natural order, because only then is PrimaryKey the record-number
                // column that Rows.Find searches below.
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

                object[] KeyValues = new object[1];
                KeyValues[0] = iRecordNum;
                dr = (LSDataRow)Rows.Find(KeyValues);
                if (dr != null)
                {
                    AddRowReference(dr);
                    return true;
                }

                DS.C4.errorCode = 0;
                // A nonzero result from go returns false with ecRecordNotFound and keeps the code
                // in LastErrorEx.
                int iErrCode = D4.go(iRecordNum);
                if (iErrCode == 0)
                {
                    dr = LSNewRow();
                    FillRow(dr);
                    return true;
                }

                iLastErrorEx = iErrCode;
                eLastError = ErrorCode.ecRecordNotFound;
            }

            return false;
        }

        /// <summary>
        /// Single-part form; passing null as the second part makes the lookup use one key value.
        /// </summary>
        public bool ReadRecordByKey(object KeyPart1, out LSDataRow dr)
        {
            return ReadRecordByKey(KeyPart1, null, out dr);
        }

        /// <summary>
        /// Looks a record up by the selected key: first in the cache with Rows.Find on the raw
        /// values, then by formatting them with the key's format string and seeking. Under a
        /// non-unique key the cache is searched only after the seek, with the record number found.
        /// An index must be selected, and KeyPart2 is used only when it is not null. A returned
        /// row carries one more reference, as in ReadRecordByNumber.
        /// </summary>
        public bool ReadRecordByKey(object KeyPart1, object KeyPart2, out LSDataRow dr)
        {
            dr = null;

            lock(D4)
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

                //first to see if the record is already cached
                object[] KeyValues;
                // Rows.Find needs one value for each column that SelectIndex put in PrimaryKey, in
                // the same order.
                if (KeyPart2 == null)
                {
                    KeyValues = new object[1];
                }
                else
                {
                    KeyValues = new object[2];
                    KeyValues[1] = KeyPart2;
                }
                KeyValues[0] = KeyPart1;
                // A non-unique key's PrimaryKey ends with the record number, which only the seek
                // below finds, so its cache lookup waits for that.
                dr = aTblKeys[iCurrIndex].fUniqueKeys ? (LSDataRow)Rows.Find(KeyValues) : null;
                if (dr != null)
                {
                    AddRowReference(dr);
                    return true;
                }


                //for dates, yyyyMMddHHmmssff
                //for ints, N12/  %12d, string, D
                //for floats, N20, %20.6, string, F
                //whole chars as is
                string strKey;
                // The key's format pads each part to its field width; for example, 42 with
                // {0,12:D} becomes ten spaces followed by 42, matching the stored numeric text. A
                // logical field stores T or F, so a bool part is given as that letter.
                if (KeyPart1 is bool)
                    KeyPart1 = (bool)KeyPart1 ? "T" : "F";
                if (KeyPart2 is bool)
                    KeyPart2 = (bool)KeyPart2 ? "T" : "F";
                if (KeyPart2 != null)
                {
                    strKey = string.Format(astrKeyFormats[iCurrIndex], KeyPart1, KeyPart2);
                }
                else
                {
                    strKey = string.Format(astrKeyFormats[iCurrIndex], KeyPart1);
                }

                DS.C4.errorCode = 0;

                int iErrCode;
                // The seek variant is chosen by the type letter of the selected key's first
                // column. 'W' appends null characters and passes an explicit length; a stored
                // length of 200 adds 100 nulls and seeks with length 200. 'B' seeks on KeyPart1
                // unboxed as a double, so it must then be a boxed double. Any other letter seeks
                // on the formatted string.
                uint uiKeyCol = (uint)htNameToCol[aTblKeys[iCurrIndex].strKeyColumn1];
                if (acR4Types[uiKeyCol] == 'W')
                {
                    string strNulls = new String('\0', (int)auiMaxLengths[uiKeyCol] / 2);
                    strKey += strNulls;
                    iErrCode = D4.seek(strKey, (short)auiMaxLengths[uiKeyCol]);
                }
                else if (acR4Types[uiKeyCol] == 'B')
                {
                    iErrCode = D4.seek((double)KeyPart1);
                }
                else
                {
                    iErrCode = D4.seek(strKey);
                }

                // Only a seek result of 0 counts as found; any other code goes to LastErrorEx.
                if (iErrCode == 0)
                {
                    if (!aTblKeys[iCurrIndex].fUniqueKeys)
                    {
                        Array.Resize(ref KeyValues, KeyValues.Length + 1);
                        KeyValues[KeyValues.Length - 1] = D4.recNo();
                        dr = (LSDataRow)Rows.Find(KeyValues);
                    }
                    if (dr != null)
                    {
                        AddRowReference(dr);
                        return true;
                    }

                    dr = LSNewRow();
                    FillRow(dr);
                    return true;
                }

                iLastErrorEx = iErrCode;
                eLastError = ErrorCode.ecRecordNotFound;
            }

            return false;
        }

        /// <summary>
        /// Pushes buffered changes of the open table to disk; it is the counterpart to writes made
        /// with AutoFlush false. A nonzero result is reported as ecWriteRecordFailed.
        /// </summary>
        public bool Flush()
        {
            int iErrCode;

            lock(D4)
            {
                if (!fTableOpen)
                {
                    eLastError = ErrorCode.ecTableNotOpen;
                    return false;
                }

                DS.C4.errorCode = 0;
                iErrCode = D4.flush();
                if (iErrCode != 0)
                {
                    eLastError = ErrorCode.ecWriteRecordFailed;
                    iLastErrorEx = iErrCode;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a detached row that is in neither the cache nor the file; WriteRecord appends it
        /// because it is still Detached.
        /// </summary>
        public bool NewRecord(out LSDataRow dr)
        {
            if (fTableOpen)
            {
                dr = LSNewRow();
                return true;
            }
            else
            {
                dr = null;
                eLastError = ErrorCode.ecTableNotOpen;
                return false;
            }
        }

        /// <summary>
        /// Dispatches on RowState: Modified rows overwrite their existing record at RecordNum, and
        /// Detached rows are appended. A row in any other state, such as an unedited Unchanged row,
        /// returns false without touching the file or LastError.
        /// </summary>
        public bool WriteRecord(LSDataRow dr)
        {
            int iErrCode;
            bool fSucceeded = false;

            lock(D4)
            {
                if (!fTableOpen)
                {
                    eLastError = ErrorCode.ecTableNotOpen;
                    return false;
                }

                if (dr.RowState == DataRowState.Modified)
                {
                    //update
                    DS.C4.errorCode = 0;
                    // Moving to the record loads it into the record buffer, which GetFieldsFromRow
                    // then overwrites field by field. The row is not marked Unchanged afterwards,
                    // so it stays Modified.
                    iErrCode = D4.go(dr.RecordNum);
                    if (iErrCode == 0)
                    {
                        GetFieldsFromRow(dr);
                        DS.C4.errorCode = 0;

                        if (fAutoFlush)
                            iErrCode = D4.flush();
                        else
                            iErrCode = D4.write();

                        if (iErrCode == 0)
                        {
                            fSucceeded = true;
                        }
                        else
                        {
                            iLastErrorEx = iErrCode;
                            eLastError = ErrorCode.ecWriteRecordFailed;
                        }
                    }
                    else
                    {
                        iLastErrorEx = iErrCode;
                        eLastError = ErrorCode.ecRecordMissing;
                    }
                }
                else if (dr.RowState == DataRowState.Detached)
                {
                    //append
                    DS.C4.errorCode = 0;

                    // A nonzero appendStart result is reported as ecLockTableFailed.
                    iErrCode = D4.appendStart();

                    if (iErrCode == 0)
                    {
                        //add
                        DS.C4.errorCode = 0;
                        //blank the record buffer
                        D4.blank();

                        DS.C4.errorCode = 0;
                        // blank clears the buffer and recall clears the deletion flag, so the new
                        // record starts empty and active before the row's values are copied in.
                        D4.recall();

                        GetFieldsFromRow(dr);

                        DS.C4.errorCode = 0;
                        iErrCode = D4.append();

                        if (iErrCode == 0)
                        {
                            DS.C4.errorCode = 0;

                            if (fAutoFlush)
                                iErrCode = D4.flush();
                            else
                                iErrCode = D4.write();

                            if (iErrCode == 0)
                            {
                                // The record number is known only after the append; AddRowToCache
                                // then stamps the record-number column, takes the caller's
                                // reference and marks the row Unchanged.
                                dr.RecordNum = D4.recNo();
                                AddRowToCache(dr);
                                fSucceeded = true;
                            }
                            else
                            {
                                iLastErrorEx = iErrCode;
                                eLastError = ErrorCode.ecWriteRecordFailed;
                            }
                        }
                        else
                        {
                            iLastErrorEx = iErrCode;
                            eLastError = ErrorCode.ecAppendRecordFailed;
                        }
                    }
                    else
                    {
                        //insert fail
                        iLastErrorEx = iErrCode;
                        eLastError = ErrorCode.ecLockTableFailed;
                    }
                }
            }

            return fSucceeded;
        }

        /// <summary>
        /// Refuses while anyone besides the caller holds the row, and for rows that were never
        /// written. Deleting only sets the xBase deletion flag, so the record keeps its number and
        /// stays in the file until Pack. On success the caller's reference is released, so the row
        /// leaves the referenced set.
        /// </summary>
        public bool DeleteRecord(LSDataRow dr)
        {
            bool fSucceeded = false;
            int iErrCode;

            lock(D4)
            {
                if (dr.iRefCount > 1)
                {
                    eLastError = ErrorCode.ecRecordInUse;
                }
                else if (dr.RowState == DataRowState.Detached)
                {
                    eLastError = ErrorCode.ecRecordNeverAdded;
                }
                else
                {
                    DS.C4.errorCode = 0;

                    iErrCode = D4.go(dr.RecordNum);

                    if (iErrCode == 0)
                    {
                        DS.C4.errorCode = 0;

                        D4.deleteRec();

                        DS.C4.errorCode = 0;
                        if (fAutoFlush)
                            iErrCode = D4.flush();
                        else
                            iErrCode = D4.write();

                        if (iErrCode == 0)
                        {
                            dr.fDeleted = true;

                            //decrement the reference count, mark it as inactive for the cache
                            //pruning business
                            ReleaseRecord(dr);
                            fSucceeded = true;
                        }
                        else
                        {
                            iLastErrorEx = iErrCode;
                            eLastError = ErrorCode.ecWriteRecordFailed;
                        }
                    }
                    else
                    {
                        iLastErrorEx = iErrCode;
                        eLastError = ErrorCode.ecRecordMissing;
                    }
                }
            }

            return fSucceeded;
        }

        //**********************
        //	non public api
        //**********************

        //this one transfers the active record to the cache
        public int ReleaseRecord(LSDataRow dr)
        {
            // Drops one reference. When the last one goes, the row leaves the cache at once if the
            // cache is over its limit; otherwise it is parked on the dead list under the next
            // sequence number, to be revived by a later read or evicted oldest first. A count
            // already at 0 is left alone. Returns the remaining count; for example, 2 references
            // leave 1.
            lock(D4)
            {
                if (dr.iRefCount > 0)
                {
                    dr.iRefCount--;
                    if (dr.iRefCount == 0)
                    {
                        if (Rows.Count > iCacheLimit)
                        {
                            Rows.Remove(dr);
                        }
                        else
                        {
                            htDeadRows.Add(uiDeadNext, dr);
                            dr.uiDeadRowIndex = uiDeadNext++;
                        }
                    }
                }
            }

            return dr.iRefCount;
        }

        private bool GetField(uint uiColNum, out bool fValue)
        {
            Field4 F4 = (Field4)aF4[uiColNum];
            string strValue = F4.str();
            // Any other text, including a blank field, reads as true; SetField writes T or F.
            if (strValue == "F" || strValue == "N" || strValue == "0")
                fValue = false;
            else
                fValue = true;

            return true;
        }

        private bool GetField(uint uiColNum, out string strValue)
        {
            if (aF4[uiColNum] is Field4memo)
            {
                Field4memo F4M = (Field4memo)aF4[uiColNum];
                strValue = F4M.str();
            }
            else
            {
                Field4 F4 = (Field4)aF4[uiColNum];
                // Fixed character fields are padded with spaces on disk, so trailing spaces are
                // cut while memo text is returned whole. A value stored with its own trailing
                // spaces comes back without them.
                strValue = F4.str().TrimEnd(_acWhiteSpace);
            }

            return true;
        }

        private bool GetField(uint uiColNum, out int iValue)
        {
            Field4 F4 = (Field4)aF4[uiColNum];
            iValue = F4.getInt();

            return true;
        }

        private bool GetField(uint uiColNum, out uint uiValue)
        {
            Field4 F4 = (Field4)aF4[uiColNum];
            long lValue;
            // Read as a long so that a value stored in its old negative form keeps its bits.
            Int64.TryParse(F4.str(), out lValue);
            uiValue = (uint)lValue;

            return true;
        }

        private bool GetField(uint uiColNum, out long lValue)
        {
            Field4 F4 = (Field4)aF4[uiColNum];
            Int64.TryParse(F4.str(), out lValue);

            return true;
        }

        private bool GetField(uint uiColNum, out ulong ulValue)
        {
            Field4 F4 = (Field4)aF4[uiColNum];
            UInt64.TryParse(F4.str(), out ulValue);

            return true;
        }

        private bool GetField(uint uiColNum, out float flValue)
        {
            Field4 F4 = (Field4)aF4[uiColNum];
            flValue = (float)F4.getDouble();

            return true;
        }

        private bool GetField(uint uiColNum, out double dblValue)
        {
            Field4 F4 = (Field4)aF4[uiColNum];
            dblValue = F4.getDouble();

            return true;
        }

        /// <summary>
        /// Parses the 16-digit text written by SetField(DateTime) by position: 4 digits, then six
        /// 2-digit groups at offsets 4 to 14, passed in that order to the seven-part DateTime
        /// constructor, the last group, hundredths of a second, times ten as milliseconds. The text
        /// needs at least 16 characters, or Substring throws.
        /// </summary>
        private bool GetField(uint uiColNum, out DateTime dtValue)
        {
            string strDateTime;

            Field4 F4 = (Field4)aF4[uiColNum];
            strDateTime = F4.str();

            int iYYYY = Int32.Parse(strDateTime.Substring(0, 4));
            int iMM = Int32.Parse(strDateTime.Substring(4, 2));
            int iDD = Int32.Parse(strDateTime.Substring(6, 2));
            int iHH = Int32.Parse(strDateTime.Substring(8, 2));
            int iMin = Int32.Parse(strDateTime.Substring(10, 2));
            int iSS = Int32.Parse(strDateTime.Substring(12, 2));
            int iFF = Int32.Parse(strDateTime.Substring(14, 2));
            
            dtValue = new DateTime(iYYYY, iMM, iDD, iHH, iMin, iSS, iFF * 10);

            return true;
        }

        private bool GetField(uint uiColNum, out byte[] abValue)
        {
            bool fSucceeded = false;
            // A memo field is read at its current length; a fixed field always yields a buffer of
            // the full stored width.
            uint uiLength = auiMaxLengths[uiColNum];
            if (uiLength > 254)	//memofield
            {
                uiLength = ((Field4memo)aF4[uiColNum]).len();
                abValue = new byte[uiLength];
                // Succeeds only when bytes reports that it copied the whole current length.
                if (abValue != null && uiLength == ((Field4memo)aF4[uiColNum]).bytes(abValue, uiLength))
                {
                    //note if the physical length of the data is less than the client buffer
                    //the remaining bytes are not guaranteed to be empty, the client must use
                    //the current record's length of the Binary column (Binary => byte[] type in .NET).
                    fSucceeded = true;
                }
            }
            else
            {
                abValue = new byte[uiLength];
                if (abValue != null)
                {
                    ((Field4)aF4[uiColNum]).bytes(abValue, (int)uiLength);
                    //that void function will hide errors (newlens, correctlocks)
                    fSucceeded = true;

                    //note if the physical length of the data is less than the client buffer
                    //the remaining bytes are not guaranteed to be empty, the client must use
                    //the current record's length of the Binary column (Binary => byte[] type in .NET).
                }
            }

            return fSucceeded;

        }
	

        //end of the GetField functions
        //************
        //************
        //************
        //begin the GetFieldW functions

	
        private bool GetFieldW(uint uiColNum, out string strValue)
        {
            // Follows the same memo or fixed split and the same trailing-space trimming as
            // GetField(string).
            if (aF4[uiColNum] is Field4memo)
            {
                Field4memo F4M = (Field4memo)aF4[uiColNum];
                strValue = F4M.str();
            }
            else
            {
                Field4 F4 = (Field4)aF4[uiColNum];
                strValue = F4.str().TrimEnd(_acWhiteSpace);
            }

            return true;
        }
	
        //end the GetFieldW functions
        //*************
        //*************
        //*************
        //begin the SetField functions

        private bool SetField(uint uiColNum, bool fValue)
        {
            // Every SetField overload needs an open table and a column in range, and most also
            // check the stored length that SetSchema gave that type (1 here). A mismatch returns
            // false without assigning anything.
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] == 1)
                {
                    if (fValue)
                        ((Field4)aF4[uiColNum]).assign("T");
                    else
                        ((Field4)aF4[uiColNum]).assign("F");

                    return true;
                }
            }

            return false;
        }
	
        private bool SetField(uint uiColNum, string strValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                // The same 254 split used in Open chooses between the memo and the fixed field
                // object.
                if (auiMaxLengths[uiColNum] > 254)
                {
                    ((Field4memo)aF4[uiColNum]).assign(strValue);

                }
                else
                {
                    ((Field4)aF4[uiColNum]).assign(strValue);
                }

                return true;
            }

            return false;
        }	
	
        private bool SetField(uint uiColNum, int iValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                // 12 is the int width set in SetSchema; the uint overload checks 10, the 64-bit
                // and float overloads check 20, and the double overload checks 8.
                if (auiMaxLengths[uiColNum] == 12)
                {
                    ((Field4)aF4[uiColNum]).assignInt(iValue);
                    return true;
                }
            }
		
            return false;
        }
	
        private bool SetField(uint uiColNum, uint uiValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] == 10)
                {
                    ((Field4)aF4[uiColNum]).assign(uiValue.ToString().PadLeft(10));
                    return true;
                }
            }
		
            return false;
        }
	
        private bool SetField(uint uiColNum, long lValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] == 20)
                {
                    ((Field4)aF4[uiColNum]).assign(lValue.ToString().PadLeft(20));
                    return true;
                }
            }
		
            return false;
        }
	
        private bool SetField(uint uiColNum, ulong ulValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] == 20)
                {
                    ((Field4)aF4[uiColNum]).assign(ulValue.ToString().PadLeft(20));
                    return true;
                }
            }

            return false;
        }
	
        private bool SetField(uint uiColNum, float flValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] == 20)
                {
                    ((Field4)aF4[uiColNum]).assignDouble(flValue);
                    return true;
                }
            }

            return false;
        }
	
        private bool SetField(uint uiColNum, double dblValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] == 8)
                {
                    ((Field4)aF4[uiColNum]).assignDouble(dblValue);
                    return true;
                }
            }
            return false;
        }
	
        private bool SetField(uint uiColNum, DateTime dtValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                // Checked by type letter rather than length. The format is a 4-digit year followed
                // by month, day, 24-hour hour, minute, second and hundredths of a second, two
                // digits each, which is the layout GetField(DateTime) parses back.
                if (acR4Types[uiColNum] == 'T')
                {
                    //for dates, yyyyMMddHHmmssff
                    ((Field4)aF4[uiColNum]).assignDateTime(dtValue.ToString("yyyyMMddHHmmssff"));
                    return true;
                }
            }

            return false;
        }

        private bool SetField(uint uiColNum, Byte[] abValue)
        {
            if (fTableOpen && uiColNum < uiNumCols)
            {
                // Memo fields take the length as uint and fixed fields as int; the array must not
                // be null, because its Length is read.
                if (auiMaxLengths[uiColNum] > 254)	//memofield
                {
                    ((Field4memo)aF4[uiColNum]).assignBytes(abValue, (uint)abValue.Length);
                }
                else
                {
                    ((Field4)aF4[uiColNum]).assignBytes(abValue, abValue.Length);
                }

                return true;
            }

            return false;
        }
	
        //end the SetField functions
        //
        //*************
        //*************
        //*************
        //begin the SetFieldW functions

	
        private bool SetFieldW(uint uiColNum, string strValue)
        {
            // Assigns the text as Unicode to the memo or fixed field, chosen by the same 254 test;
            // the stored length here is already in bytes, since SetSchema doubled it.
            if (fTableOpen && uiColNum < uiNumCols)
            {
                if (auiMaxLengths[uiColNum] > 254)
                {
                    ((Field4memo)aF4[uiColNum]).assignUnicode(strValue);
                }
                else
                {
                    ((Field4)aF4[uiColNum]).assignUnicode(strValue);
                }

                return true;
            }

            return false;
        }	
    }
}
