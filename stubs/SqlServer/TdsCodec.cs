// Part of the SQL Server stand-in (see TdsServer.cs): reads TDS parameter values and writes the
// response tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStub
{
    internal sealed class TdsReader
    {
        private readonly byte[] data;

        public TdsReader(byte[] data) { this.data = data; }

        public int Position { get; set; }

        public byte Byte() { return data[Position++]; }

        public int UShort() { Position += 2; return BitConverter.ToUInt16(data, Position - 2); }

        public byte[] Bytes(int count)
        {
            byte[] result = new byte[count];
            Buffer.BlockCopy(data, Position, result, 0, count);
            Position += count;
            return result;
        }

        public string Chars(int count) { return Encoding.Unicode.GetString(Bytes(count * 2)); }

        /// <summary>
        /// Reads a TYPE_INFO and its value, as SQLite will store it: integers as long, decimals
        /// as double, uniqueidentifiers as upper-case text, dates as ISO text.
        /// </summary>
        public object Value(Encoding ansi)
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6F: case 0x24:
                    Byte();
                    return Fixed(type, Bytes(Byte()));
                case 0x6A: case 0x6C:
                    Byte();
                    Byte();
                    int scale = Byte();
                    int length = Byte();
                    if (length == 0) return null;
                    bool positive = Byte() == 1;
                    byte[] magnitude = Bytes(length - 1);
                    decimal value = 0;
                    for (int i = magnitude.Length - 1; i >= 0; i--) value = value * 256 + magnitude[i];
                    for (int i = 0; i < scale; i++) value /= 10;
                    return (double)(positive ? value : -value);
                case 0xA7: case 0xE7:
                    int maxLength = UShort();
                    Bytes(5);
                    byte[] bytes = maxLength == 0xFFFF ? Plp() : Short();
                    return bytes == null ? null : (type == 0xE7 ? Encoding.Unicode : ansi).GetString(bytes);
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
            }
        }

        private static object Fixed(byte type, byte[] bytes)
        {
            if (bytes.Length == 0) return null;
            switch (type)
            {
                case 0x26:
                    return bytes.Length == 4 ? BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
                case 0x68: return (long)bytes[0];
                case 0x24: return new Guid(bytes).ToString("D").ToUpperInvariant();
                default:
                    DateTime date = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0))
                        .AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0);
                    return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
        }

        private byte[] Short()
        {
            int length = UShort();
            return length == 0xFFFF ? null : Bytes(length);
        }

        private byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(Bytes(8), 0);
            if (total == ulong.MaxValue) return null;
            MemoryStream value = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(Bytes(4), 0)) != 0)
                value.Write(Bytes(chunk), 0, chunk);
            return value.ToArray();
        }
    }

    internal sealed class TokenWriter
    {
        private readonly MemoryStream stream = new MemoryStream();

        public int Length { get { return (int)stream.Length; } }

        public byte[] ToArray() { return stream.ToArray(); }

        public void Byte(byte value) { stream.WriteByte(value); }

        public void Raw(byte[] value) { stream.Write(value, 0, value.Length); }

        public void UShort(int value) { Raw(BitConverter.GetBytes((ushort)value)); }

        public void Int(int value) { Raw(BitConverter.GetBytes(value)); }

        public void BVarChar(string value)
        {
            Byte((byte)value.Length);
            Raw(Encoding.Unicode.GetBytes(value));
        }

        public void UsVarChar(string value)
        {
            UShort(value.Length);
            Raw(Encoding.Unicode.GetBytes(value));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            TokenWriter body = new TokenWriter();
            body.Byte(type);
            body.BVarChar(newValue);
            body.BVarChar(oldValue);
            Byte(0xE3);
            UShort(body.Length);
            Raw(body.ToArray());
        }

        public void Done(byte token, ushort status, long? count)
        {
            Byte(token);
            UShort(count.HasValue ? status : status & ~0x10);
            UShort(0);
            Raw(BitConverter.GetBytes(count ?? 0));
        }

        public void Error(string message)
        {
            TokenWriter body = new TokenWriter();
            body.Int(50000);
            body.Byte(1);
            body.Byte(16);
            body.UsVarChar(message);
            body.BVarChar("stand-in");
            body.BVarChar("");
            body.Int(1);
            Byte(0xAA);
            UShort(body.Length);
            Raw(body.ToArray());
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int(value);
        }

        public void ReturnValue(int ordinal, string name, object value, byte[] collation, Encoding ansi)
        {
            Byte(0xAC);
            UShort(ordinal);
            BVarChar(name);
            Byte(0x01);
            Int(0);
            UShort(0x0001);
            Byte(0xE7);
            UShort(8000);
            Raw(collation);
            if (value == null || value is DBNull)
            {
                UShort(0xFFFF);
                return;
            }
            byte[] bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            UShort(bytes.Length);
            Raw(bytes);
        }

        /// <summary>
        /// Writes COLMETADATA and the ROW tokens. Each column's type comes from its values:
        /// int or bigint, float, nvarchar(max) or varbinary(max); text wins over numbers.
        /// </summary>
        public void ResultSet(string[] names, List<object[]> rows, byte[] collation)
        {
            char[] kinds = new char[names.Length];
            for (int column = 0; column < names.Length; column++)
            {
                object[] values = rows.Select(row => row[column]).Where(v => !(v is DBNull)).ToArray();
                kinds[column] = values.Length == 0 || values.Any(v => v is string) ? 'T'
                    : values.All(v => v is byte[]) ? 'B'
                    : values.Any(v => v is byte[]) ? 'T'
                    : values.Any(v => v is double) ? 'F'
                    : values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 'I' : 'L';
            }

            Byte(0x81);
            UShort(names.Length);
            for (int column = 0; column < names.Length; column++)
            {
                Int(0);
                UShort(0x0001);
                switch (kinds[column])
                {
                    case 'I': Byte(0x26); Byte(4); break;
                    case 'L': Byte(0x26); Byte(8); break;
                    case 'F': Byte(0x6D); Byte(8); break;
                    case 'B': Byte(0xA5); UShort(0xFFFF); break;
                    default: Byte(0xE7); UShort(0xFFFF); Raw(collation); break;
                }
                BVarChar(names[column]);
            }

            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int column = 0; column < names.Length; column++)
                {
                    object value = row[column];
                    bool isNull = value is DBNull;
                    switch (kinds[column])
                    {
                        case 'I': Byte((byte)(isNull ? 0 : 4)); if (!isNull) Int((int)(long)value); break;
                        case 'L': Byte((byte)(isNull ? 0 : 8)); if (!isNull) Raw(BitConverter.GetBytes((long)value)); break;
                        case 'F': Byte((byte)(isNull ? 0 : 8)); if (!isNull) Raw(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture))); break;
                        case 'B': Plp(isNull ? null : (byte[])value); break;
                        default:
                            Plp(isNull ? null : Encoding.Unicode.GetBytes(value is byte[] ? Convert.ToBase64String((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture)));
                            break;
                    }
                }
            }
        }

        private void Plp(byte[] value)
        {
            if (value == null)
            {
                Raw(BitConverter.GetBytes(ulong.MaxValue));
                return;
            }
            Raw(BitConverter.GetBytes((ulong)value.Length));
            if (value.Length > 0)
            {
                Int(value.Length);
                Raw(value);
            }
            Int(0);
        }
    }
}
