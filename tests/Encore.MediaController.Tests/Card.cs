using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Encore.MediaController.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Encore.MediaController.Tests
{
    /// <summary>
    /// Makes stand-in cards in a temp folder and starts the controller on them through the two
    /// reader settings, as the application does.
    /// </summary>
    internal static class Card
    {
        /// <summary>
        /// A new empty SD card root folder.
        /// </summary>
        public static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// An SD card with P-Series/last.txt naming device P1, whose format 2 properties list
        /// logs 0, 3, 4 and 5; sessions 1 and 2 in p0, one error log and one device log.
        /// </summary>
        public static string NewSdCard()
        {
            string root = NewRoot();
            Write(root, "P-Series/last.txt", "P1");
            Write(root, "P-Series/P1/properties.txt", Properties(Format2()));
            Write(root, "P-Series/P1/p0/00000001.000", Packet(1, 16));
            Write(root, "P-Series/P1/p0/00000002.000", Packet(2, 16));
            Write(root, "P-Series/P1/e/00000001.004", Packet(0, 12));
            Write(root, "P-Series/P1/d/00000001.003", Packet(0, 13));
            return root;
        }

        public static string[] Format2()
        {
            return new string[] { "CF=2", "SN=SN100 ", "MN=600X", "PT=0x45", "DF=3", "DFV=7", "F=0", "FV=4",
                                  "SV=1.2.3", "LD=5000", "SID=0,3,4,5", "TS=5,2" };
        }

        /// <summary>
        /// The lines, then the check value of their format: a CRC-32 after "VC=" where a CF line
        /// is there, else a CRC-16 after "ValidCheck=".
        /// </summary>
        public static string Properties(string[] lines)
        {
            bool formatTwo = Array.Exists(lines, delegate (string line) { return line.StartsWith("CF="); });
            string text = string.Join("\n", lines) + (formatTwo ? "\nVC=" : "\nValidCheck=");
            List<byte> bytes = new List<byte>(Encoding.UTF8.GetBytes(text));
            return formatTwo
                ? text + "0x" + Crc32.ComputeCRC(bytes, 0, bytes.Count).ToString("X8")
                : text + Checksum.ComputeCRC(bytes, 0, bytes.Count).ToString("X4");
        }

        /// <summary>
        /// One log packet: version 2, its length at bytes 1..2 and its session ID at bytes 7..10,
        /// filled with the session ID's low byte.
        /// </summary>
        public static byte[] Packet(uint sessionID, int length)
        {
            byte[] packet = new byte[length];
            for (int i = 0; i < length; i++)
            {
                packet[i] = (byte)sessionID;
            }
            packet[0] = 2;
            packet[1] = (byte)length;
            packet[2] = (byte)(length >> 8);
            BitConverter.GetBytes(sessionID).CopyTo(packet, 7);
            return packet;
        }

        public static string Write(string root, string relativePath, object content)
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] bytes = content as byte[];
            File.WriteAllBytes(path, bytes ?? Encoding.UTF8.GetBytes((string)content));
            return path;
        }

        /// <summary>
        /// Names the readers in the settings, then starts the controller.
        /// </summary>
        public static MediaController Start(string sdReaders, string scsiReaders)
        {
            Environment.SetEnvironmentVariable("MEDIACONTROLLER_SD_READERS", sdReaders);
            Environment.SetEnvironmentVariable("MEDIACONTROLLER_SCSI_READERS", scsiReaders);
            return MediaController.Factory();
        }

        /// <summary>
        /// The mediaID of the reader whose name starts with the given folder or file.
        /// </summary>
        public static int IdOf(MediaController controller, string reader)
        {
            List<MediaDescriptor> medias;
            controller.WhatMediaReadersArePresent(out medias);
            return medias.Find(delegate (MediaDescriptor media) { return media.Name.StartsWith(reader); }).MediaID;
        }
    }
}
