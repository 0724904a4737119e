/*
 * Reads and writes fields of a byte buffer for the device protocol: numbers, fixed-size euc-kr
 * text, MAC addresses and a CRC-16. The read and write helpers take offset by ref and advance it
 * past the field, so successive calls walk a packet in order.
 */
namespace WellaRio.Util
{
    using System;
    using System.Text;

    /// <summary>
    /// Byte helpers of the device protocol (little-endian numbers, euc-kr text fields)
    /// </summary>
    public static class Functions
    {
        public static Encoding EucKrEncoding { get { return Encoding.GetEncoding("euc-kr"); } }

        #region Number

        /// <summary>
        /// With little_endian, byte i takes bits i*8 upward, so 0x11223344 is written as 44 33 22
        /// 11; otherwise as 11 22 33 44.
        /// </summary>
        public static void Insert(byte[] data, ref int offset, uint value, bool little_endian)
        {
            for (int i = 0; i < 4; i++)
                data[offset++] = (byte)(value >> ((little_endian ? i : 3 - i) * 8));
        }

        public static void Insert(byte[] data, ref int offset, ushort value, bool little_endian)
        {
            for (int i = 0; i < 2; i++)
                data[offset++] = (byte)(value >> ((little_endian ? i : 1 - i) * 8));
        }

        /// <summary>
        /// BitConverter reads in host byte order, unlike Insert's explicit flag.
        /// </summary>
        public static ushort GetUInt16(this byte[] data, ref int offset)
        {
            ushort value = BitConverter.ToUInt16(data, offset); offset += 2;
            return value;
        }

        public static uint GetUInt32(this byte[] data, ref int offset)
        {
            uint value = BitConverter.ToUInt32(data, offset); offset += 4;
            return value;
        }

        public static ulong GetUInt64(this byte[] data, ref int offset)
        {
            ulong value = BitConverter.ToUInt64(data, offset); offset += 8;
            return value;
        }

        #endregion

        #region Text

        public static string GetEucKr(this byte[] data, ref int offset, int size)
        {
            // IndexOf returns an absolute index, hence length - offset; without a zero inside the
            // field, all size bytes are decoded. offset still advances by the full size.
            int length = Array.IndexOf(data, (byte)0, offset, size);
            string text = EucKrEncoding.GetString(data, offset, (length < 0 ? size : length - offset));
            offset += size;
            return text;
        }

        public static void AddEucKr(this byte[] data, ref int offset, int size, string text)
        {
            byte[] bytes = EucKrEncoding.GetBytes(text);
            // Clearing first leaves zero padding after shorter text; longer text is cut at size
            // bytes, possibly mid-character.
            Array.Clear(data, offset, size);
            Array.Copy(bytes, 0, data, offset, Math.Min(bytes.Length, size));
            offset += size;
        }

        public static string MacToString(this byte[] data, int offset)
        {
            // offset is not advanced here.
            return BitConverter.ToString(data, offset, 6).Replace('-', ':');
        }

        #endregion

        /// <summary>
        /// CRC-16/MODBUS (init 0xFFFF, reflected polynomial 0xA001)
        /// </summary>
        public static ushort CRC16(byte[] data)
        {
            ushort crc = 0xFFFF;

            foreach (byte b in data)
            {
                // Each byte enters the low bits, then eight shifts apply 0xA001 whenever the
                // shifted-out bit is 1.
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }

            return crc;
        }
    }
}
