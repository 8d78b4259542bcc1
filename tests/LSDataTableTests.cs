/*
 * Exercises LSDataTable against real files in a per-test temp folder: creating and reopening
 * tables, writing every field type and reading it back by key and by record number, switching
 * indexes, updating, deleting, packing, the row cache and its limit, flushing, locking, and
 * closing then opening again. Most tests write through one table object, close it, and reopen
 * through a fresh data set, so the reads come from the file and not from rows already held. Record
 * numbers start at 1, index -1 selects natural order, and key indexes follow the order of the key
 * array passed to OpenTable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace QuasaVan.DatabaseUtilities.Tests
{
    public class LSDataTableTests : TableTestBase
    {
        /// <summary>
        /// One column per FieldType plus three wider text and binary columns; the column names
        /// double as the keys of dictValues, and BIN is exactly as long as its 8-byte value.
        /// </summary>
        private static readonly LSDataColumn[] aAllTypes =
        {
            new LSDataColumn { strColumnName = "BOOL", eDataType = FieldType.ftBool },
            new LSDataColumn { strColumnName = "STR", eDataType = FieldType.ftString, uiMaxLength = 20 },
            new LSDataColumn { strColumnName = "INT", eDataType = FieldType.ftInt },
            new LSDataColumn { strColumnName = "UINT", eDataType = FieldType.ftUInt },
            new LSDataColumn { strColumnName = "LONG", eDataType = FieldType.ftLong },
            new LSDataColumn { strColumnName = "ULONG", eDataType = FieldType.ftULong },
            new LSDataColumn { strColumnName = "FLOAT", eDataType = FieldType.ftFloat, uiPrecision = 2 },
            new LSDataColumn { strColumnName = "DOUBLE", eDataType = FieldType.ftDouble },
            new LSDataColumn { strColumnName = "DATE", eDataType = FieldType.ftDateTime },
            new LSDataColumn { strColumnName = "BIN", eDataType = FieldType.ftBinary, uiMaxLength = 8 },
            new LSDataColumn { strColumnName = "STRW", eDataType = FieldType.ftStringW, uiMaxLength = 10 },
            new LSDataColumn { strColumnName = "MEMO", eDataType = FieldType.ftString, uiMaxLength = 300 },
            new LSDataColumn { strColumnName = "BINMEMO", eDataType = FieldType.ftBinary, uiMaxLength = 300 },
            new LSDataColumn { strColumnName = "WMEMO", eDataType = FieldType.ftStringW, uiMaxLength = 200 },
        };

        /// <summary>
        /// Values written to and expected back from each column, chosen at the edges: a negative
        /// INT, a UINT above int.MaxValue, the largest ulong, a float whose two decimals are exact
        /// in binary, non-ASCII text for the wide columns, and bytes that include 0 and 255.
        /// </summary>
        private static readonly Dictionary<string, object> dictValues = new Dictionary<string, object>
        {
            { "BOOL", true },
            { "STR", "hello" },
            { "INT", -42 },
            { "UINT", 3000000000u },
            { "LONG", -987654321012345678L },
            { "ULONG", 18446744073709551615UL },
            { "FLOAT", 3.25f },
            { "DOUBLE", Math.PI },
            { "DATE", new DateTime(2024, 2, 29, 23, 59, 58) },
            { "BIN", new byte[] { 0, 1, 2, 253, 254, 255, 0, 7 } },
            { "STRW", "Grüße Ωμέ" },
            { "MEMO", new string('m', 299) + "end" },
            { "BINMEMO", Enumerable.Range(0, 400).Select(i => (byte)i).ToArray() },
            { "WMEMO", string.Concat(Enumerable.Repeat("Ωμέγα ", 30)) },
        };

        /// <summary>
        /// Key 0 is the unique INT key, so every record written to alltypes needs its own INT;
        /// BYDATE and BYBOOL allow repeated values and serve the lookups by date and by logical
        /// value.
        /// </summary>
        private static readonly LSDataKey[] aAllTypesKeys =
        {
            new LSDataKey { strKeyName = "BYINT", strKeyColumn1 = "INT", fUniqueKeys = true, fAscendingOrder = true },
            new LSDataKey { strKeyName = "BYDATE", strKeyColumn1 = "DATE", fAscendingOrder = true },
            new LSDataKey { strKeyName = "BYBOOL", strKeyColumn1 = "BOOL", fAscendingOrder = true },
        };

        /// <summary>
        /// Opens or creates alltypes in a new data set on each call, so a reopen after Close reads
        /// from the file; when OpenTable returns null, the data set's LastError becomes the failure
        /// message.
        /// </summary>
        private LSDataTable OpenAllTypes()
        {
            LSDataSet ds = NewSet();
            LSDataTable tbl = ds.OpenTable("alltypes", aAllTypes, aAllTypesKeys, true);
            Assert.True(tbl != null, ds.LastError.ToString());
            return tbl;
        }

        /// <summary>
        /// Checks every column of a row against dictValues; the byte arrays pass because xUnit's
        /// equality comparer compares sequences element by element.
        /// </summary>
        private static void AssertAllValues(LSDataRow dr)
        {
            foreach (KeyValuePair<string, object> kv in dictValues)
            {
                Assert.Equal(kv.Value, dr[kv.Key]);
            }
        }

        /// <summary>
        /// Creating writes parts.dbf into the test folder; reopening with fCreate false in a new
        /// set finds the one record through key 0, which OpenParts leaves selected.
        /// </summary>
        [Fact]
        public void OpenTable_CreatesNewTableThenOpensItAgain()
        {
            LSDataTable tbl = OpenParts();
            Assert.True(File.Exists(Path.Combine(strFolder, "parts.dbf")));
            AddPart(tbl, 7, "gear");
            tbl.Close();

            tbl = OpenParts(false);
            Assert.Equal(1, tbl.NumRecords);
            LSDataRow dr;
            Assert.True(tbl.ReadRecordByKey(7, out dr));
            Assert.Equal("gear", dr["NAME"]);
        }

        [Fact]
        public void WriteRecord_AppendsEveryColumnAndCountsUp()
        {
            LSDataTable tbl = OpenAllTypes();
            for (int i = 1; i <= 2; i++)
            {
                LSDataRow dr;
                Assert.True(tbl.NewRecord(out dr));
                foreach (KeyValuePair<string, object> kv in dictValues)
                {
                    dr[kv.Key] = kv.Value;
                }
                // A distinct INT on each pass keeps the unique BYINT key from repeating; record
                // numbers and NumRecords both count from 1, so pass i expects i for each.
                dr["INT"] = i;
                Assert.True(tbl.WriteRecord(dr), tbl.LastError.ToString());
                Assert.Equal(i, dr.RecordNum);
                Assert.Equal(i, tbl.NumRecords);
            }
        }

        [Fact]
        public void EveryFieldType_ReadsBackByKeyAndByNumberAfterReopening()
        {
            LSDataTable tbl = OpenAllTypes();
            LSDataRow dr;
            tbl.NewRecord(out dr);
            foreach (KeyValuePair<string, object> kv in dictValues)
            {
                dr[kv.Key] = kv.Value;
            }
            Assert.True(tbl.WriteRecord(dr), tbl.LastError.ToString());
            tbl.NewRecord(out dr);
            // Copies every column from the first row, which Rows still holds after its write, then
            // changes INT to keep BYINT unique and changes BOOL so the BYBOOL lookup can tell the
            // two records apart; DATE stays the same in both.
            dr.ItemArray = tbl.Rows[0].ItemArray;
            dr["INT"] = 0;
            dr["BOOL"] = false;
            Assert.True(tbl.WriteRecord(dr), tbl.LastError.ToString());
            tbl.Close();

            // Reopening with the create flag still true is expected to keep both records; key 0
            // (BYINT) is selected, so -42 finds the first record.
            tbl = OpenAllTypes();
            Assert.True(tbl.ReadRecordByKey(-42, out dr), tbl.LastError.ToString());
            AssertAllValues(dr);
            tbl.ReleaseRecord(dr);

            // Evict the released row so that the read by number goes to the file again.
            tbl.CacheLimit = 0;
            // Natural order is required for reads by number; record 1 must come back with every
            // value intact and not flagged deleted, and record 2 carries the changed BOOL.
            Assert.True(tbl.SelectIndex(-1));
            dr = ReadNumber(tbl, 1);
            AssertAllValues(dr);
            Assert.False(dr.fDeleted);
            Assert.False((bool)ReadNumber(tbl, 2)["BOOL"]);

            // Date-time and logical keys find the records that are already cached.
            Assert.True(tbl.SelectIndex(1));
            // Both records hold the same DATE, and the lookup is expected to return record 1, the
            // first one holding it.
            Assert.True(tbl.ReadRecordByKey(dictValues["DATE"], out dr), tbl.LastError.ToString());
            Assert.Equal(1, dr.RecordNum);
            Assert.True(tbl.SelectIndex(2));
            // False matches only record 2, since record 1 holds true.
            Assert.True(tbl.ReadRecordByKey(false, out dr), tbl.LastError.ToString());
            Assert.Equal(2, dr.RecordNum);
        }

        [Fact]
        public void SelectIndex_SwitchesBetweenKeyAndNaturalOrder()
        {
            WriteParts(2);
            LSDataTable tbl = OpenParts(false);
            LSDataRow dr;

            // Right after opening, key 0 is selected, so a read by number fails with
            // ecIndexSelected; with -1 selected it is the other way round, and a read by key fails
            // with ecNoIndexSelected.
            Assert.False(tbl.ReadRecordByNumber(1, out dr));
            Assert.Equal(ErrorCode.ecIndexSelected, tbl.LastError);

            Assert.True(tbl.SelectIndex(-1));
            Assert.Equal("p1", ReadNumber(tbl, 1)["NAME"]);
            Assert.False(tbl.ReadRecordByKey(2, out dr));
            Assert.Equal(ErrorCode.ecNoIndexSelected, tbl.LastError);

            Assert.True(tbl.SelectIndex(0));
            Assert.True(tbl.ReadRecordByKey(2, out dr));
            Assert.Equal("p2", dr["NAME"]);
        }

        [Fact]
        public void ReadRecordByKey_FindsOnePartAndTwoPartKeys()
        {
            LSDataKey[] aKeys =
            {
                PartKeys()[0],
                new LSDataKey { strKeyName = "BYNAMEID", strKeyColumn1 = "NAME", strKeyColumn2 = "ID", fUniqueKeys = true, fAscendingOrder = true },
                new LSDataKey { strKeyName = "BYNAME", strKeyColumn1 = "NAME", fAscendingOrder = true },
            };
            // Both records hold the NAME nut, so only ID tells them apart on the two-part BYNAMEID
            // key, and BYNAME holds a repeated value; each row is released once it is written.
            LSDataTable tbl = NewSet().OpenTable("parts", PartColumns(), aKeys, true);
            tbl.ReleaseRecord(AddPart(tbl, 1, "nut"));
            tbl.ReleaseRecord(AddPart(tbl, 2, "nut"));
            tbl.Close();

            tbl = NewSet().OpenTable("parts", PartColumns(), aKeys, false);
            LSDataRow dr;
            Assert.True(tbl.ReadRecordByKey(2, out dr), tbl.LastError.ToString());
            Assert.Equal(2, dr.RecordNum);
            tbl.ReleaseRecord(dr);

            // A limit of 0 drops the released record-2 row, so the two-part lookup cannot be
            // answered from the cache; no record has ID 3, so the same NAME paired with 3 fails.
            tbl.CacheLimit = 0;
            Assert.True(tbl.SelectIndex(1));
            Assert.True(tbl.ReadRecordByKey("nut", 2, out dr), tbl.LastError.ToString());
            Assert.Equal(2, dr.RecordNum);
            Assert.False(tbl.ReadRecordByKey("nut", 3, out dr));

            // A non-unique key reads the first record holding it, and the cached row on a second read.
            Assert.True(tbl.SelectIndex(2));
            Assert.True(tbl.ReadRecordByKey("nut", out dr), tbl.LastError.ToString());
            Assert.Equal(1, dr.RecordNum);
            LSDataRow drAgain;
            Assert.True(tbl.ReadRecordByKey("nut", out drAgain), tbl.LastError.ToString());
            Assert.Same(dr, drAgain);
        }

        [Fact]
        public void WriteRecord_UpdatesAReadRow()
        {
            WriteParts(2);
            LSDataTable tbl = OpenParts(false);
            LSDataRow dr;
            // Writing a row that was read updates its record in place: after reopening, the new
            // NAME is found under the same key and NumRecords stays 2 rather than growing to 3.
            Assert.True(tbl.ReadRecordByKey(2, out dr));
            dr["NAME"] = "changed";
            Assert.True(tbl.WriteRecord(dr), tbl.LastError.ToString());
            tbl.Close();

            tbl = OpenParts(false);
            Assert.True(tbl.ReadRecordByKey(2, out dr));
            Assert.Equal("changed", dr["NAME"]);
            Assert.Equal(2, tbl.NumRecords);
        }

        [Fact]
        public void DeleteRecord_FlagsTheRecord()
        {
            WriteParts(2);
            LSDataTable tbl = OpenParts(false);
            LSDataRow dr;
            Assert.True(tbl.ReadRecordByKey(1, out dr));
            // ActiveRows drops to 0 because the deleted row no longer counts as held; the record
            // stays in the file with fDeleted set, so NumRecords is still 2 after reopening.
            Assert.True(tbl.DeleteRecord(dr), tbl.LastError.ToString());
            Assert.Equal(0, tbl.ActiveRows);
            tbl.Close();

            tbl = OpenParts(false);
            // Natural order, so the flagged record can still be read by number.
            tbl.SelectIndex(-1);
            Assert.True(ReadNumber(tbl, 1).fDeleted);
            Assert.False(ReadNumber(tbl, 2).fDeleted);
            Assert.Equal(2, tbl.NumRecords);
        }

        [Fact]
        public void Pack_RemovesFlaggedRecordsAndRenumbers()
        {
            WriteParts(3);
            LSDataTable tbl = OpenParts(false);
            tbl.SelectIndex(-1);
            Assert.True(tbl.DeleteRecord(ReadNumber(tbl, 2)));

            // Pack drops record 2 and moves the old record 3 down to number 2, so NumRecords is 2
            // and reading number 3 fails.
            Assert.True(tbl.Pack());
            Assert.Equal(2, tbl.NumRecords);
            Assert.Equal("p3", ReadNumber(tbl, 2)["NAME"]);
            LSDataRow dr;
            Assert.False(tbl.ReadRecordByNumber(3, out dr));
        }

        [Fact]
        public void Cache_KeepsReleasedRowsUpToTheLimitThenDropsTheOldest()
        {
            WriteParts(3);
            LSDataTable tbl = OpenParts(false);
            tbl.SelectIndex(-1);
            // Each read that is not yet released counts as active; once all three are released,
            // ActiveRows is 0 but the rows stay cached, and enumerating the table yields them in
            // record order.
            LSDataRow[] aRows = { ReadNumber(tbl, 1), ReadNumber(tbl, 2), ReadNumber(tbl, 3) };
            Assert.Equal(3, tbl.ActiveRows);

            foreach (LSDataRow dr in aRows)
            {
                Assert.Equal(0, tbl.ReleaseRecord(dr));
            }
            Assert.Equal(0, tbl.ActiveRows);
            Assert.Equal(new[] { 1, 2, 3 }, tbl.Cast<LSDataRow>().Select(dr => dr.RecordNum));

            // Lowering the limit to 1 keeps only record 3, the last one released; reading number 3
            // then returns that same cached object and makes it active again.
            tbl.CacheLimit = 1;
            Assert.Equal(new[] { 3 }, tbl.Cast<LSDataRow>().Select(dr => dr.RecordNum));
            Assert.Same(aRows[2], ReadNumber(tbl, 3));
            Assert.Equal(1, tbl.ActiveRows);
        }

        [Fact]
        public void AutoFlushOff_RecordReachesTheFileOnlyAfterFlush()
        {
            LSDataTable tbl = OpenParts();
            // With AutoFlush off, a second table object on the same file still sees 0 records
            // after the append and sees the record only once Flush has been called.
            tbl.AutoFlush = false;
            AddPart(tbl, 1, "bolt");

            LSDataTable tblOther = OpenParts(false);
            Assert.Equal(0, tblOther.NumRecords);
            tblOther.Close();

            Assert.True(tbl.Flush());
            tblOther = OpenParts(false);
            Assert.Equal(1, tblOther.NumRecords);
        }

        [Fact]
        public void LockAllAndUnlock_SucceedOnlyWhileOpenAndNotHeldByAnother()
        {
            LSDataTable tbl = OpenParts();
            LSDataTable tblOther = OpenParts(false);
            // Locks are exclusive across table objects: the second LockAll fails while the first
            // holds the lock and succeeds once it is released; after Close, both LockAll and
            // Unlock return false.
            Assert.True(tbl.LockAll());
            Assert.False(tblOther.LockAll());
            Assert.True(tbl.Unlock());
            Assert.True(tblOther.LockAll());
            tblOther.Close();
            tbl.Close();
            Assert.False(tbl.LockAll());
            Assert.False(tbl.Unlock());
        }

        [Fact]
        public void CloseThenOpen_RefusesWorkWhileClosedAndBringsRecordsBack()
        {
            WriteParts(2);
            LSDataTable tbl = OpenParts(false);
            LSDataRow dr;
            Assert.True(tbl.ReadRecordByKey(1, out dr));
            dr["NAME"] = "x";
            // The NAME edit is never written, so the table reopened later still reads p1.
            tbl.Close();

            // A closed table reports 0 records and refuses writes, new records and reads with
            // ecTableNotOpen; Open on the same object restores access to the records in the file.
            Assert.Equal(0, tbl.NumRecords);
            Assert.False(tbl.WriteRecord(dr));
            Assert.Equal(ErrorCode.ecTableNotOpen, tbl.LastError);
            Assert.False(tbl.NewRecord(out dr));
            Assert.False(tbl.ReadRecordByKey(1, out dr));
            Assert.Equal(ErrorCode.ecTableNotOpen, tbl.LastError);

            Assert.True(tbl.Open(false));
            Assert.Equal(2, tbl.NumRecords);
            Assert.True(tbl.ReadRecordByKey(1, out dr));
            Assert.Equal("p1", dr["NAME"]);
        }
    }
}
