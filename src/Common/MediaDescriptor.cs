namespace Encore.MediaController.Common
{
    /// <summary>
    /// What the application is told about one reader and the card in it.
    /// </summary>
    public class MediaDescriptor
    {
        /// <summary>
        /// The reader's ID, the mediaID of every other call.
        /// </summary>
        public int MediaID { get; set; }

        public string Name { get; set; }

        public string Location { get; set; }

        public MCTransportTypes TransportType { get; set; }

        public string DataFormatType { get; set; }

        /// <summary>
        /// True when a card that the reader can serve is in it.
        /// </summary>
        public bool CardPresent { get; set; }

        /// <summary>
        /// True when any card is in the reader.
        /// </summary>
        public bool MediaPresent { get; set; }

        public string LastDeviceIdentifier { get; set; }

        public string LastDeviceSerialNumber { get; set; }

        public string LastDeviceModel { get; set; }

        public string LastDeviceFirmwareVersion { get; set; }

        public string LastDataFormatVersion { get; set; }
    }
}
