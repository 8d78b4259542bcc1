/*
 * Shared setup for the table tests: each test instance gets its own temp folder, and every data
 * set made through NewSet is recorded so Dispose can close its tables before the folder is
 * removed. Helpers build the two-column parts table, add single parts or write a numbered run of
 * them, and read records by number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace QuasaVan.DatabaseUtilities.Tests
{
    /// <summary>
    /// Gives each test a fresh temp folder, and closes every table its data sets opened.
    /// </summary>
    public abstract class TableTestBase : IDisposable
    {
        protected readonly string strFolder;
        /// <summary>
        /// Every data set the test creates, so Dispose can reach all of their tables.
        /// </summary>
        private readonly List<LSDataSet> aSets = new List<LSDataSet>();

        protected TableTestBase()
        {
            // A GUID in N format makes the folder name unique to each test instance, so tests
            // never share files.
            strFolder = Path.Combine(Path.GetTempPath(), "lsdt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
        }

        public void Dispose()
        {
            // Tables are closed before the recursive delete, so the delete does not run while the
            // tables still have the folder's files open.
            foreach (LSDataSet ds in aSets)
            {
                foreach (LSDataTable tbl in ds.Tables)
                {
                    tbl.Close();
                }
            }
            Directory.Delete(strFolder, true);
        }

        protected LSDataSet NewSet()
        {
            LSDataSet ds = new LSDataSet(strFolder);
            aSets.Add(ds);
            return ds;
        }

        /// <summary>
        /// ID is an ftInt and NAME a string with a maximum length of uiNameLength, which is 10
        /// unless the caller gives another value.
        /// </summary>
        protected static LSDataColumn[] PartColumns(uint uiNameLength = 10)
        {
            return new[]
            {
                new LSDataColumn { strColumnName = "ID", eDataType = FieldType.ftInt },
                new LSDataColumn { strColumnName = "NAME", eDataType = FieldType.ftString, uiMaxLength = uiNameLength },
            };
        }

        protected static LSDataKey[] PartKeys()
        {
            return new[] { new LSDataKey { strKeyName = "BYID", strKeyColumn1 = "ID", fUniqueKeys = true, fAscendingOrder = true } };
        }

        /// <summary>
        /// The parts table (ID, NAME) keyed on ID, in a new data set; key 0 is selected.
        /// </summary>
        protected LSDataTable OpenParts(bool fCreate = true)
        {
            LSDataSet ds = NewSet();
            LSDataTable tbl = ds.OpenTable("parts", PartColumns(), PartKeys(), fCreate);
            Assert.True(tbl != null, ds.LastError.ToString());
            return tbl;
        }

        /// <summary>
        /// Appends one part and returns its row still held, so the caller decides whether to
        /// release it.
        /// </summary>
        protected static LSDataRow AddPart(LSDataTable tbl, int iId, string strName)
        {
            LSDataRow dr;
            Assert.True(tbl.NewRecord(out dr));
            dr["ID"] = iId;
            dr["NAME"] = strName;
            Assert.True(tbl.WriteRecord(dr), tbl.LastError.ToString());
            return dr;
        }

        /// <summary>
        /// Writes parts 1 to iCount named p1, p2, ... and closes the table.
        /// </summary>
        protected void WriteParts(int iCount)
        {
            LSDataTable tbl = OpenParts();
            for (int i = 1; i <= iCount; i++)
            {
                tbl.ReleaseRecord(AddPart(tbl, i, "p" + i));
            }
            tbl.Close();
        }

        /// <summary>
        /// Fails the test with the table's LastError when the read fails, which happens while a key
        /// index is selected.
        /// </summary>
        protected static LSDataRow ReadNumber(LSDataTable tbl, int iRecordNum)
        {
            LSDataRow dr;
            Assert.True(tbl.ReadRecordByNumber(iRecordNum, out dr), tbl.LastError.ToString());
            return dr;
        }
    }
}
