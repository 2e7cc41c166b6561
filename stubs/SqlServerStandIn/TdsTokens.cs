// Stand-in for SQL Server: builds the TDS token stream of a server reply (see ../../../shared/tds-notes.md).
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Appends reply tokens to one growing buffer, where Row encodes each value by the column types
    /// the last Columns call saved, and ToArray returns all bytes written so far.
    /// </summary>
    public enum SqlType { Int, TinyInt, BigInt, Bit, NVarChar, DateTime }

    internal sealed class TdsTokens
    {
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream buffer = new();
        SqlType[] columns = Array.Empty<SqlType>();

        public byte[] ToArray() => buffer.ToArray();

        void Byte(int value) => buffer.WriteByte((byte)value);
        void UInt16(int value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value); buffer.Write(b); }
        void Int32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); buffer.Write(b); }
        void Int64(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); buffer.Write(b); }
        void BVarChar(string text) { Byte(text.Length); buffer.Write(Encoding.Unicode.GetBytes(text)); }
        void UsVarChar(string text) { UInt16(text.Length); buffer.Write(Encoding.Unicode.GetBytes(text)); }

        public void LoginAck(string programName, int majorVersion)
        {
            Byte(0xAD);
            UInt16(1 + 4 + 1 + 2 * programName.Length + 4);
            Byte(1);
            buffer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(programName);
            buffer.Write(new byte[] { (byte)majorVersion, 0, 0, 0 });
            // ENVCHANGE collation, then packet size
            buffer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            buffer.Write(Collation);
            Byte(0);
            Byte(0xE3);
            UInt16(1 + 1 + 2 * 4 + 1 + 2 * 4);
            Byte(4);
            BVarChar(StandInServer.PacketSize.ToString());
            BVarChar("4096");
        }

        public void Error(int number, string message, string serverName, byte errorClass = 16)
        {
            Byte(0xAA);
            UInt16(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * serverName.Length + 1 + 4);
            Int32(number);
            Byte(1);
            Byte(errorClass);
            UsVarChar(message);
            BVarChar(serverName);
            // The procedure name is always empty and the line number always 1, unlike SQL Server,
            // which reports where the error arose.
            BVarChar("");
            Int32(1);
            Done(DoneError, 0);
        }

        public void Done(ushort status, long rowCount)
        {
            Byte(0xFD);
            UInt16(status);
            // The current-command field is the same fixed value in every DONE, whereas SQL Server
            // sets it by the kind of statement that ran.
            UInt16(0xC1);
            Int64(rowCount);
        }

        public void Columns(params (string name, SqlType type)[] columns)
        {
            this.columns = columns.Select(c => c.type).ToArray();
            Byte(0x81);
            UInt16(columns.Length);
            foreach (var (name, type) in columns)
            {
                Int32(0);
                // Every column is flagged nullable whatever its data, while SQL Server reports
                // each column's real nullability.
                UInt16(0x0001); // nullable
                switch (type)
                {
                    case SqlType.Int: Byte(0x26); Byte(4); break;
                    case SqlType.TinyInt: Byte(0x26); Byte(1); break;
                    case SqlType.BigInt: Byte(0x26); Byte(8); break;
                    case SqlType.Bit: Byte(0x68); Byte(1); break;
                    case SqlType.NVarChar: Byte(0xE7); UInt16(8000); buffer.Write(Collation); break;
                    case SqlType.DateTime: Byte(0x6F); Byte(8); break;
                }
                BVarChar(name);
            }
        }

        public void Row(params object?[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                switch (columns[i])
                {
                    case SqlType.NVarChar when value == null: UInt16(0xFFFF); break;
                    case SqlType.NVarChar: UsVarCharBytes((string)value); break;
                    case var _ when value == null: Byte(0); break;
                    case SqlType.Int: Byte(4); Int32(Convert.ToInt32(value)); break;
                    case SqlType.TinyInt: Byte(1); Byte(Convert.ToByte(value)); break;
                    case SqlType.BigInt: Byte(8); Int64(Convert.ToInt64(value)); break;
                    case SqlType.Bit: Byte(1); Byte(Convert.ToBoolean(value) ? 1 : 0); break;
                    case SqlType.DateTime:
                        var time = (DateTime)value;
                        Byte(8);
                        Int32((time.Date - new DateTime(1900, 1, 1)).Days);
                        Int32((int)(time.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                        break;
                }
            }
        }

        void UsVarCharBytes(string text) { UInt16(2 * text.Length); buffer.Write(Encoding.Unicode.GetBytes(text)); }

        // One result set of a single value, ended by DONE with its row count (no row when value is absent).
        public void Scalar(string name, SqlType type, bool hasRow, object? value)
        {
            Columns((name, type));
            if (hasRow)
            {
                Row(value);
            }
            Done(DoneCount, hasRow ? 1 : 0);
        }
    }
}
