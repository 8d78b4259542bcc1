/*
 * Stand-in for the CodeBase engine's .NET classes, holding only the members this library calls.
 * Code4 carries the settings and the last error code; Field4info and Tag4info collect the field
 * and tag definitions that Data4.create writes into a new table file.
 */
using System;
using System.Collections.Generic;

namespace CodeBase
{
    public class Code4
    {
        // Settings the library fills in; the stand-in keeps them but does not act on them.
        public int accessMode;
        public int autoOpen;
        public int compatibility;
        public int errOff;
        public int errDefaultUnique;
        public int memSizeMemo;
        /// <summary>
        /// Set by Data4 to its non-zero code when a call fails; callers zero it first.
        /// </summary>
        public int errorCode;
    }

    internal class FieldDef
    {
        public string strName;
        public char cType;
        public int iLen;
        public int iDec;

        /// <summary>
        /// 'M' and 'X' fields keep whole values of any length; the rest are fixed-width.
        /// </summary>
        public bool IsMemo
        {
            get
            {
                return cType == 'M' || cType == 'X';
            }
        }
    }

    internal class TagDef
    {
        public string strName;
        public string strExpr;
        public short sUnique;
        public ushort usDescending;
    }

    public class Field4info
    {
        internal List<FieldDef> aFields = new List<FieldDef>();

        public Field4info(ref Code4 c4)
        {
        }

        public int add(string name, char type, int len, int dec, ushort nulls)
        {
            aFields.Add(new FieldDef { strName = name, cType = type, iLen = len, iDec = dec });
            return 0;
        }
    }

    public class Tag4info
    {
        internal List<TagDef> aTags = new List<TagDef>();

        public Tag4info(Code4 c4)
        {
        }

        public Tag4info(Data4 d4)
        {
            aTags.AddRange(d4.aTags);
        }

        /// <summary>
        /// The filter is not kept: this library always passes null.
        /// </summary>
        public int add(string name, string expr, string filter, short unique, ushort descending)
        {
            aTags.Add(new TagDef { strName = name, strExpr = expr, sUnique = unique, usDescending = descending });
            return 0;
        }
    }
}
