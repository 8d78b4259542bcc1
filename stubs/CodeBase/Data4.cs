/*
 * Stand-in for the CodeBase engine's .NET classes, holding only the members this library calls.
 * Data4 keeps one table in memory while it is open: its fields, its tags, its records with their
 * deleted flags, and a record buffer that Field4 and Field4memo read and assign. The file on disk
 * holds the same things in the stand-in's own layout and is written by create, flush, pack,
 * memoCompress and, when something changed, close. A lockAll is held until unlock or close, and
 * other openers of the same file in the process are refused it meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CodeBase
{
    internal class Record
    {
        public bool fDeleted;
        public byte[][] aValues;

        public Record Copy()
        {
            Record rec = new Record { fDeleted = fDeleted, aValues = new byte[aValues.Length][] };
            for (int i = 0; i < aValues.Length; i++)
            {
                rec.aValues[i] = (byte[])aValues[i].Clone();
            }
            return rec;
        }
    }

    public class Data4
    {
        // The stand-in's own failure codes.
        private const int iErrFile = -10;
        private const int iErrRecord = -20;
        private const int iErrNotFound = -30;
        private const int iErrUnique = -40;
        private const int iErrTag = -50;
        private const int iErrClosed = -60;
        // Positive: the table is locked by another opener of the same file.
        private const int iLocked = 50;

        /// <summary>
        /// The Data4 holding lockAll on each file's full path, shared by every opener in the process.
        /// </summary>
        private static readonly Dictionary<string, Data4> dictLocks = new Dictionary<string, Data4>();

        private const string strMagic = "CODEBASE-STANDIN-1";

        private Code4 c4;
        private string strPath;
        internal List<FieldDef> aFields;
        internal List<TagDef> aTags;
        /// <summary>
        /// Null while no file is open.
        /// </summary>
        private List<Record> aRecords;
        internal Record recBuffer;
        private int iRecNo;
        private TagDef tagSelected;
        private bool fChanged;

        public int create(ref Code4 code4, string path, ref Field4info fields, ref Tag4info tags)
        {
            c4 = code4;
            aFields = new List<FieldDef>(fields.aFields);
            aTags = tags == null ? new List<TagDef>() : new List<TagDef>(tags.aTags);
            if (aTags.Exists(tag => Array.IndexOf(TagFields(tag), -1) >= 0))
            {
                return Fail(iErrTag);
            }

            strPath = Path.GetFullPath(path);
            aRecords = new List<Record>();
            Reset();
            int iErr = Save();
            if (iErr != 0)
            {
                aRecords = null;
            }
            return iErr;
        }

        public int open(ref Code4 code4, string path)
        {
            c4 = code4;
            try
            {
                using (BinaryReader br = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
                {
                    if (br.ReadString() != strMagic)
                    {
                        throw new InvalidDataException(path);
                    }

                    List<FieldDef> aNewFields = new List<FieldDef>();
                    for (int i = br.ReadInt32(); i > 0; i--)
                    {
                        aNewFields.Add(new FieldDef { strName = br.ReadString(), cType = br.ReadChar(), iLen = br.ReadInt32(), iDec = br.ReadInt32() });
                    }

                    List<TagDef> aNewTags = new List<TagDef>();
                    for (int i = br.ReadInt32(); i > 0; i--)
                    {
                        aNewTags.Add(new TagDef { strName = br.ReadString(), strExpr = br.ReadString(), sUnique = br.ReadInt16(), usDescending = br.ReadUInt16() });
                    }

                    List<Record> aNewRecords = new List<Record>();
                    for (int i = br.ReadInt32(); i > 0; i--)
                    {
                        Record rec = new Record { fDeleted = br.ReadBoolean(), aValues = new byte[aNewFields.Count][] };
                        for (int iField = 0; iField < aNewFields.Count; iField++)
                        {
                            rec.aValues[iField] = br.ReadBytes(br.ReadInt32());
                        }
                        aNewRecords.Add(rec);
                    }

                    aFields = aNewFields;
                    aTags = aNewTags;
                    aRecords = aNewRecords;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is FormatException)
            {
                return Fail(iErrFile);
            }

            strPath = Path.GetFullPath(path);
            Reset();
            return 0;
        }

        public int close()
        {
            int iErr = 0;
            if (aRecords != null && fChanged)
            {
                iErr = Save();
            }
            unlock();
            aRecords = null;
            return iErr;
        }

        public void select()
        {
            tagSelected = null;
        }

        public void select(string tag)
        {
            TagDef tagFound = aRecords == null ? null : aTags.Find(t => string.Equals(t.strName, tag, StringComparison.OrdinalIgnoreCase));
            if (tagFound == null)
            {
                Fail(iErrTag);
            }
            else
            {
                tagSelected = tagFound;
            }
        }

        public int seek(string key)
        {
            return Seek(rec => KeyOf(tagSelected, rec).StartsWith(key, StringComparison.Ordinal));
        }

        public int seek(string key, short len)
        {
            byte[] abKey = Encoding.Unicode.GetBytes(key);
            return seek(Encoding.Latin1.GetString(abKey, 0, Math.Min(len, abKey.Length)));
        }

        public int seek(double key)
        {
            int iField = tagSelected == null ? -1 : TagFields(tagSelected)[0];
            return Seek(rec => Field4.Number(aFields[iField].cType, rec.aValues[iField]) == key);
        }

        public int go(int recNo)
        {
            if (aRecords == null || recNo < 1 || recNo > aRecords.Count)
            {
                return Fail(iErrRecord);
            }
            iRecNo = recNo;
            recBuffer = aRecords[recNo - 1].Copy();
            return 0;
        }

        public int recNo()
        {
            return iRecNo;
        }

        public int recCount()
        {
            return aRecords == null ? 0 : aRecords.Count;
        }

        public int deleted()
        {
            return recBuffer.fDeleted ? 1 : 0;
        }

        public int appendStart()
        {
            return aRecords == null ? Fail(iErrClosed) : 0;
        }

        public void blank()
        {
            for (int i = 0; i < aFields.Count; i++)
            {
                FieldDef fd = aFields[i];
                byte[] ab = new byte[fd.IsMemo ? 0 : fd.iLen];
                if ("CLNF".IndexOf(fd.cType) >= 0)
                {
                    Array.Fill(ab, (byte)' ');
                }
                recBuffer.aValues[i] = ab;
            }
        }

        public void recall()
        {
            recBuffer.fDeleted = false;
        }

        public void deleteRec()
        {
            recBuffer.fDeleted = true;
        }

        public int append()
        {
            if (aRecords == null)
            {
                return Fail(iErrClosed);
            }

            foreach (TagDef tag in aTags)
            {
                if (tag.sUnique != 0)
                {
                    string strKey = KeyOf(tag, recBuffer);
                    if (aRecords.Exists(rec => KeyOf(tag, rec) == strKey))
                    {
                        return Fail(iErrUnique);
                    }
                }
            }

            aRecords.Add(recBuffer.Copy());
            iRecNo = aRecords.Count;
            fChanged = true;
            return 0;
        }

        public int write()
        {
            if (aRecords == null || iRecNo < 1 || iRecNo > aRecords.Count)
            {
                return Fail(iErrRecord);
            }
            aRecords[iRecNo - 1] = recBuffer.Copy();
            fChanged = true;
            return 0;
        }

        /// <summary>
        /// Stores the buffer when it stands on a record, then saves the file.
        /// </summary>
        public int flush()
        {
            int iErr = iRecNo > 0 ? write() : 0;
            return iErr != 0 ? iErr : Save();
        }

        public int pack()
        {
            if (aRecords == null)
            {
                return Fail(iErrClosed);
            }
            aRecords.RemoveAll(rec => rec.fDeleted);
            Reset();
            return Save();
        }

        /// <summary>
        /// Memo values are kept whole in the records, so there is nothing to compress.
        /// </summary>
        public int memoCompress()
        {
            return aRecords == null ? Fail(iErrClosed) : 0;
        }

        public int lockAll()
        {
            if (aRecords == null)
            {
                return iErrClosed;
            }
            // The lock is recorded only in this static dictionary, so it binds openers inside one
            // process. In this stub a second process opening the same file sees no lock, unlike
            // CodeBase, whose lockAll locks the file itself for other programs too.
            lock(dictLocks)
            {
                Data4 d4Holder;
                if (dictLocks.TryGetValue(strPath, out d4Holder) && d4Holder != this)
                {
                    return iLocked;
                }
                dictLocks[strPath] = this;
            }
            return 0;
        }

        public int unlock()
        {
            if (aRecords == null)
            {
                return iErrClosed;
            }
            lock(dictLocks)
            {
                Data4 d4Holder;
                if (dictLocks.TryGetValue(strPath, out d4Holder) && d4Holder == this)
                {
                    dictLocks.Remove(strPath);
                }
            }
            return 0;
        }

        internal int FieldIndex(string strName)
        {
            return aFields == null ? -1 : aFields.FindIndex(fd => string.Equals(fd.strName, strName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The positions of the fields in a tag's expression, -1 for a name that isn't a field.
        /// </summary>
        private int[] TagFields(TagDef tag)
        {
            return Array.ConvertAll(tag.strExpr.Split('+'), strPart => FieldIndex(strPart.Trim()));
        }

        private int Fail(int iErr)
        {
            c4.errorCode = iErr;
            return iErr;
        }

        /// <summary>
        /// No current record, a blank buffer and natural order.
        /// </summary>
        private void Reset()
        {
            iRecNo = 0;
            recBuffer = new Record { aValues = new byte[aFields.Count][] };
            blank();
            tagSelected = null;
            fChanged = false;
        }

        /// <summary>
        /// The stored text of the tag's fields run together; 'T' gives its digits, every other
        /// type its stored bytes, one character per byte.
        /// </summary>
        private string KeyOf(TagDef tag, Record rec)
        {
            StringBuilder sb = new StringBuilder();
            foreach (int iField in TagFields(tag))
            {
                byte[] ab = rec.aValues[iField];
                sb.Append(aFields[iField].cType == 'T' ? Field4.Text('T', ab) : Encoding.Latin1.GetString(ab));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Loads the first matching record in the selected tag's order.
        /// </summary>
        private int Seek(Predicate<Record> fMatches)
        {
            if (aRecords == null || tagSelected == null)
            {
                return Fail(iErrTag);
            }

            int iFound = 0;
            string strFoundKey = null;
            for (int i = 0; i < aRecords.Count; i++)
            {
                if (fMatches(aRecords[i]))
                {
                    string strKey = KeyOf(tagSelected, aRecords[i]);
                    int iOrder = iFound == 0 ? -1 : string.CompareOrdinal(strKey, strFoundKey);
                    if (tagSelected.usDescending != 0 && iFound != 0)
                    {
                        iOrder = -iOrder;
                    }
                    if (iOrder < 0)
                    {
                        iFound = i + 1;
                        strFoundKey = strKey;
                    }
                }
            }

            return iFound == 0 ? Fail(iErrNotFound) : go(iFound);
        }

        private int Save()
        {
            if (aRecords == null)
            {
                return Fail(iErrClosed);
            }

            try
            {
                using (BinaryWriter bw = new BinaryWriter(File.Create(strPath), Encoding.UTF8))
                {
                    bw.Write(strMagic);
                    bw.Write(aFields.Count);
                    foreach (FieldDef fd in aFields)
                    {
                        bw.Write(fd.strName);
                        bw.Write(fd.cType);
                        bw.Write(fd.iLen);
                        bw.Write(fd.iDec);
                    }
                    bw.Write(aTags.Count);
                    foreach (TagDef tag in aTags)
                    {
                        bw.Write(tag.strName);
                        bw.Write(tag.strExpr);
                        bw.Write(tag.sUnique);
                        bw.Write(tag.usDescending);
                    }
                    bw.Write(aRecords.Count);
                    foreach (Record rec in aRecords)
                    {
                        bw.Write(rec.fDeleted);
                        foreach (byte[] ab in rec.aValues)
                        {
                            bw.Write(ab.Length);
                            bw.Write(ab);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Fail(iErrFile);
            }

            fChanged = false;
            return 0;
        }
    }
}
