/*
 * Defines the controller that the application drives. Five events report cards coming and going,
 * reader progress, a changed reader list and the end of an asynchronous log read. The methods act
 * on one reader named by mediaID, return a MediaControllerStatus and pass their data back through
 * out parameters. Most per-device operations come in pairs: one names a device by its identifier,
 * and a LastDevice form acts on the card's last device.
 */
using System;
using System.Collections.Generic;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// What the application calls on the media controller: its events and its operations on the
    /// readers, each reader named by the mediaID that WhatMediaReadersArePresent gives.
    /// </summary>
    public interface IMediaController
    {
        #region Events

        event CardEventDelegate CardInserted;

        event CardEventDelegate CardRemoved;

        event ReaderProgressDelegate ReaderProgress;

        event EventHandler ReadersUpdated;

        event ReaderDoneReadingDelegate ReaderDoneReading;

        #endregion

        #region Methods

        /// <summary>
        /// The identifiers listed here are the deviceIdentifier arguments that the per-device calls
        /// below take.
        /// </summary>
        MediaControllerStatus WhatDevicesHaveWrittenToMedia(int mediaID, out List<string> deviceIdentifiers);

        MediaControllerStatus WhatMediaReadersArePresent(out List<MediaDescriptor> medias);

        MediaControllerStatus WhatLogsArePresent(int mediaID, out List<MediaControllerLogType> logs);

        MediaControllerStatus ReadLog(int mediaID, string deviceIdentifier, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync, out LogContainer logContainer);

        /// <summary>
        /// Reads from a folder on disk instead of a reader, so the container's MediaID is 0. It
        /// also returns the device's model number, serial number and firmware version.
        /// </summary>
        MediaControllerStatus ReadLog(string dataFolder, string deviceIdentifier, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync, out LogContainer logContainer, out string modelNumber, out string serialNumber, out string deviceFirmwareVersion);

        MediaControllerStatus ReadLastDeviceLog(int mediaID, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync, out LogContainer logContainer);

        /// <summary>
        /// Returns nothing; the status and LogContainer come in a ReadDoneEventArgs, whose
        /// ReaderName is empty if the reader was removed during the read.
        /// </summary>
        void ReadLogAsync(int mediaID, string deviceIdentifier, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync);

        void ReadLastDeviceLogAsync(int mediaID, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync);

        MediaControllerStatus CopyImage(int mediaID, string deviceIdentifier, string outputPath);

        MediaControllerStatus CopyLastDeviceImage(int mediaID, string outputPath);

        MediaControllerStatus Erase(int mediaID, string deviceSN);

        MediaControllerStatus EraseLastUsedDevice(int mediaID);

        MediaControllerStatus WriteSettings(int mediaID, List<Setting> settings, bool verifyDelivery);

        MediaControllerStatus ReadSettings(int mediaID, out List<Setting> settings);

        /// <summary>
        /// On a SCSI reader the raw image is the whole card; SCReader answers MediaNotPresent and a
        /// null array when its image file is missing.
        /// </summary>
        MediaControllerStatus ReadImageRaw(int mediaID, out byte[] bytes);

        MediaControllerStatus WriteImageRaw(int mediaID, byte[] bytes);

        /// <summary>
        /// The media class picks the root folder layout that the card is set up with.
        /// </summary>
        MediaControllerStatus InitializeMedia(int mediaID, DeviceMediaClass mediaClass);

        MediaControllerStatus UninitializeMedia(int mediaID, DeviceMediaClass mediaClass);

        MediaControllerStatus IsMediaEmpty(int mediaID, out bool isEmpty);

        MediaControllerStatus ReadDeviceSerialNumber(int mediaID, string deviceIdentifier, out string deviceSerialNumber);

        MediaControllerStatus ReadDeviceFirmWareVersion(int mediaID, string deviceIdentifier, out string deviceFirmwareVersion);

        MediaControllerStatus ReadDeviceModelNumber(int mediaID, string deviceIdentifier, out string deviceModel);

        MediaControllerStatus ReadLastDeviceProperties(int mediaID, List<MCDevicePropertyNames> propertyNames, out Dictionary<MCDevicePropertyNames, string> propertyValues);

        MediaControllerStatus ReadDeviceProperties(int mediaID, string deviceIdentifier, List<MCDevicePropertyNames> propertyNames, out Dictionary<MCDevicePropertyNames, string> propertyValues);

        MediaControllerStatus GetDeviceRequiredPropertyNames(int mediaID, string deviceIdentifier, out List<MCDevicePropertyNames> requiredPropertyNames);

        MediaControllerStatus GetLastDeviceRequiredPropertyNames(int mediaID, out List<MCDevicePropertyNames> requiredPropertyNames);

        MediaControllerStatus GetDeviceOptionalPropertyNames(int mediaID, string deviceIdentifier, out List<MCDevicePropertyNames> optionalPropertyNames);

        MediaControllerStatus GetLastDeviceOptionalPropertyNames(int mediaID, out List<MCDevicePropertyNames> optionalPropertyNames);

        #endregion
    }
}
