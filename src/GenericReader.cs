using System;
using System.Collections.Generic;
using System.ComponentModel;
using Encore.MediaController.Common;

namespace Encore.MediaController
{
    /// <summary>
    /// CardEventDelegate method, for reporting the status of the card reading activities (Done reading event:
    /// done reading all cards on device, Removed event: the device gets removed, the connected device gets disconnected during the operation, etc)
    /// </summary>
    /// <param name="sender">the sender object (card reader object)</param>
    /// <param name="e">Container for event data</param>
    public delegate void CardEventDelegate(GenericReader sender, ReaderEventArgs e);

    /// <summary>
    /// Method for reporting what's going on about reading (done reading after each reading or delegate event),
    /// this method used for GUI update for the reading on a GUI thread
    /// </summary>
    /// <param name="sender">the sender object (card reader object)</param>
    /// <param name="e">Read Done event argument</param>
    public delegate void ReaderDoneReadingDelegate(GenericReader sender, ReadDoneEventArgs e);

    /// <summary>
    /// Method for reporting the status of reading, this method used for GUI update on a GUI thread
    /// </summary>
    /// <param name="sender">the sender object (card reader object)</param>
    /// <param name="e">Reader Progress event argument</param>
    public delegate void ReaderProgressDelegate(GenericReader sender, ReaderProgressEventArgs e);

    /// <summary>
    /// One card reader. The properties describe the reader and its card; an operation that a
    /// reader kind does not offer answers GeneralFailure through this base class.
    /// </summary>
    public abstract class GenericReader : IDisposable
    {
        #region Fields & Events

        /// <summary>
        /// Static, so that static helpers of the readers can log too.
        /// </summary>
        protected static IMediaControllerLogger MediaControllerLogger = StandardLogger.GetInstance();

        public event CardEventDelegate CardInsertedEvent;

        public event CardEventDelegate CardRemovedEvent;

        public event ReaderProgressDelegate ProgressEvent;

        public event ReaderDoneReadingDelegate ReaderDoneReadingEvent;

        #endregion

        #region Properties

        /// <summary>
        /// The random ID that the media controller gives the reader: the public mediaID.
        /// </summary>
        public int ReaderID { get; set; }

        public abstract string Name { get; }

        public abstract string Location { get; }

        public abstract MCTransportTypes TransportType { get; }

        public abstract string DataFormatType { get; }

        public abstract bool RICardPresent { get; }

        public abstract bool MediaPresent { get; }

        public abstract List<MediaControllerLogType> SupportedLogTypes { get; }

        public abstract string LastDeviceIdentifier { get; }

        public abstract string LastDeviceSerialNumber { get; }

        public abstract string LastDeviceModel { get; }

        public abstract string LastDeviceFirmwareVersion { get; }

        public abstract string LastDataFormatVersion { get; }

        #endregion

        #region Operations

        public abstract MediaControllerStatus CheckCardForErrors();

        public virtual MediaControllerStatus ReadLog(string deviceIdentifier, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync, out LogContainer logContainer)
        {
            logContainer = new LogContainer();
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus CopyImage(string deviceIdentifier, string outputPath)
        {
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus ReadSettings(out List<Setting> settings)
        {
            settings = null;
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus WriteSettings(List<Setting> settings, bool verifyDelivery)
        {
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus Erase(string deviceIdentifier)
        {
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus ReadDeviceIdentifiers(out List<string> deviceIdentifiers)
        {
            deviceIdentifiers = new List<string>();
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus IsMediaEmpty(out bool isEmpty)
        {
            isEmpty = false;
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus InitializeMedia(DeviceMediaClass mediaClass)
        {
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus UninitializeMedia(DeviceMediaClass mediaClass)
        {
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual string GetDeviceModelNumber(string deviceIdentifier)
        {
            return string.Empty;
        }

        public virtual string GetDeviceFirmWareVersion(string deviceIdentifier)
        {
            return string.Empty;
        }

        public virtual string GetDeviceSerialNumber(string deviceIdentifier)
        {
            return string.Empty;
        }

        public virtual MediaControllerStatus GetRequiredPropertyNames(string deviceIdentifier, out List<MCDevicePropertyNames> requiredPropertyNames)
        {
            requiredPropertyNames = new List<MCDevicePropertyNames>();
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus GetOptionalPropertyNames(string deviceIdentifier, out List<MCDevicePropertyNames> optionalPropertyNames)
        {
            optionalPropertyNames = new List<MCDevicePropertyNames>();
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus ReadProperties(List<MCDevicePropertyNames> propertyNames, string deviceIdentifier, out Dictionary<MCDevicePropertyNames, string> propertyValues)
        {
            propertyValues = new Dictionary<MCDevicePropertyNames, string>();
            return MediaControllerStatus.GeneralFailure;
        }

        /// <summary>
        /// The raw image of the card; a reader with a file system has none.
        /// </summary>
        public virtual MediaControllerStatus ReadImageRaw(out byte[] bytes)
        {
            bytes = null;
            return MediaControllerStatus.GeneralFailure;
        }

        public virtual MediaControllerStatus WriteImageRaw(byte[] bytes)
        {
            return MediaControllerStatus.GeneralFailure;
        }

        /// <summary>
        /// What the application is told about this reader.
        /// </summary>
        public MediaDescriptor ToMediaDescriptor()
        {
            MediaDescriptor descriptor = new MediaDescriptor();
            descriptor.MediaID = ReaderID;
            descriptor.Name = Name;
            descriptor.Location = Location;
            descriptor.TransportType = TransportType;
            descriptor.DataFormatType = DataFormatType;
            descriptor.CardPresent = RICardPresent;
            descriptor.MediaPresent = MediaPresent;
            descriptor.LastDeviceIdentifier = LastDeviceIdentifier;
            descriptor.LastDeviceSerialNumber = LastDeviceSerialNumber;
            descriptor.LastDeviceModel = LastDeviceModel;
            descriptor.LastDeviceFirmwareVersion = LastDeviceFirmwareVersion;
            descriptor.LastDataFormatVersion = LastDataFormatVersion;
            return descriptor;
        }

        public virtual void Dispose()
        {
        }

        #endregion

        #region Helpers

        protected void CardInsertedUpdate(GenericReader sender, ReaderEventArgs e)
        {
            CardEventDelegate handler = CardInsertedEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        protected void CardRemovedUpdate(GenericReader sender, ReaderEventArgs e)
        {
            CardEventDelegate handler = CardRemovedEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// True when both arrays hold the same bytes in the same order.
        /// </summary>
        protected static bool AreByteArraysEqual(byte[] first, byte[] second)
        {
            if (first == null || second == null || first.Length != second.Length)
            {
                return false;
            }
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }
            return true;
        }

        #endregion
    }
}
