/*
 * Holds one gate's TCP-side and serial-side settings and converts them to and from a 51-byte
 * record whose field order Parse and ToBytes share. Validation runs through IDataErrorInfo, where
 * TcpPort is checked for range and against the other gates in Parent.GateList, so Parent must be
 * set before port validation runs. Only Mode raises change notifications; the other properties are
 * plain auto-properties.
 */
namespace WellaRio.Device
{
    using System.Linq;
    using WellaRio.Device.Types;
    using WellaRio.Util;

    public class GateConfig : Notifier, System.ComponentModel.IDataErrorInfo
    {
        #region Define

        private const int MIN_TCP_PORT = 1;
        private const int MAX_TCP_PORT = 65535;

        private const int MIN_TIMEOUT = 100;
        private const int MAX_TIMEOUT = 60000;

        #endregion

        #region Property

        public DeviceConfig Parent { get; set; }

        private GateMode _Mode;

        public GateMode Mode
        {
            get { return _Mode; }
            set
            {
                // Serial master mode forces the TCP-side protocol to Tcp and notifies bindings of
                // that change before Mode itself changes.
                if (value == GateMode.SerialMaster)
                {
                    this.TcpProtocol = ModbusProtocol.Tcp;
                    OnPropertyChanged(nameof(TcpProtocol));
                }

                _Mode = value;
                OnPropertyChanged(nameof(Mode));
            }
        }

        public ModbusProtocol TcpProtocol { get; set; }

        public int TcpPort { get; set; }

        public ModbusProtocol SerialProtocol { get; set; }

        public SerialBaudrate Baudrate { get; set; }

        public System.Collections.Generic.List<SerialBaudrate> BaudrateList
        {
            // Builds a new list of every SerialBaudrate member on each read.
            get { return System.Enum.GetValues(typeof(SerialBaudrate)).Cast<SerialBaudrate>().ToList(); }
        }

        public SerialDatabits Databits { get; set; }

        public SerialStopbits Stopbits { get; set; }

        public SerialParity Parity { get; set; }

        public int Timeout { get; set; }

        #endregion

        #region IDataErrorInfo

        public string Error { get { return @""; } }

        public string this[string columnName] { get { return Validate(columnName); } }

        public string Validate(string propertyName)
        {
            if (propertyName == "TcpPort")
            {
                // Out-of-range ports return the bounds as text, for example "1 ~ 65535" for port
                // 0.
                if (TcpPort < MIN_TCP_PORT || TcpPort > MAX_TCP_PORT) { return string.Format(@"{0} ~ {1}", MIN_TCP_PORT, MAX_TCP_PORT); }

                foreach (GateConfig element in Parent.GateList)
                {
                    // Reference comparison skips this instance, so only another gate with the same
                    // port is flagged as a duplicate.
                    if ((element != this) && (element.TcpPort == TcpPort)) { return @"Duplicate port number"; }
                }
            }

            else if (propertyName == "Timeout")
            {
                if (Timeout < MIN_TIMEOUT || Timeout > MAX_TIMEOUT) { return string.Format(@"{0} ~ {1}", MIN_TIMEOUT, MAX_TIMEOUT); }
            }

            return string.Empty;
        }

        public string ValidateAll()
        {
            string result;

            // TcpPort is checked before Timeout, so only the first failing message is returned,
            // and an empty string means both pass.
            if ((result = Validate("TcpPort")) != string.Empty) { return result; }
            if ((result = Validate("Timeout")) != string.Empty) { return result; }

            return string.Empty;
        }

        #endregion

        public GateConfig() { }

        /// <summary>
        /// Converts bytes into properties
        /// </summary>
        public bool Parse(byte[] data, int offset)
        {
            // Any exception, such as reading past the end of a short buffer, makes Parse return
            // false; properties assigned before the failure keep their new values.
            try
            {
                // Mode is set first, so the parsed TcpProtocol on the next line overrides the
                // value the SerialMaster branch of the setter forces.
                Mode = (GateMode)data[offset++];
                this.TcpProtocol = (ModbusProtocol)data[offset++];
                this.TcpPort = Functions.GetUInt16(data, ref offset);
                this.SerialProtocol = (ModbusProtocol)data[offset++];
                this.Baudrate = (SerialBaudrate)data[offset++];
                this.Databits = (SerialDatabits)data[offset++];
                this.Stopbits = (SerialStopbits)data[offset++];
                this.Parity = (SerialParity)data[offset++];
                this.Timeout = Functions.GetUInt16(data, ref offset);
                // The 40 reserved bytes bring the record to 51; because offset is passed by value,
                // the caller's own offset does not move.
                offset += 40; // Reserved

                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Converts properties into bytes
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] data = new byte[1024];
            int offset = 0;

            data[offset++] = (byte)Mode;
            data[offset++] = (byte)this.TcpProtocol;
            Functions.Insert(data, ref offset, (ushort)this.TcpPort, true);
            data[offset++] = (byte)this.SerialProtocol;
            data[offset++] = (byte)this.Baudrate;
            data[offset++] = (byte)this.Databits;
            data[offset++] = (byte)this.Stopbits;
            data[offset++] = (byte)this.Parity;
            Functions.Insert(data, ref offset, (ushort)this.Timeout, true);
            offset += 40; // Reserved

            // The 1024-byte scratch buffer is trimmed to the 51 bytes written, with the reserved
            // area left zero.
            return data.Take(offset).ToArray();
        }
    }
}
