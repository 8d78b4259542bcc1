/*
 * Opens dBase-style tables and keeps them in the inherited Tables collection. The constructor
 * configures one CodeBase engine object and stores the data folder. OpenTable then turns a name
 * into a .dbf path and returns a table already held under that name; otherwise it builds a new
 * table, applies columns and keys, opens it and stores it. Every failure returns null and leaves a
 * code in LastError, which successful calls never reset.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;

namespace QuasaVan.DatabaseUtilities
{
    public class LSDataSet : DataSet
    {
        public CodeBase.Code4 C4;

        public String strDBLocation;
        ErrorCode eLastError;

        public ErrorCode LastError
        {
            get
            {
                return eLastError;
            }
        }

        public LSDataSet(String strDBFolder)
        {
            C4 = new CodeBase.Code4();
            C4.accessMode = 2;
            C4.autoOpen = 1;
            C4.compatibility = 30;
            C4.errOff = 1;
            C4.errDefaultUnique = 20;
            C4.memSizeMemo = 64;

            strDBLocation = strDBFolder;
        }

        public LSDataTable OpenTable(String strTableName,
            LSDataColumn[] aTblColInfo, LSDataKey[] aTblKeyInfo,
            bool fCreateIfNew)
        {
            Debug.Print("LSDataSet: OpenTable()");

            if (strTableName == null || strTableName == "")
            {
                eLastError = ErrorCode.ecNoTableNameSpecified;
                return null;
            }

            // Only the text before the first dot names the file, so "orders.old" maps to
            // orders.dbf.
            int iTableSuffix = strTableName.IndexOf('.');
            String strTableDB;
            if (iTableSuffix >= 0)
            {
                strTableDB = strTableName.Substring(0, iTableSuffix);
            }
            else
            {
                strTableDB = strTableName;
            }

            // The lookup uses the full name as given, dot and suffix included.
            LSDataTable lsTable = (LSDataTable)Tables[strTableName];
            if (lsTable != null)
            {
                return lsTable;
            }

            // File extension
            strTableDB += ".dbf";

            // Create the full DB path
            String strDBFullFileName;
            // With a null folder the bare file name is used as it stands.
            if (strDBLocation != null)
            {
                strDBFullFileName = Path.Combine(strDBLocation, strTableDB);
            }
            else
            {
                strDBFullFileName = strTableDB;
            }

            lsTable = new LSDataTable(this, strDBFullFileName);
            if (lsTable == null)
            {
                eLastError = ErrorCode.ecAllocDataTableFailed;
                return null;
            }


            // The && chain stops at the first failing step, so a bad schema skips the index setup
            // and the open, and the table is added only when all three succeed.
            if (lsTable.SetSchema(aTblColInfo) &&
                lsTable.SetIndexInfo(aTblKeyInfo) &&
                lsTable.Open(fCreateIfNew))
            {
                // Add table object to the list of our tables under this DataSet, held under the
                // name as given so that the lookup above finds it
                lsTable.TableName = strTableName;
                Tables.Add(lsTable);
                Debug.Print("LSDataSet: OpenTable() SUCCESS");
                return lsTable;
            }
            else
            {
                eLastError = lsTable.LastError;
                Debug.Print("LSDataSet: OpenTable() FAILED");
                return null;
            }
        }
    }


}
