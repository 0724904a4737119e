/*
 * Describes one routing entry that sends the device IDs StartID through EndID to an IP address and
 * TCP port, and converts it to and from a 12-byte record. Validation through IDataErrorInfo ties
 * the two IDs together, each bounded by the other and by 1 and 247, while every setter raises
 * change notifications so bindings re-query errors.
 */
namespace WellaRio.Device
{
    using System.Linq;
    using WellaRio.Util;

    public class RouteTable : Notifier, System.ComponentModel.IDataErrorInfo
    {
        #region Define

        private const int MIN_ID = 1;
        private const int MAX_ID = 247;

        private const int MIN_TCP_PORT = 1;
        private const int MAX_TCP_PORT = 65535;

        #endregion

        #region Property

        private byte _StartID;

        public byte StartID
        {
            get { return _StartID; }
            // Changing either ID also notifies the other, since each one's validation depends on
            // both; with StartID 10 and EndID 5, StartID reports "1 ~ 5" and EndID reports "10 ~
            // 247".
            set { _StartID = value; OnPropertyChanged(nameof(StartID)); OnPropertyChanged(nameof(EndID)); }
        }

        private byte _EndID;

        public byte EndID
        {
            get { return _EndID; }
            set { _EndID = value; OnPropertyChanged(nameof(EndID)); OnPropertyChanged(nameof(StartID)); }
        }

        private string _IP;

        public string IP
        {
            get { return _IP; }
            set { _IP = value; OnPropertyChanged(nameof(IP)); }
        }

        private int _Port;

        public int Port
        {
            get { return _Port; }
            set { _Port = value; OnPropertyChanged(nameof(Port)); }
        }

        public bool Editing { get; set; }

        #endregion

        #region IDataErrorInfo

        public string Error { get { return @""; } }

        public string this[string columnName] { get { return Validate(columnName); } }

        public string Validate(string propertyName)
        {
            if (propertyName == @"StartID")
            {
                if ((StartID < MIN_ID) || (StartID > EndID)) { return string.Format(@"{0} ~ {1}", MIN_ID, EndID); }
            }

                else if (propertyName == @"EndID")
            {
                if ((EndID < StartID) || (EndID > MAX_ID)) { return string.Format(@"{0} ~ {1}", StartID, MAX_ID); }
            }

            else if (propertyName == @"IP")
            {
                // Any text IPAddress.Parse rejects yields "Invalid Address".
                try { System.Net.IPAddress.Parse(IP); }
                catch { return @"Invalid Address"; }
            }

            else if (propertyName == @"Port")
            {
                if (Port < MIN_TCP_PORT || Port > MAX_TCP_PORT) { return string.Format(@"{0} ~ {1}", MIN_TCP_PORT, MAX_TCP_PORT); }
            }

            return string.Empty;
        }

        #endregion

        public RouteTable()
        {
            StartID = MIN_ID; EndID = MIN_ID; IP = @"0.0.0.0"; Port = 502;
        }

        public RouteTable Clone()
        {
            // Editing is not copied, so a clone starts with it false.
            return new RouteTable { StartID = this.StartID, EndID = this.EndID, IP = this.IP, Port = this.Port };
        }

        /// <summary>
        /// Unlike GateConfig.Parse, offset is passed by reference and advances past the whole
        /// 12-byte record, so consecutive entries can be read in sequence; any exception returns
        /// false.
        /// </summary>
        public bool Parse(byte[] data, ref int offset)
        {
            try
            {
                this.StartID = data[offset++];
                this.EndID = data[offset++];
                this.IP = new System.Net.IPAddress(data.Skip(offset).Take(4).Reverse().ToArray()).ToString(); offset += 4;
                this.Port = Functions.GetUInt16(data, ref offset);
                offset += 4; // Reserved

                return true;
            }
            catch { }

            return false;
        }

        public byte[] ToBytes()
        {
            byte[] data = new byte[1024];
            int offset = 0;

            data[offset++] = this.StartID;
            data[offset++] = this.EndID;

            System.Net.IPAddress.Parse(this.IP).GetAddressBytes().Reverse().ToArray().CopyTo(data, offset); offset += 4;
            Functions.Insert(data, ref offset, (ushort)this.Port, true);
            offset += 4; // Reserved

            return data.Take(offset).ToArray();
        }
    }
}
