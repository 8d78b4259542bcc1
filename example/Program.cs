/*
 * Opens (creating when new) a table of parts in the folder given, appends three records, reads
 * one back by key and one by record number, updates one, deletes one, packs and closes.
 */
using System;

namespace QuasaVan.DatabaseUtilities.Example
{
    public static class Program
    {
        public static int Main(string[] astrArgs)
        {
            // Exit codes used here are 2 for a wrong argument count, 1 for a failed open or
            // append, and 0 when the run reaches the end.
            if (astrArgs.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FOLDER");
                return 2;
            }

            LSDataColumn[] aColumns =
            {
                new LSDataColumn { strColumnName = "ID", eDataType = FieldType.ftInt },
                new LSDataColumn { strColumnName = "NAME", eDataType = FieldType.ftString, uiMaxLength = 20 },
                new LSDataColumn { strColumnName = "PRICE", eDataType = FieldType.ftFloat, uiPrecision = 2 },
                new LSDataColumn { strColumnName = "INSTOCK", eDataType = FieldType.ftBool },
            };
            LSDataKey[] aKeys =
            {
                new LSDataKey { strKeyName = "BYID", strKeyColumn1 = "ID", fUniqueKeys = true, fAscendingOrder = true },
            };

            LSDataSet ds = new LSDataSet(astrArgs[0]);
            // Passing true creates the table when it does not exist yet; on failure the table
            // comes back null and the reason is in ds.LastError.
            LSDataTable tbl = ds.OpenTable("parts", aColumns, aKeys, true);
            if (tbl == null)
            {
                Console.Error.WriteLine("OpenTable failed: " + ds.LastError);
                return 1;
            }
            Console.WriteLine("opened, NumRecords " + tbl.NumRecords);

            string[] astrNames = { "bolt", "nut", "washer" };
            LSDataRow dr;
            for (int i = 0; i < astrNames.Length; i++)
            {
                // Each pass takes a fresh row from NewRecord, fills all four columns and lets
                // WriteRecord append it. ReleaseRecord then gives back the reference so the row is
                // not left counted as in use.
                tbl.NewRecord(out dr);
                dr["ID"] = i + 1;
                dr["NAME"] = astrNames[i];
                // PRICE grows by 0.25 per record (0.25, 0.5, 0.75), and INSTOCK is false only for
                // i == 1, the "nut" record.
                dr["PRICE"] = 0.25f * (i + 1);
                dr["INSTOCK"] = i != 1;
                if (!tbl.WriteRecord(dr))
                {
                    Console.Error.WriteLine("WriteRecord failed: " + tbl.LastError);
                    tbl.Close();
                    return 1;
                }
                Console.WriteLine("appended record " + dr.RecordNum + ", NumRecords " + tbl.NumRecords);
                tbl.ReleaseRecord(dr);
            }

            // Looks up ID 2, the "nut" record, through BYID, the table's only key.
            if (tbl.ReadRecordByKey(2, out dr))
            {
                Console.WriteLine("by key 2: " + Describe(dr));
                tbl.ReleaseRecord(dr);
            }

            // Index -1 selects no key, leaving the natural record order that the record numbers
            // below count in.
            tbl.SelectIndex(-1);
            if (tbl.ReadRecordByNumber(1, out dr))
            {
                Console.WriteLine("by record 1: " + Describe(dr));
                dr["NAME"] = "hex bolt";
                tbl.WriteRecord(dr);
                Console.WriteLine("updated: " + Describe(dr) + ", NumRecords " + tbl.NumRecords);
                tbl.ReleaseRecord(dr);
            }

            // The && runs DeleteRecord only when the read found record 3.
            if (tbl.ReadRecordByNumber(3, out dr) && tbl.DeleteRecord(dr))
            {
                Console.WriteLine("deleted record 3, NumRecords " + tbl.NumRecords);
            }

            // NumRecords is printed both before and after Pack to show when the deleted "washer"
            // record leaves the table.
            tbl.Pack();
            Console.WriteLine("packed, NumRecords " + tbl.NumRecords);
            // Record numbers run from 1 to NumRecords inclusive, so this walks every record left
            // after packing.
            for (int iRec = 1; iRec <= tbl.NumRecords; iRec++)
            {
                if (tbl.ReadRecordByNumber(iRec, out dr))
                {
                    Console.WriteLine("record " + iRec + ": " + Describe(dr));
                    tbl.ReleaseRecord(dr);
                }
            }

            tbl.Close();
            Console.WriteLine("closed, NumRecords " + tbl.NumRecords);
            return 0;
        }

        /// <summary>
        /// Reads each column by name through the row's indexer and joins the values' text into one
        /// line for printing.
        /// </summary>
        private static string Describe(LSDataRow dr)
        {
            return "ID " + dr["ID"] + ", NAME " + dr["NAME"] + ", PRICE " + dr["PRICE"] + ", INSTOCK " + dr["INSTOCK"];
        }
    }
}
