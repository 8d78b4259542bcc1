/*
 * Stand-in for the CodeBase engine's .NET classes, holding only the members this library calls.
 * Field4 reads and assigns one fixed-width field, and Field4memo one memo field, in the record
 * buffer of the Data4 they were made with.
 */
using System;
using System.Globalization;
using System.Text;

namespace CodeBase
{
    public class Field4
    {
        private Data4 d4;
        private int iField;

        public Field4(Data4 data, string name)
        {
            d4 = data;
            iField = data.FieldIndex(name);
        }

        private FieldDef Def
        {
            get
            {
                return d4.aFields[iField];
            }
        }

        private byte[] Value
        {
            get
            {
                return d4.recBuffer.aValues[iField];
            }
        }

        public int fld()
        {
            return iField >= 0 ? 1 : 0;
        }

        public int len()
        {
            return iField >= 0 ? Def.iLen : 0;
        }

        public string str()
        {
            return Text(Def.cType, Value);
        }

        public int getInt()
        {
            return (int)Number(Def.cType, Value);
        }

        public double getDouble()
        {
            return Number(Def.cType, Value);
        }

        public void assign(string value)
        {
            Put(Encoding.Latin1.GetBytes(value.PadRight(Def.iLen)), Def.iLen);
        }

        public void assignInt(int value)
        {
            PutRight(value.ToString(CultureInfo.InvariantCulture));
        }

        public void assignDouble(double value)
        {
            if (Def.cType == 'B')
            {
                Put(BitConverter.GetBytes(value), 8);
            }
            else
            {
                PutRight(value.ToString("F" + Def.iDec, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Packs the 16 digits "yyyyMMddHHmmssff" two to a byte.
        /// </summary>
        public void assignDateTime(string value)
        {
            byte[] ab = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                ab[i] = (byte)(((value[2 * i] - '0') << 4) | (value[2 * i + 1] - '0'));
            }
            Put(ab, 8);
        }

        public void assignBytes(byte[] value, int len)
        {
            Put(value, len);
        }

        public void assignUnicode(string value)
        {
            byte[] ab = Encoding.Unicode.GetBytes(value);
            Put(ab, ab.Length);
        }

        public void bytes(byte[] buffer, int len)
        {
            Array.Copy(Value, buffer, Math.Min(len, Value.Length));
        }

        /// <summary>
        /// The field's text: the digits of a 'T', the UTF-16 text of a 'W' without its trailing
        /// NULs, else the stored bytes read as Latin-1.
        /// </summary>
        internal static string Text(char cType, byte[] ab)
        {
            if (cType == 'T')
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in ab)
                {
                    sb.Append((char)('0' + (b >> 4))).Append((char)('0' + (b & 0x0F)));
                }
                return sb.ToString();
            }
            if (cType == 'W')
            {
                return Encoding.Unicode.GetString(ab).TrimEnd('\0');
            }
            return Encoding.Latin1.GetString(ab);
        }

        /// <summary>
        /// A 'B' holds the double itself; other fields hold its text, and a blank reads 0.
        /// </summary>
        internal static double Number(char cType, byte[] ab)
        {
            if (cType == 'B')
            {
                return BitConverter.ToDouble(ab, 0);
            }
            double dbl;
            double.TryParse(Encoding.Latin1.GetString(ab), NumberStyles.Float, CultureInfo.InvariantCulture, out dbl);
            return dbl;
        }

        /// <summary>
        /// Stores the first iCount bytes, zero-filled or cut to the field's length.
        /// </summary>
        private void Put(byte[] ab, int iCount)
        {
            byte[] abValue = new byte[Def.iLen];
            Array.Copy(ab, abValue, Math.Min(Math.Min(iCount, ab.Length), abValue.Length));
            d4.recBuffer.aValues[iField] = abValue;
        }

        /// <summary>
        /// Right-aligns number text in the field; text too wide for it is stored as asterisks.
        /// </summary>
        private void PutRight(string strValue)
        {
            if (strValue.Length > Def.iLen)
            {
                strValue = new string('*', Def.iLen);
            }
            Put(Encoding.Latin1.GetBytes(strValue.PadLeft(Def.iLen)), Def.iLen);
        }
    }

    public class Field4memo
    {
        private Data4 d4;
        private int iField;

        public Field4memo(Data4 data, string name)
        {
            d4 = data;
            iField = data.FieldIndex(name);
        }

        private byte[] Value
        {
            get
            {
                return d4.recBuffer.aValues[iField];
            }
            set
            {
                d4.recBuffer.aValues[iField] = value;
            }
        }

        /// <summary>
        /// An 'X' memo holds UTF-16 text, an 'M' memo Latin-1 text.
        /// </summary>
        public string str()
        {
            return (d4.aFields[iField].cType == 'X' ? Encoding.Unicode : Encoding.Latin1).GetString(Value);
        }

        public void assign(string value)
        {
            Value = Encoding.Latin1.GetBytes(value);
        }

        public void assignBytes(byte[] value, uint len)
        {
            Value = value.AsSpan(0, (int)len).ToArray();
        }

        public void assignUnicode(string value)
        {
            Value = Encoding.Unicode.GetBytes(value);
        }

        public uint len()
        {
            return (uint)Value.Length;
        }

        public uint bytes(byte[] buffer, uint len)
        {
            int iCount = Math.Min((int)len, Value.Length);
            Array.Copy(Value, buffer, iCount);
            return (uint)iCount;
        }
    }
}
