/*
 * Serves a SCSI card as one raw image file at the device's name, reached through the shared
 * DirectCommunicator. Presence is asked of the communicator on every query. RICardPresent,
 * CheckCardForErrors, ReadImageRaw and WriteImageRaw all rest on that check. The reader reports no
 * log types and empty last-device values.
 */
using System.Collections.Generic;
using Encore.MediaController.Common;
using Encore.MediaController.HardwareLogic;

namespace Encore.MediaController
{
    /// <summary>
    /// A SCSI card reader. Its card has no file system: the reader reaches it as one raw image
    /// at the device's name. Every other operation answers through the base class.
    /// </summary>
    internal class SCReader : GenericReader
    {
        #region Fields

        private readonly DeviceDescriptor _device;
        private readonly IMediaControllerCommunicator _hardwareCommunicator;

        #endregion

        #region Constructors

        private SCReader(DeviceDescriptor device)
        {
            _device = device;
            // DirectCommunicator.Dispose only clears its static instance, so a reader keeps the
            // communicator it took here.
            _hardwareCommunicator = DirectCommunicator.GetInstance();
        }

        public static GenericReader Factory(DeviceDescriptor device)
        {
            return new SCReader(device);
        }

        #endregion

        #region Public Properties

        public override string Name
        {
            get { return _device.Name; }
        }

        /// <summary>
        /// Name and Location are both the image path.
        /// </summary>
        public override string Location
        {
            get { return _device.Name; }
        }

        public override MCTransportTypes TransportType
        {
            get { return MCTransportTypes.SCSI; }
        }

        public override string DataFormatType
        {
            get { return MCTransportTypes.SCSI.ToString(); }
        }

        public override bool RICardPresent
        {
            get { return MediaPresent; }
        }

        public override bool MediaPresent
        {
            // Not cached: each read asks the file system whether the image exists.
            get { return _hardwareCommunicator.GetMediaStatus(_device) == DeviceStatus.DeviceIsReady; }
        }

        public override List<MediaControllerLogType> SupportedLogTypes
        {
            // A new empty list on each call, so callers cannot change what the reader reports.
            get { return new List<MediaControllerLogType>(); }
        }

        public override string LastDeviceIdentifier
        {
            get { return string.Empty; }
        }

        public override string LastDeviceSerialNumber
        {
            get { return string.Empty; }
        }

        public override string LastDeviceModel
        {
            get { return string.Empty; }
        }

        public override string LastDeviceFirmwareVersion
        {
            get { return string.Empty; }
        }

        public override string LastDataFormatVersion
        {
            get { return string.Empty; }
        }

        #endregion

        #region Public Methods

        public override MediaControllerStatus CheckCardForErrors()
        {
            if (RICardPresent)
            {
                return MediaControllerStatus.Success;
            }
            // A missing image gives FatalError here, while the raw read and write report
            // MediaNotPresent.
            return MediaControllerStatus.FatalError;
        }

        /// <summary>
        /// Reads the whole image. The media controller checks no card first, so this does.
        /// </summary>
        public override MediaControllerStatus ReadImageRaw(out byte[] bytes)
        {
            // Null unless the image is read; the example prints this as 0 bytes.
            bytes = null;
            if (!MediaPresent)
            {
                return MediaControllerStatus.MediaNotPresent;
            }
            // Loads the whole image into memory; an exception from the read is not caught here.
            bytes = _hardwareCommunicator.ReadFile(_device, _device.Name);
            return MediaControllerStatus.Success;
        }

        public override MediaControllerStatus WriteImageRaw(byte[] bytes)
        {
            if (!MediaPresent)
            {
                return MediaControllerStatus.MediaNotPresent;
            }
            // The write replaces the whole image with bytes; a write the file system refuses comes
            // back false and is reported as GeneralFailure.
            if (!_hardwareCommunicator.WriteFile(_device, _device.Name, bytes))
            {
                return MediaControllerStatus.GeneralFailure;
            }
            return MediaControllerStatus.Success;
        }

        #endregion
    }
}
