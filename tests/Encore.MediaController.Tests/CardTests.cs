/*
 * Exercises MediaController's card-level operations on SD card folders built by Card.NewSdCard or
 * Card.NewRoot: copying a device folder, erasing it into numbered Clear folders, writing setting
 * files and the patient ID, raw images on a SCSI reader, creating and removing media root folders,
 * and telling empty media apart. Each test builds a fresh card in the temp folder, starts a
 * controller through Card.Start with that folder as an SD reader (and an image file as a SCSI
 * reader where needed), looks up the reader's mediaID with Card.IdOf, and disposes the controller
 * in a finally block. Card.Start sets process-wide environment variables, so the assembly-wide
 * setting that disables test parallelization keeps tests from swapping each other's readers.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Encore.MediaController.Common;
using Xunit;

namespace Encore.MediaController.Tests
{
    /// <summary>
    /// Copying, erasing, writing and initialising cards, and the raw image of a SCSI card.
    /// </summary>
    public class CardTests
    {
        [Fact]
        public void CopyImageCopiesTheDeviceFolder()
        {
            string card = Card.NewSdCard();
            // Two separate output roots keep the two copies apart, so each assertion shows which
            // call wrote the file.
            string output = Card.NewRoot(), lastOutput = Card.NewRoot();
            string properties = File.ReadAllText(Path.Combine(card, "P-Series/P1/properties.txt"));
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                // CopyImage takes the device ID explicitly, while CopyLastDeviceImage takes P1
                // from last.txt; both are expected to write a P1 folder directly under the output,
                // without the P-Series level.
                Assert.Equal(MediaControllerStatus.Success, controller.CopyImage(id, "P1", output));
                Assert.Equal(MediaControllerStatus.Success, controller.CopyLastDeviceImage(id, lastOutput));

                Assert.Equal(properties, File.ReadAllText(Path.Combine(output, "P1/properties.txt")));
                Assert.Equal(Card.Packet(2, 16), File.ReadAllBytes(Path.Combine(output, "P1/p0/00000002.000")));
                // The device log in the d folder is present in the last-device copy, so the whole
                // device folder is copied and not only the p0 sessions.
                Assert.Equal(Card.Packet(0, 13), File.ReadAllBytes(Path.Combine(lastOutput, "P1/d/00000001.003")));
                Assert.Equal(properties, File.ReadAllText(Path.Combine(card, "P-Series/P1/properties.txt")));
                // An empty device ID is refused with DEVICE_ID_NOT_FOUND instead of copying
                // anything.
                Assert.Equal(MediaControllerStatus.DEVICE_ID_NOT_FOUND, controller.CopyImage(id, "", output));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void EraseMovesTheDeviceToClearAndRemovesTheSettings()
        {
            string card = Card.NewSdCard();
            string root = Path.Combine(card, "P-Series");
            // Two setting files and encore.txt at the P-Series level, beside last.txt, show which
            // top-level files erasing removes and which it moves.
            Card.Write(card, "P-Series/use.001", "a");
            Card.Write(card, "P-Series/reuse.002", "b");
            Card.Write(card, "P-Series/encore.txt", "patient");
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                // Erasing P1 is expected to turn the device folder into Clear0 and to move
                // encore.txt into it.
                Assert.Equal(MediaControllerStatus.Success, controller.Erase(id, "P1"));
                Assert.Equal(new[] { Path.Combine(root, "Clear0") }, Directory.GetDirectories(root));
                Assert.Equal("patient", File.ReadAllText(Path.Combine(root, "Clear0/encore.txt")));
                // The session log survives inside Clear0, so erasing keeps the device's data under
                // the new name.
                Assert.True(File.Exists(Path.Combine(root, "Clear0/p0/00000001.000")));
                // No files remain at the P-Series level: last.txt and both setting files are gone,
                // and encore.txt now sits in Clear0.
                Assert.Empty(Directory.GetFiles(root));

                // The first erase removed last.txt, so it is written again naming a new device P2
                // for EraseLastUsedDevice to find.
                Card.Write(card, "P-Series/last.txt", "P2");
                Card.Write(card, "P-Series/P2/properties.txt", Card.Properties(Card.Format2()));
                Assert.Equal(MediaControllerStatus.Success, controller.EraseLastUsedDevice(id));
                // Clear0 is already taken, so the second erase uses the next number, Clear1.
                Assert.True(File.Exists(Path.Combine(root, "Clear1/properties.txt")));
                Assert.False(Directory.Exists(Path.Combine(root, "P2")));
                Assert.Empty(Directory.GetFiles(root));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void WriteSettingsWritesTheSettingFilesAndThePatientID()
        {
            string card = Card.NewSdCard();
            string root = Path.Combine(card, "P-Series");
            // The existing encore.txt holds a guid, a clinic and a site; only the guid is expected
            // to change.
            Card.Write(card, "P-Series/encore.txt", "<encore ver=\"1.0\"><guid>old</guid><clinic>c1</clinic><site>s1</site></encore>");
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                // UseOnce true is expected to give a use. file and false a reuse. file, with
                // ConfigID as a three-digit extension: 5 becomes use.005 and 7 becomes reuse.007;
                // the patient ID goes into encore.txt instead.
                List<Setting> settings = new List<Setting>
                {
                    new Setting { Type = MediaControllerSettingType.FlexLibrarySetting, ConfigID = 5, UseOnce = true, Value = new byte[] { 1, 2, 3 } },
                    new Setting { Type = MediaControllerSettingType.ClimateControlSetting, ConfigID = 7, Value = new byte[] { 4 } },
                    new Setting { Type = MediaControllerSettingType.PatientIDSetting, Value = Encoding.UTF8.GetBytes("guid-1") },
                };
                Assert.Equal(MediaControllerStatus.Success, controller.WriteSettings(id, settings, true));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(root, "use.005")));
                Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(Path.Combine(root, "reuse.007")));
                string encore = File.ReadAllText(Path.Combine(root, "encore.txt"));
                Assert.Contains("<guid>guid-1</guid>", encore);
                Assert.Contains("<clinic>c1</clinic>", encore);
                Assert.Contains("<site>s1</site>", encore);

                // The second setting cannot be written, so the first one's file is removed again.
                List<Setting> failing = new List<Setting>
                {
                    new Setting { Type = MediaControllerSettingType.SmartStartSetting, ConfigID = 8, Value = new byte[] { 9 } },
                    new Setting { Type = MediaControllerSettingType.ID4Setting, ConfigID = 9, Value = null },
                };
                // The null Value of the ID4Setting makes the call fail with SdReaderFail.
                Assert.Equal(MediaControllerStatus.SdReaderFail, controller.WriteSettings(id, failing, false));
                // The SmartStart setting leaves UseOnce at its default, so both possible file
                // names for ConfigID 8 are checked to be absent.
                Assert.False(File.Exists(Path.Combine(root, "use.008")) || File.Exists(Path.Combine(root, "reuse.008")));
                // The rollback only touches files of the failing call; use.005 from the earlier
                // call stays.
                Assert.True(File.Exists(Path.Combine(root, "use.005")));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void ReadSettingsIsNoLongerSupported()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                List<Setting> settings;
                // ReadSettings returns GeneralFailure even for a valid SD card with a device on
                // it.
                Assert.Equal(MediaControllerStatus.GeneralFailure, controller.ReadSettings(Card.IdOf(controller, card), out settings));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void RawImageIsReadAndWrittenOnAScsiCardOnly()
        {
            string card = Card.NewSdCard();
            // A three-byte file serves as the SCSI card; its path is passed as the SCSI reader
            // list.
            string image = Card.Write(Card.NewRoot(), "card.img", new byte[] { 1, 2, 3 });
            MediaController controller = Card.Start(card, image);
            try
            {
                int scsi = Card.IdOf(controller, image);
                byte[] bytes;
                Assert.Equal(MediaControllerStatus.Success, controller.ReadImageRaw(scsi, out bytes));
                Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
                // Writing two bytes leaves a two-byte file, so WriteImageRaw replaces the whole
                // image rather than overwriting its start.
                Assert.Equal(MediaControllerStatus.Success, controller.WriteImageRaw(scsi, new byte[] { 7, 8 }));
                Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(image));

                // A raw read on the SD reader is refused with GeneralFailure.
                Assert.Equal(MediaControllerStatus.GeneralFailure, controller.ReadImageRaw(Card.IdOf(controller, card), out bytes));
                File.Delete(image);
                // Once the image file is deleted the same reader reports MediaNotPresent, so
                // presence is checked on each call.
                Assert.Equal(MediaControllerStatus.MediaNotPresent, controller.ReadImageRaw(scsi, out bytes));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void InitializeMediaCreatesAndUninitializeRemovesTheRootFolder()
        {
            // NewRoot gives an empty folder with no media root folders yet.
            string card = Card.NewRoot();
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                // Each media class gets its own root folder: TrilogySDCard gives Trilogy and
                // P_SeriesSDCard gives P-Series.
                Assert.Equal(MediaControllerStatus.Success, controller.InitializeMedia(id, DeviceMediaClass.TrilogySDCard));
                Assert.Equal(MediaControllerStatus.Success, controller.InitializeMedia(id, DeviceMediaClass.P_SeriesSDCard));
                Assert.True(Directory.Exists(Path.Combine(card, "P-Series")));
                Assert.True(Directory.Exists(Path.Combine(card, "Trilogy")));

                Card.Write(card, "Trilogy/kept.txt", "x");
                // The Trilogy folder now holds a file, and removing it fails with SdReaderFail,
                // while the empty P-Series folder is removed.
                Assert.Equal(MediaControllerStatus.SdReaderFail, controller.UninitializeMedia(id, DeviceMediaClass.TrilogySDCard));
                Assert.Equal(MediaControllerStatus.Success, controller.UninitializeMedia(id, DeviceMediaClass.P_SeriesSDCard));
                Assert.Equal(new[] { Path.Combine(card, "Trilogy") }, Directory.GetDirectories(card));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void IsMediaEmptyTellsAnEmptyCard()
        {
            string empty = Card.NewRoot(), used = Card.NewSdCard();
            // Two SD readers are named in one setting, joined by the platform's path separator.
            MediaController controller = Card.Start(empty + Path.PathSeparator + used, null);
            try
            {
                bool isEmpty;
                // An empty root counts as empty; the card with P-Series data does not.
                Assert.Equal(MediaControllerStatus.Success, controller.IsMediaEmpty(Card.IdOf(controller, empty), out isEmpty));
                Assert.True(isEmpty);
                Assert.Equal(MediaControllerStatus.Success, controller.IsMediaEmpty(Card.IdOf(controller, used), out isEmpty));
                Assert.False(isEmpty);
            }
            finally
            {
                controller.Dispose();
            }
        }
    }
}
