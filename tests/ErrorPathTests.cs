/*
 * Checks that opening a table, reading it and writing it fail with the expected ErrorCode when
 * given bad input. OpenTable reports failures through the set's LastError and returns a null
 * table; record and index calls return false and set the table's LastError. Each test builds its
 * table through the shared base-class helpers.
 */
using Xunit;

namespace QuasaVan.DatabaseUtilities.Tests
{
    public class ErrorPathTests : TableTestBase
    {
        /// <summary>
        /// Asserts that the open fails and hands back the set's error for the caller to compare.
        /// </summary>
        private ErrorCode OpenError(string strName, LSDataColumn[] aColumns, LSDataKey[] aKeys, bool fCreate)
        {
            LSDataSet ds = NewSet();
            Assert.Null(ds.OpenTable(strName, aColumns, aKeys, fCreate));
            return ds.LastError;
        }

        /// <summary>
        /// A single unique key named K on one column, so a bad column name can be tried on its own.
        /// </summary>
        private static LSDataKey[] KeyOn(string strColumn)
        {
            return new[] { new LSDataKey { strKeyName = "K", strKeyColumn1 = strColumn, fUniqueKeys = true } };
        }

        [Fact]
        public void OpenTable_RefusesBadNamesSchemasKeysAndWidths()
        {
            Assert.Equal(ErrorCode.ecNoTableNameSpecified, OpenError("", PartColumns(), null, true));
            Assert.Equal(ErrorCode.ecTableDoesNotExist, OpenError("missing", PartColumns(), null, false));
            // Eleven characters is one more than a column name may have, and it is reported as a
            // schema type error.
            LSDataColumn[] aLongName = { new LSDataColumn { strColumnName = "ELEVENCHARS", eDataType = FieldType.ftInt } };
            Assert.Equal(ErrorCode.ecInvalidDataTypeInSchema, OpenError("t", aLongName, null, true));
            Assert.Equal(ErrorCode.ecNoSchemaSpecified, OpenError("t", new LSDataColumn[0], null, true));
            // NOPE is not a column of the parts schema.
            Assert.Equal(ErrorCode.ecInvalidKey1InfoSpecified, OpenError("t", PartColumns(), KeyOn("NOPE"), true));
            Assert.Equal(ErrorCode.ecInvalidKey1FieldSpecified, OpenError("t", PartColumns(300), KeyOn("NAME"), true));

            WriteParts(1);
            // The file written by WriteParts is reopened with the columns PartColumns(12) gives,
            // which the open reports as a mismatch with the stored schema.
            Assert.Equal(ErrorCode.ecSchemaMismatch, OpenError("parts", PartColumns(12), PartKeys(), false));
        }

        [Fact]
        public void Reads_RefuseBadRecordNumbersKeysAndIndexes()
        {
            WriteParts(2);
            LSDataTable tbl = OpenParts(false);
            LSDataRow dr;

            Assert.False(tbl.ReadRecordByKey(99, out dr));
            Assert.Equal(ErrorCode.ecRecordNotFound, tbl.LastError);
            Assert.False(tbl.ReadRecordByKey(null, out dr));
            Assert.Equal(ErrorCode.ecNoKeyValueSpecified, tbl.LastError);
            // Index 1 names no key of this table.
            Assert.False(tbl.SelectIndex(1));
            Assert.Equal(ErrorCode.ecSpecifiedKeyDoesNotExist, tbl.LastError);

            Assert.True(tbl.SelectIndex(-1));
            // Record numbers start at 1, so 0 is invalid. Record 3 lies past the two written
            // records and is reported as not found instead.
            Assert.False(tbl.ReadRecordByNumber(0, out dr));
            Assert.Equal(ErrorCode.ecInvalidRecordNumber, tbl.LastError);
            Assert.False(tbl.ReadRecordByNumber(3, out dr));
            Assert.Equal(ErrorCode.ecRecordNotFound, tbl.LastError);
        }

        [Fact]
        public void Writes_RefuseDuplicateKeysRowsInUseAndRowsNeverAdded()
        {
            LSDataTable tbl = OpenParts();
            tbl.ReleaseRecord(AddPart(tbl, 1, "bolt"));
            LSDataRow dr;
            tbl.NewRecord(out dr);
            dr["ID"] = 1;
            dr["NAME"] = "again";
            // ID 1 already exists under the unique key, so the append fails and the count stays at
            // 1.
            Assert.False(tbl.WriteRecord(dr));
            Assert.Equal(ErrorCode.ecAppendRecordFailed, tbl.LastError);
            Assert.Equal(1, tbl.NumRecords);

            Assert.False(tbl.DeleteRecord(dr));
            Assert.Equal(ErrorCode.ecRecordNeverAdded, tbl.LastError);

            // Two reads without ReleaseRecord leave two references outstanding, so DeleteRecord
            // refuses the row as in use.
            Assert.True(tbl.ReadRecordByKey(1, out dr));
            Assert.True(tbl.ReadRecordByKey(1, out dr));
            Assert.False(tbl.DeleteRecord(dr));
            Assert.Equal(ErrorCode.ecRecordInUse, tbl.LastError);
        }
    }
}
