/*
 * Converts a DataTable to and from a compact binary form, written with BinaryWriter and read back
 * with BinaryReader, both in UTF-8. Writing lists the columns with their type names and then every
 * cell row by row, each cell prefixed by a TypeCode byte chosen in WriteValue. Reading rebuilds
 * the columns from those names and maps each prefix back through ReadValue. The wrapped table sits
 * in the Table field: FillFromBuffer replaces it, and Dispose disposes it and leaves it null.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace Zenlanix.ServiceModel
{
    /// <summary>
    /// 可序列化的数据表: 表名, 带类型的列, 行(保留DBNull)
    /// </summary>
    public class FIDataTable : IDisposable
    {
        /// <summary>
        /// FIDbAccess.ConvertDataTable reads this field directly and returns a copy of it.
        /// </summary>
        internal DataTable Table;

        public FIDataTable()
        {
            this.Table = new DataTable();
        }

        /// <summary>
        /// 从DataTable填充
        /// </summary>
        public FIDataTable(DataTable table)
        {
            // The given table is wrapped, not copied, so later changes to it show up in ToArray,
            // and Dispose disposes the caller's table.
            this.Table = table;
        }

        /// <summary>
        /// Layout: VER, table name, column count, each column's name and type name, row count,
        /// then each cell as its TypeCode byte followed by its value (nothing for DBNull).
        /// </summary>
        private const byte VER = 0;
        /// <summary>
        /// Writes into the caller's writer and leaves it open, so other data can follow in the same
        /// stream; FillFromBuffer(BinaryReader) consumes exactly what this writes.
        /// </summary>
        public void ToArray(BinaryWriter bw)
        {
            bw.Write(VER);
            // BinaryWriter.Write(string) throws on null, so a null name is written as an empty
            // string.
            bw.Write(Table.TableName == null ? String.Empty : Table.TableName);
            bw.Write(Table.Columns.Count);
            foreach (DataColumn column in Table.Columns)
            {
                bw.Write(column.ColumnName);
                // Only the FullName is stored, and Type.GetType resolves such a name only for core
                // library types or types in the reading assembly; a column of any other assembly's
                // type makes FillFromBuffer throw.
                bw.Write(column.DataType.FullName);
            }

            bw.Write(Table.Rows.Count);
            foreach (DataRow row in Table.Rows)
            {
                foreach (object value in row.ItemArray)
                {
                    WriteValue(bw, value);
                }
            }
        }

        public byte[] ToArray()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The reader must use the same encoding, because the encoding governs how strings
                // and chars are written.
                using (BinaryWriter srbw = new BinaryWriter(stream, Encoding.UTF8))
                {
                    ToArray(srbw);
                    // Flushing first ensures every buffered byte is in the MemoryStream before its
                    // contents are taken.
                    srbw.Flush();
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads one table from the reader and stops at its end.
        /// </summary>
        public void FillFromBuffer(BinaryReader br)
        {
            // Skips the version byte that ToArray writes first.
            br.ReadByte();
            DataTable table = new DataTable(br.ReadString());
            int nColumns = br.ReadInt32();
            for (int i = 0; i < nColumns; i++)
            {
                string name = br.ReadString();
                // throwOnError is true, so an unresolvable type name raises TypeLoadException;
                // Table is assigned only at the end, so it keeps its old table in that case.
                table.Columns.Add(name, Type.GetType(br.ReadString(), true));
            }

            int nRows = br.ReadInt32();
            // One buffer serves every row, since Rows.Add copies the values into the new row and
            // refilling the buffer leaves earlier rows unchanged.
            object[] values = new object[nColumns];
            for (int i = 0; i < nRows; i++)
            {
                for (int j = 0; j < nColumns; j++)
                {
                    values[j] = ReadValue(br);
                }
                table.Rows.Add(values);
            }

            this.Table = table;
        }

        public void FillFromBuffer(byte[] buffer)
        {
            // The buffer must start with one table; any bytes after that table are ignored.
            using (MemoryStream stream = new MemoryStream(buffer, false))
            {
                using (BinaryReader srbr = new BinaryReader(stream, Encoding.UTF8))
                {
                    FillFromBuffer(srbr);
                }
            }
        }

        /// <summary>
        /// byte[] is written as TypeCode.Object; any other type outside the TypeCodes is written
        /// as its string.
        /// </summary>
        private static void WriteValue(BinaryWriter bw, object value)
        {
            // byte[] is tested first because Convert.GetTypeCode reports it as Object. DBNull
            // gives TypeCode.DBNull and null gives TypeCode.Empty; neither has a case below, so
            // only the code byte is written. A Guid gives Object, is turned into its string form,
            // and is read back as a string.
            TypeCode code = value is byte[] ? TypeCode.Object : Convert.GetTypeCode(value);
            if (code == TypeCode.Object && !(value is byte[]))
            {
                code = TypeCode.String;
                value = value.ToString();
            }

            // The code byte always comes first, even when no value follows it.
            bw.Write((byte)code);
            switch (code)
            {
                case TypeCode.Boolean: bw.Write((bool)value); break;
                case TypeCode.Char: bw.Write((char)value); break;
                case TypeCode.SByte: bw.Write((sbyte)value); break;
                case TypeCode.Byte: bw.Write((byte)value); break;
                case TypeCode.Int16: bw.Write((short)value); break;
                case TypeCode.UInt16: bw.Write((ushort)value); break;
                case TypeCode.Int32: bw.Write((int)value); break;
                case TypeCode.UInt32: bw.Write((uint)value); break;
                case TypeCode.Int64: bw.Write((long)value); break;
                case TypeCode.UInt64: bw.Write((ulong)value); break;
                case TypeCode.Single: bw.Write((float)value); break;
                case TypeCode.Double: bw.Write((double)value); break;
                case TypeCode.Decimal: bw.Write((decimal)value); break;
                // ToBinary keeps the DateTime's Kind, so FromBinary restores both ticks and Kind;
                // a Local value is converted back with the reading machine's time zone.
                case TypeCode.DateTime: bw.Write(((DateTime)value).ToBinary()); break;
                case TypeCode.String: bw.Write((string)value); break;
                case TypeCode.Object:
                    byte[] data = (byte[])value;
                    // The length prefix tells ReadValue how many bytes to take; an empty array
                    // writes only 0.
                    bw.Write(data.Length);
                    bw.Write(data);
                    break;
            }
        }

        private static object ReadValue(BinaryReader br)
        {
            // Each case reads the same width that WriteValue wrote for its code, so the two
            // switches must stay in step; a code with no case consumes only its own byte.
            switch ((TypeCode)br.ReadByte())
            {
                case TypeCode.Boolean: return br.ReadBoolean();
                case TypeCode.Char: return br.ReadChar();
                case TypeCode.SByte: return br.ReadSByte();
                case TypeCode.Byte: return br.ReadByte();
                case TypeCode.Int16: return br.ReadInt16();
                case TypeCode.UInt16: return br.ReadUInt16();
                case TypeCode.Int32: return br.ReadInt32();
                case TypeCode.UInt32: return br.ReadUInt32();
                case TypeCode.Int64: return br.ReadInt64();
                case TypeCode.UInt64: return br.ReadUInt64();
                case TypeCode.Single: return br.ReadSingle();
                case TypeCode.Double: return br.ReadDouble();
                case TypeCode.Decimal: return br.ReadDecimal();
                case TypeCode.DateTime: return DateTime.FromBinary(br.ReadInt64());
                case TypeCode.String: return br.ReadString();
                case TypeCode.Object: return br.ReadBytes(br.ReadInt32());
                default: return DBNull.Value;
            }
        }

        public void Dispose()
        {
            // A second call finds Table null and does nothing.
            if (this.Table != null)
            {
                this.Table.Dispose();
                this.Table = null;
            }
        }
    }
}
