/*
 * Exercises MediaController's device listing and log reading on cards from Card.NewSdCard or built
 * per test: which devices and log types are found, ReadLog and ReadLastDeviceLog from a sync
 * point, the async reads that report through ReaderDoneReading, reading a P-Series folder
 * directly, recovery of a broken session sequence, the waveform limits and the wrapping of corrupt
 * logs. Read wraps ReadLog, checking the status and the returned log type, and AssertLog checks
 * that the data is the expected packets followed by one last-use-date packet carrying the LD value
 * 5000 from the properties file. Concat builds the expected byte streams from Card.Packet results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Encore.MediaController.Common;
using Xunit;

namespace Encore.MediaController.Tests
{
    /// <summary>
    /// Listing the devices and reading their logs, and the rules of the packet stream.
    /// </summary>
    public class LogTests
    {
        /// <summary>
        /// Every log read ends with one extra last-use-date packet of this length, so expected
        /// sizes add it once.
        /// </summary>
        private const int LAST_DATE_PACKET_LENGTH = 31;

        [Fact]
        public void WhatDevicesHaveWrittenToMediaListsTheValidDevices()
        {
            string card = Card.NewSdCard();
            // A device folder without a properties file is expected to be left out of the device
            // list.
            Directory.CreateDirectory(Path.Combine(card, "P-Series/NoProperties"));
            MediaController controller = Card.Start(card, null);
            try
            {
                List<string> identifiers;
                Assert.Equal(MediaControllerStatus.Success, controller.WhatDevicesHaveWrittenToMedia(Card.IdOf(controller, card), out identifiers));
                Assert.Equal(new[] { "P1" }, identifiers);
                // A mediaID that matches no reader gives DEVICE_NOT_PRESENT.
                Assert.Equal(MediaControllerStatus.DEVICE_NOT_PRESENT, controller.WhatDevicesHaveWrittenToMedia(12345, out identifiers));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void WhatLogsArePresentGivesTheSupportedLogTypes()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                List<MediaControllerLogType> logs;
                Assert.Equal(MediaControllerStatus.Success, controller.WhatLogsArePresent(Card.IdOf(controller, card), out logs));
                // The card holds compliance, error and device logs, and they are expected in this
                // order; AllLogs is not listed as a present type.
                Assert.Equal(new List<MediaControllerLogType> { MediaControllerLogType.PrescriptionDataCompliance, MediaControllerLogType.ErrorLogData, MediaControllerLogType.DeviceLogData }, logs);
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void ReadLogGivesThePacketsOfEachLogTypeThenTheLastUseDate()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                byte[] session1 = Card.Packet(1, 16), session2 = Card.Packet(2, 16);
                byte[] error = Card.Packet(0, 12), device = Card.Packet(0, 13);

                // Sync 0 gives every session newest first, session 2 then 1; sync 1 gives only the
                // sessions after 1, so the sync value is the last session already read.
                AssertLog(Concat(session2, session1), Read(controller, id, MediaControllerLogType.PrescriptionDataCompliance, 0));
                AssertLog(session2, Read(controller, id, MediaControllerLogType.PrescriptionDataCompliance, 1));
                AssertLog(error, Read(controller, id, MediaControllerLogType.ErrorLogData, 0));
                AssertLog(device, Read(controller, id, MediaControllerLogType.DeviceLogData, 0));
                // AllLogs puts compliance, error and device data in that order, with a single
                // last-use-date packet at the very end.
                AssertLog(Concat(session2, session1, error, device), Read(controller, id, MediaControllerLogType.AllLogs, 0));

                LogContainer log;
                // An empty device ID is refused with DEVICE_ID_NOT_FOUND.
                Assert.Equal(MediaControllerStatus.DEVICE_ID_NOT_FOUND, controller.ReadLog(id, "", MediaControllerLogType.ErrorLogData, 0, out log));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void ReadLastDeviceLogReadsTheDeviceOfLastTxt()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                LogContainer log;
                // ReadLastDeviceLog takes P1 from last.txt and fills MediaID with the reader's own
                // ID.
                Assert.Equal(MediaControllerStatus.Success, controller.ReadLastDeviceLog(id, MediaControllerLogType.PrescriptionDataCompliance, 1, out log));
                Assert.Equal(id, log.MediaID);
                AssertLog(Card.Packet(2, 16), log.Data);
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void AsyncReadsArriveInReaderDoneReading()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                List<ReadDoneEventArgs> done = new List<ReadDoneEventArgs>();
                // One release per event and two timed waits of ten seconds each block until both
                // reads have reported; the lock guards the list because the handler may run on
                // other threads.
                Semaphore arrived = new Semaphore(0, 2);
                controller.ReaderDoneReading += (sender, e) => { lock (done) { done.Add(e); } arrived.Release(); };

                controller.ReadLogAsync(id, "P1", MediaControllerLogType.ErrorLogData, 0);
                controller.ReadLastDeviceLogAsync(id, MediaControllerLogType.DeviceLogData, 0);
                Assert.True(arrived.WaitOne(10000) && arrived.WaitOne(10000));

                // The two events may arrive in either order, so each is picked by its log type.
                ReadDoneEventArgs error = done.Single(e => e.LogData.LogType == MediaControllerLogType.ErrorLogData);
                ReadDoneEventArgs device = done.Single(e => e.LogData.LogType == MediaControllerLogType.DeviceLogData);
                // ReaderName is the card path with a "/" appended.
                Assert.Equal(card + "/", error.ReaderName);
                Assert.Equal(MediaControllerStatus.Success, device.ReadStatus);
                AssertLog(Card.Packet(0, 12), error.LogData.Data);
                AssertLog(Card.Packet(0, 13), device.LogData.Data);
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void ReadLogOfAFolderAlsoGivesTheDeviceValues()
        {
            string card = Card.NewSdCard();
            // No readers are configured; this ReadLog overload takes a folder path instead of a
            // mediaID.
            MediaController controller = Card.Start(null, null);
            try
            {
                LogContainer log;
                string model, serialNumber, firmware;
                // The path given is the P-Series folder itself, not the card root.
                Assert.Equal(MediaControllerStatus.Success, controller.ReadLog(Path.Combine(card, "P-Series"), "P1",
                    MediaControllerLogType.ErrorLogData, 0, out log, out model, out serialNumber, out firmware));
                // The serial number is written as "SN100 " in the properties file and is expected
                // back trimmed.
                Assert.Equal(new[] { "600X", "SN100", "1.2.3" }, new[] { model, serialNumber, firmware });
                // A read from a folder has no reader, so MediaID stays 0.
                Assert.Equal(0, log.MediaID);
                AssertLog(Card.Packet(0, 12), log.Data);
            }
            finally
            {
                controller.Dispose();
            }
        }

        /// <summary>
        /// A sleep product's device may append later sessions to an older file: when the file
        /// after the last synced session is missing, the newest file at or below it is read again
        /// for the packets of newer sessions.
        /// </summary>
        [Fact]
        public void BrokenSessionSequenceIsRecoveredForSleepProducts()
        {
            // Device Q1 uses format 1 properties with product type 0x45; its LastDate of 5000
            // matches what AssertLog expects.
            string card = Card.NewRoot();
            Card.Write(card, "P-Series/last.txt", "Q1");
            Card.Write(card, "P-Series/Q1/properties.txt", Card.Properties(FormatOne("0x45")));
            // One file holds sessions 1, 2 and 3 one after another, and no files exist for
            // sessions 2 to 4.
            Card.Write(card, "P-Series/Q1/p0/00000001.000", Concat(Card.Packet(1, 16), Card.Packet(2, 16), Card.Packet(3, 16)));
            Card.Write(card, "P-Series/Q1/p0/00000005.000", Card.Packet(5, 16));
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                // From sync 2 the file for session 3 is missing, so the newest file at or below
                // it, 00000001, is read again and only its session 3 packet is kept, followed by
                // session 5.
                AssertLog(Concat(Card.Packet(3, 16), Card.Packet(5, 16)), Read(controller, id, MediaControllerLogType.PrescriptionDataCompliance, 2, "Q1"));
                // From sync 4 the file for session 5 exists, so nothing older is read.
                AssertLog(Card.Packet(5, 16), Read(controller, id, MediaControllerLogType.PrescriptionDataCompliance, 4, "Q1"));
            }
            finally
            {
                controller.Dispose();
            }
        }

        /// <summary>
        /// Waveforms follow the newest sessions back to 24 hours before the newest session's log,
        /// and stop once 1 MiB has been added.
        /// </summary>
        [Fact]
        public void WaveformsStopAtTheDayAndTheByteLimit()
        {
            string card = Card.NewSdCard();
            string newest = Card.Write(card, "P-Series/P1/p0/00000003.000", Card.Packet(3, 16));
            // The newest session's log is stamped now, and the 24-hour window is measured back
            // from it.
            File.SetLastWriteTime(newest, DateTime.Now);
            // Indexed by session number, so slot 0 stays unused.
            byte[][] waves = new byte[4][];
            for (uint session = 1; session <= 3; session++)
            {
                waves[session] = Card.Packet(session, 20);
                string wave = Card.Write(card, "P-Series/P1/p0/0000000" + session + ".005", waves[session]);
                // Session 1's waveform is 25 hours old and falls outside the window; sessions 2
                // and 3 are one hour old.
                File.SetLastWriteTime(wave, DateTime.Now.AddHours(session == 1 ? -25 : -1));
            }
            byte[] compliance = Concat(Card.Packet(3, 16), Card.Packet(2, 16), Card.Packet(1, 16));
            byte[] errorAndDevice = Concat(Card.Packet(0, 12), Card.Packet(0, 13));
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                // Waveforms come after all compliance data, newest first, with session 1's left
                // out, and before the error and device logs.
                AssertLog(Concat(compliance, waves[3], waves[2], errorAndDevice), Read(controller, id, MediaControllerLogType.AllLogs, 0));

                // Seventeen packets of 65535 bytes make 1,114,095 bytes, above 1 MiB (1,048,576),
                // where sixteen would make 1,048,560 and stay below.
                byte[] bigWave = Concat(Enumerable.Repeat(Card.Packet(3, 65535), 17).ToArray());
                File.WriteAllBytes(Path.Combine(card, "P-Series/P1/p0/00000003.005"), bigWave);
                // Session 3's big waveform is kept whole and session 2's is dropped, so the limit
                // is checked after a file has been added.
                AssertLog(Concat(compliance, bigWave, errorAndDevice), Read(controller, id, MediaControllerLogType.AllLogs, 0));
            }
            finally
            {
                controller.Dispose();
            }
        }

        /// <summary>
        /// A log whose packet lengths do not add up to its size is sent whole inside an Encore
        /// error packet: a 16-byte header closed by its BCC, the record (ID, time, payload length),
        /// the payload and a CRC-16 of record and payload.
        /// </summary>
        [Fact]
        public void CorruptLogsComeWrappedInAnErrorPacket()
        {
            string card = Card.NewSdCard();
            string errorLog = Path.Combine(card, "P-Series/P1/e/00000001.004");
            // A 20-byte and a 30-byte packet add up to the file's 50 bytes, so the log is passed
            // on unchanged.
            byte[] twoPackets = Concat(Card.Packet(7, 20), Card.Packet(8, 30));
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                File.WriteAllBytes(errorLog, twoPackets);
                AssertLog(twoPackets, Read(controller, id, MediaControllerLogType.ErrorLogData, 0));

                // Three logs expected to be wrapped: the two packets cut to 49 bytes, a lone
                // 6-byte packet, and a full packet followed by two bytes declaring version 2 and a
                // length of 0.
                byte[][] corruptLogs = { twoPackets.Take(49).ToArray(), new byte[] { 2, 6, 0, 0, 0, 0 }, Concat(Card.Packet(7, 20), new byte[] { 2, 0 }) };
                foreach (byte[] corrupt in corruptLogs)
                {
                    File.WriteAllBytes(errorLog, corrupt);
                    byte[] data = Read(controller, id, MediaControllerLogType.ErrorLogData, 0);
                    // The wrapper adds 25 header and record bytes and a 2-byte CRC; for the
                    // 49-byte log that is 76 bytes.
                    int length = 25 + corrupt.Length + 2;
                    Assert.Equal(length + LAST_DATE_PACKET_LENGTH, data.Length);
                    // Version 2, the wrapper length low byte first, then fixed bytes and a session
                    // ID of 0.
                    Assert.Equal(new byte[] { 2, (byte)length, (byte)(length >> 8), 0, 4, 0, 4, 0, 0, 0, 0 }, data.Take(11));
                    // Byte 15 is the XOR of bytes 0 to 14.
                    Assert.Equal(data.Take(15).Aggregate((a, b) => (byte)(a ^ b)), data[15]);
                    // The record begins at byte 16 with ID 1.
                    Assert.Equal(1, data[16]);
                    // The record's time at bytes 17 to 20 repeats header bytes 11 to 14.
                    Assert.Equal(data.Skip(11).Take(4), data.Skip(17).Take(4));
                    // The payload length is stored as BitConverter writes a 32-bit int.
                    Assert.Equal(BitConverter.GetBytes(corrupt.Length), data.Skip(21).Take(4));
                    Assert.Equal(corrupt, data.Skip(25).Take(corrupt.Length));
                    // The CRC covers the record and payload from byte 16 up to the CRC itself:
                    // length minus 18 bytes, for the 49-byte log 58 bytes, 9 of record and 49 of
                    // payload.
                    ushort crc = Checksum.ComputeCRC(data.ToList(), 16, length - 18);
                    // The CRC is stored low byte first in the last two bytes of the wrapper.
                    Assert.Equal(new[] { (byte)crc, (byte)(crc >> 8) }, data.Skip(length - 2).Take(2));
                }
            }
            finally
            {
                controller.Dispose();
            }
        }

        /// <summary>
        /// Format 1 property lines with long key names and a LastDate of 5000; the caller picks the
        /// product type, written as "0x45" or as "69".
        /// </summary>
        internal static string[] FormatOne(string productType)
        {
            return new[] { "CardFormat=1", "SerialNumber=SN200", "ModelNumber=400", "ProductType=" + productType, "DataFormat=1",
                           "DataFormatVersion=2", "Family=0", "FamilyVersion=1", "SoftwareVersion=2.0", "FirstDate=100",
                           "LastDate=5000", "PatientFolderNum=0", "PatientFileNum=1", "EquipFileNum=1" };
        }

        /// <summary>
        /// The device defaults to P1, the only device on cards from Card.NewSdCard.
        /// </summary>
        private static byte[] Read(MediaController controller, int id, MediaControllerLogType type, uint sync, string device = "P1")
        {
            LogContainer log;
            Assert.Equal(MediaControllerStatus.Success, controller.ReadLog(id, device, type, sync, out log));
            Assert.Equal(type, log.LogType);
            return log.Data;
        }

        /// <summary>
        /// The data is the expected packets, then the last-use-date packet with LD's value 5000.
        /// </summary>
        private static void AssertLog(byte[] expected, byte[] data)
        {
            Assert.Equal(expected.Length + LAST_DATE_PACKET_LENGTH, data.Length);
            Assert.Equal(expected, data.Take(expected.Length));
            // The last-use-date packet starts right after the expected data, and its byte 16 must
            // be 2.
            Assert.Equal(2, data[expected.Length + 16]);
            // The LD value sits six bytes before the end, at bytes 25 to 28 of the 31-byte packet.
            Assert.Equal(5000, BitConverter.ToInt32(data, data.Length - 6));
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }
    }
}
