/*
 * Asks the controller for its readers and prints each one's descriptor, then takes one of two
 * paths per reader. A SCSI reader only has its raw image read and sized. Any other reader goes
 * through PrintDevices, which lists the devices that wrote to the card, reads each device's serial
 * number, model and firmware, and reads every log type for it. The controller is disposed in a
 * finally block, so it is released even when a call throws.
 */
using System;
using System.Collections.Generic;
using Encore.MediaController.Common;

namespace Encore.MediaController.Example
{
    /// <summary>
    /// Does the calling application's part: lists the readers, the devices that wrote each SD
    /// card with their values and logs, and the size of each SCSI card's image. It writes nothing
    /// to the cards.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Factory returns after the first scan of the readers.
            MediaController controller = MediaController.Factory();
            try
            {
                List<MediaDescriptor> medias;
                MediaControllerStatus status = controller.WhatMediaReadersArePresent(out medias);
                Console.WriteLine("Readers: {0}", status);
                foreach (MediaDescriptor media in medias)
                {
                    Console.WriteLine("Reader {0}: {1}, {2}, card present {3}, last device {4} (serial number {5})",
                        media.MediaID, media.Name, media.TransportType, media.CardPresent,
                        media.LastDeviceIdentifier, media.LastDeviceSerialNumber);
                    // SCSI readers report no log types and empty last-device values, so only their
                    // image is worth showing.
                    if (media.TransportType == MCTransportTypes.SCSI)
                    {
                        byte[] image;
                        status = controller.ReadImageRaw(media.MediaID, out image);
                        // The image stays null when no card is present, and is then printed as 0
                        // bytes.
                        Console.WriteLine("  Raw image: {0} bytes, {1}", (image == null) ? 0 : image.Length, status);
                    }
                    else
                    {
                        PrintDevices(controller, media.MediaID);
                    }
                }
            }
            finally
            {
                controller.Dispose();
            }
        }

        private static void PrintDevices(MediaController controller, int mediaID)
        {
            List<string> deviceIdentifiers;
            MediaControllerStatus status = controller.WhatDevicesHaveWrittenToMedia(mediaID, out deviceIdentifiers);
            Console.WriteLine("  Devices: {0}", status);
            foreach (string deviceIdentifier in deviceIdentifiers)
            {
                string serialNumber, model, firmware;
                // The statuses of these three reads are not checked, so each line prints whatever
                // the out values hold.
                controller.ReadDeviceSerialNumber(mediaID, deviceIdentifier, out serialNumber);
                controller.ReadDeviceModelNumber(mediaID, deviceIdentifier, out model);
                controller.ReadDeviceFirmWareVersion(mediaID, deviceIdentifier, out firmware);
                Console.WriteLine("  Device {0}: serial number {1}, model {2}, firmware {3}", deviceIdentifier, serialNumber, model, firmware);
                // Enum.GetValues includes AllLogs, so each device is also asked for the combined
                // log; every read passes 0 as latestAppSessionIDSync.
                foreach (MediaControllerLogType logType in Enum.GetValues(typeof(MediaControllerLogType)))
                {
                    LogContainer log;
                    status = controller.ReadLog(mediaID, deviceIdentifier, logType, 0, out log);
                    Console.WriteLine("    {0}: {1} bytes, {2}", logType, (log.Data == null) ? 0 : log.Data.Length, status);
                }
            }
        }
    }
}
