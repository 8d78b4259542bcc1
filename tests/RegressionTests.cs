/*
 * Pins three behaviours of the table layer: asking one data set twice for the same table name
 * returns the same object, a key on a wide-string column is searched with a plain string, and a
 * date-time column keeps fractions of a second. The last two tests write through one data set and
 * read through a fresh one, so the values come from the file.
 */
using System;
using Xunit;

namespace QuasaVan.DatabaseUtilities.Tests
{
    public class RegressionTests : TableTestBase
    {
        [Fact]
        public void OpenTable_ReturnsTheTableItHoldsUnderThatName()
        {
            LSDataSet ds = NewSet();
            LSDataTable tbl = ds.OpenTable("parts", PartColumns(), PartKeys(), true);
            Assert.NotNull(tbl);
            // The second OpenTable call with the same name hands back the table this set already
            // holds, not a new object.
            Assert.Same(tbl, ds.OpenTable("parts", PartColumns(), PartKeys(), true));
        }

        [Fact]
        public void ReadRecordByKey_SeeksByTheSelectedKeysColumnType()
        {
            LSDataColumn[] aColumns =
            {
                new LSDataColumn { strColumnName = "NAME", eDataType = FieldType.ftStringW, uiMaxLength = 10 },
                new LSDataColumn { strColumnName = "ID", eDataType = FieldType.ftInt },
            };
            LSDataKey[] aKeys =
            {
                new LSDataKey { strKeyName = "K0", strKeyColumn1 = "ID", fUniqueKeys = true, fAscendingOrder = true },
                new LSDataKey { strKeyName = "K1", strKeyColumn1 = "NAME", fUniqueKeys = true, fAscendingOrder = true },
            };
            LSDataTable tbl = NewSet().OpenTable("wide", aColumns, aKeys, true);
            LSDataRow dr;
            tbl.NewRecord(out dr);
            dr["NAME"] = "abc";
            dr["ID"] = 5;
            Assert.True(tbl.WriteRecord(dr));
            tbl.Close();

            tbl = NewSet().OpenTable("wide", aColumns, aKeys, false);
            // Index 1 is the key on the ftStringW NAME column; a plain string seek must find the
            // record that was written with ID 5.
            Assert.True(tbl.SelectIndex(1));
            Assert.True(tbl.ReadRecordByKey("abc", out dr), tbl.LastError.ToString());
            Assert.Equal(5, dr["ID"]);
        }

        [Fact]
        public void DateTime_KeepsHundredthsOfASecond()
        {
            LSDataColumn[] aColumns = { new LSDataColumn { strColumnName = "WHEN", eDataType = FieldType.ftDateTime } };
            // 500 milliseconds is 50 hundredths of a second, so an exact match on reading back
            // shows the fraction survives the file.
            DateTime dt = new DateTime(2024, 5, 6, 10, 30, 15, 500);
            // With null keys the table has no index, so the later read by number works without
            // SelectIndex(-1).
            LSDataTable tbl = NewSet().OpenTable("times", aColumns, null, true);
            LSDataRow dr;
            tbl.NewRecord(out dr);
            dr["WHEN"] = dt;
            Assert.True(tbl.WriteRecord(dr));
            tbl.Close();

            tbl = NewSet().OpenTable("times", aColumns, null, false);
            Assert.Equal(dt, ReadNumber(tbl, 1)["WHEN"]);
        }
    }
}
