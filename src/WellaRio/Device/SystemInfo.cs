/*
 * Holds the device's system settings, converts them to and from the device's binary layout, and
 * validates user input through IDataErrorInfo. Parse fills every property from a buffer. ToBytes
 * writes back only the description, the DHCP flag and the three addresses, leaving the other
 * fields zeroed at their offsets so the layout lines up with Parse. Validate checks one named
 * property and serves both the binding indexer and ValidateAll, which runs the checks in a fixed
 * order and stops at the first failure.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.ComponentModel;
using WellaRio.Util;
using System.Text;

namespace WellaRio.Device
{
    /// <summary>
    /// system information class
    /// </summary>
    public class SystemInfo : Notifier, IDataErrorInfo
    {
        public bool IsAdmin { get { return false; } }

        public int GateCount { get; set; }
        /// <summary>
        /// Appends the gate count with at least two digits, so a GateCount of 4 gives the suffix
        /// "04".
        /// </summary>
        public string Model { get { return string.Format("BRAVANIX-32{0:D02}", GateCount); } }
        public string Version { get; set; }

        private const int MAX_SERIAL_NUMBER = 32;
        public string Description { get; set; }

        private const int MAX_DESCRIPTION = 64;
        public string SerialNumber { get; set; }

        public string MacAddress { get; set; }
        public bool DhcpEnable { get; set; }
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string GatewayAddress { get; set; }

        
        #region IDataErrorInfo
        public string Error { get { return ""; } }
        public string this[string columnName]
        {
            get
            {
                return Validate(columnName);
            }
        }

        string Validate(string propertyName)
        {
            switch (propertyName)
            {
                case "SerialNumber":
                    {
                        // The limit counts EUC-KR encoded bytes, not characters, so a Hangul
                        // character uses two of the 32 bytes.
                        if (Functions.EucKrEncoding.GetByteCount(SerialNumber) > MAX_SERIAL_NUMBER)
                            return string.Format("Max. {0} character", MAX_SERIAL_NUMBER);
                        break;
                    }   
                case "Description":
                    {
                        if (Functions.EucKrEncoding.GetByteCount(Description) > MAX_DESCRIPTION)
                            return string.Format("Max. {0} character", MAX_DESCRIPTION);
                        break;
                    }
                case "MacAddress":
                    {
                        try
                        {
                            // Separators are stripped, so both "00:1a:2b:3c:4d:5e" and
                            // "00-1A-2B-3C-4D-5E" reduce to the twelve hex digits "001A2B3C4D5E"
                            // that PhysicalAddress.Parse accepts. A null MacAddress, which the
                            // constructor leaves unset, also ends in the catch.
                            string mac = MacAddress.Replace(":", "").Replace("-", "").ToUpper();
                            if (mac.Length != 12)
                                throw new Exception();
                            PhysicalAddress.Parse(mac);
                        }
                        catch { return "Invalid MAC Address"; }
                        break;
                    }
                case "IpAddress":
                    {
                        try
                        {
                            // IPAddress.Parse also accepts short forms such as "10.1" and IPv6
                            // text, so exactly three dots are required first to demand a dotted
                            // quad.
                            if (IpAddress.Count(x => x == '.') != 3)
                                throw new Exception();
                            IPAddress.Parse(IpAddress);
                        }
                        catch { return "Invalid IP Address"; }
                        break;
                    }
                case "SubnetMask":
                    {
                        try
                        {
                            if (SubnetMask.Count(x => x == '.') != 3)
                                throw new Exception();
                            IPAddress.Parse(SubnetMask);
                        }
                        catch { return "Invalid Subnet Mask"; }
                        break;
                    }
                case "GatewayAddress":
                    {
                        try
                        {
                            if (GatewayAddress.Count(x => x == '.') != 3)
                                throw new Exception();
                            IPAddress.Parse(GatewayAddress);
                        }
                        catch { return "Invalid Gateway Address"; }
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
            return string.Empty;
        }
        public string ValidateAll()
        {
            string msg = string.Empty;

            // The message returned is the first failing check in this sequence.
            if ((msg = Validate("SerialNumber")) != string.Empty)
                return msg;
            if ((msg = Validate("Description")) != string.Empty)
                return msg;
            if ((msg = Validate("MacAddress")) != string.Empty)
                return msg;
            if ((msg = Validate("IpAddress")) != string.Empty)
                return msg;
            if ((msg = Validate("SubnetMask")) != string.Empty)
                return msg;
            if ((msg = Validate("GatewayAddress")) != string.Empty)
                return msg;

            return string.Empty;
        }
        #endregion

        public SystemInfo()
        {
            // Strings start out empty so the byte-count checks have text to measure before Parse
            // runs.
            GateCount = 0;
            Version = "";
            Description = "";
            SerialNumber = "";
        }

        public bool Parse(byte[] data, int offset)
        {
            Encoding.GetEncoding("euc-kr");
            try
            {
                GateCount = data[offset++];
                // BitConverter uses the machine's byte order. On a little-endian host, bytes 02 01
                // give 0x0102, which formats as "v1.02": the high byte is the major part and the
                // low byte the minor part, both in hex.
                UInt16 ver = BitConverter.ToUInt16(data, offset); offset += 2;
                Version = string.Format("v{0:X}.{1:X02}", (ver >> 8) & 0xff, ver & 0xff);

                // Description and serial number are read in that order, using their maximum sizes
                // of 64 and 32.
                Description = data.GetEucKr(ref offset, MAX_DESCRIPTION);
                SerialNumber = data.GetEucKr(ref offset, MAX_SERIAL_NUMBER);

                MacAddress = data.MacToString(offset); offset += 6;

                DhcpEnable = (data[offset++] != 0);
                IpAddress = new IPAddress(data.Skip(offset).Take(4).Reverse().ToArray()).ToString(); offset += 4;
                SubnetMask = new IPAddress(data.Skip(offset).Take(4).Reverse().ToArray()).ToString(); offset += 4;
                GatewayAddress = new IPAddress(data.Skip(offset).Take(4).Reverse().ToArray()).ToString(); offset += 4;
                // Skips a 40-byte trailer. The offset is not returned, so callers learn only
                // success or failure.
                offset += 40;

                return true;
            }
            catch { }
            // A buffer too short for the layout fails here, and properties read before the failure
            // stay updated.
            return false;
        }
        public byte[] ToBytes()
        {
            // A fixed 4096-byte scratch buffer; only the first offset bytes are returned.
            byte[] data = new byte[4096];
            int offset = 0;
            try
            {
                Array.Clear(data, 0, data.Length);

                offset = 0;
                // Fields the host does not change are skipped rather than written, so they stay
                // zero: one count byte plus two version bytes here, then the serial number and MAC
                // below.
                offset += 3; // ignore count and version
                data.AddEucKr(ref offset, MAX_DESCRIPTION, Description);
                offset += MAX_SERIAL_NUMBER; // ignore serial number

                offset += 6; // ignore mac address

                data[offset++] = (byte)(DhcpEnable ? 1 : 0);
                (IPAddress.Parse(IpAddress).GetAddressBytes().Reverse().ToArray()).CopyTo(data, offset); offset += 4;
                (IPAddress.Parse(SubnetMask).GetAddressBytes().Reverse().ToArray()).CopyTo(data, offset); offset += 4;
                (IPAddress.Parse(GatewayAddress).GetAddressBytes().Reverse().ToArray()).CopyTo(data, offset); offset += 4;
                // Reserves the same 40 trailing bytes that Parse skips.
                offset += 40;

                // return
                return data.Take(offset).ToArray();
            }
            catch { }
            return null;
        }
    }
}
