/*
 * Exercises how MediaController reads device properties from a device's properties file: the
 * serial number, firmware and model getters, ReadDeviceProperties and its last-device form, the
 * lists of required and optional property names, and which files make a device valid. Cards come
 * from Card.NewSdCard, whose device P1 has format 2 properties, or are built per device with
 * Card.Properties, which appends the check value that a valid file must carry. The last-device
 * calls use the device named in last.txt, P1, so their results are compared with the explicit
 * calls for P1.
 */
using System.Collections.Generic;
using System.Linq;
using Encore.MediaController.Common;
using Xunit;

namespace Encore.MediaController.Tests
{
    /// <summary>
    /// The device values read from the properties file, and the rules of its three formats.
    /// </summary>
    public class PropertyTests
    {
        [Fact]
        public void ReadDeviceValuesGivesSerialNumberFirmwareAndModel()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                string serialNumber, firmware, model;
                Assert.Equal(MediaControllerStatus.Success, controller.ReadDeviceSerialNumber(id, "P1", out serialNumber));
                Assert.Equal(MediaControllerStatus.Success, controller.ReadDeviceFirmWareVersion(id, "P1", out firmware));
                Assert.Equal(MediaControllerStatus.Success, controller.ReadDeviceModelNumber(id, "P1", out model));
                // The values come from the SN, SV and MN lines; "SN100 " is expected back trimmed.
                Assert.Equal(new[] { "SN100", "1.2.3", "600X" }, new[] { serialNumber, firmware, model });
                // The mediaID after the card's matches no reader, so the call gives
                // DEVICE_NOT_PRESENT.
                Assert.Equal(MediaControllerStatus.DEVICE_NOT_PRESENT, controller.ReadDeviceModelNumber(id + 1, "P1", out model));
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void ReadDevicePropertiesGivesTheValuesAskedFor()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                // GPAPCapable is asked for too, but the expected dictionary has no entry for it,
                // so a name the file gives no value for is left out of the result.
                List<MCDevicePropertyNames> names = new List<MCDevicePropertyNames> { MCDevicePropertyNames.SerialNumber,
                    MCDevicePropertyNames.ProductType, MCDevicePropertyNames.TotalAutoTrialDays, MCDevicePropertyNames.GPAPCapable };
                Dictionary<MCDevicePropertyNames, string> values, lastValues;
                Assert.Equal(MediaControllerStatus.Success, controller.ReadDeviceProperties(id, "P1", names, out values));
                Assert.Equal(MediaControllerStatus.Success, controller.ReadLastDeviceProperties(id, names, out lastValues));
                // ProductType comes back as written, "0x45", and TotalAutoTrialDays is 5, the
                // first value of the TS=5,2 line.
                Assert.Equal(new Dictionary<MCDevicePropertyNames, string> { { MCDevicePropertyNames.SerialNumber, "SN100" },
                    { MCDevicePropertyNames.ProductType, "0x45" }, { MCDevicePropertyNames.TotalAutoTrialDays, "5" } }, values);
                Assert.Equal(values, lastValues);
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void PropertyNamesFollowTheCardFormat()
        {
            string card = Card.NewSdCard();
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                List<MCDevicePropertyNames> required, optional, lastRequired, lastOptional;
                Assert.Equal(MediaControllerStatus.Success, controller.GetDeviceRequiredPropertyNames(id, "P1", out required));
                Assert.Equal(MediaControllerStatus.Success, controller.GetDeviceOptionalPropertyNames(id, "P1", out optional));
                Assert.Equal(MediaControllerStatus.Success, controller.GetLastDeviceRequiredPropertyNames(id, out lastRequired));
                Assert.Equal(MediaControllerStatus.Success, controller.GetLastDeviceOptionalPropertyNames(id, out lastOptional));
                // Format 2 gives 12 required names ending with SessionIDOffset and 14 optional
                // names ending with IsInAutoBiLevelTrialMode.
                Assert.Equal(12, required.Count);
                Assert.Equal(MCDevicePropertyNames.SessionIDOffset, required.Last());
                Assert.Equal(14, optional.Count);
                Assert.Equal(MCDevicePropertyNames.IsInAutoBiLevelTrialMode, optional.Last());
                Assert.Equal(required, lastRequired);
                Assert.Equal(optional, lastOptional);
            }
            finally
            {
                controller.Dispose();
            }
        }

        /// <summary>
        /// A device is listed only when its one properties file has a known format, the right
        /// check value and the values that its format requires.
        /// </summary>
        [Fact]
        public void PropertiesFileFormatsAndTheirChecks()
        {
            string card = Card.NewRoot();
            // Format 0 has no CF or CardFormat line, so Card.Properties closes it with a CRC-16
            // after "ValidCheck=".
            string[] formatZero = { "SerialNumber=SN0", "ModelNumber=100", "ProductType=0x35", "DataFormat=1", "DataFormatVersion=1",
                                    "Family=0", "FamilyVersion=0", "SoftwareVersion=1.0", "FirstDate=1", "LastDate=2",
                                    "PatientFolderNum=0", "PatientFileNum=0", "EquipFileNum=0" };
            // A TS line with twelve values and a DS line, the grouped form of format 0 values.
            string[] tsGroup = { "TS=1,2,3,4,5,6,7,8,9,10,11,12", "DS=1" };
            string[] formatOne = LogTests.FormatOne("0x45");
            string[] formatTwo = Card.Format2();
            // Of these only F0, F0Torch, F1 and F2 are expected to be listed: F0Mixed adds a
            // long-named value beside the TS group, F0TsCount has three TS values, F1Missing lacks
            // EquipFileNum, F1Hex has a product type without 0x, F2Crc is changed after its CRC
            // was taken, F2Prefix drops the 0x of VC, F2Sid has a non-numeric session ID and
            // F2BothKeys has both CF and CardFormat.
            Dictionary<string, string> devices = new Dictionary<string, string>
            {
                { "F0", Card.Properties(formatZero.Concat(tsGroup).ToArray()) },
                { "F0Torch", Card.Properties(formatZero.Select(line => line.Replace("0x35", "0x45")).ToArray()) },
                { "F0Mixed", Card.Properties(formatZero.Concat(tsGroup).Concat(new[] { "TotalAutoTrialDays=3" }).ToArray()) },
                { "F0TsCount", Card.Properties(formatZero.Concat(new[] { "TS=1,2,3" }).ToArray()) },
                { "F1", Card.Properties(formatOne) },
                { "F1Missing", Card.Properties(formatOne.Where(line => !line.StartsWith("EquipFileNum")).ToArray()) },
                { "F1Hex", Card.Properties(LogTests.FormatOne("69")) },
                { "F2", Card.Properties(formatTwo) },
                { "F2Crc", Card.Properties(formatTwo).Replace("SN100", "SN101") },
                { "F2Prefix", Card.Properties(formatTwo).Replace("VC=0x", "VC=") },
                { "F2Sid", Card.Properties(formatTwo.Select(line => line.Replace("SID=0,3", "SID=0,x")).ToArray()) },
                { "F2BothKeys", Card.Properties(formatTwo.Concat(new[] { "CardFormat=2" }).ToArray()) },
            };
            foreach (KeyValuePair<string, string> device in devices)
            {
                Card.Write(card, "P-Series/" + device.Key + "/properties.txt", device.Value);
            }
            // A device with only PROP.TXT is listed, while one with both PROP.TXT and
            // properties.txt is not.
            Card.Write(card, "P-Series/F2Short/PROP.TXT", Card.Properties(formatTwo));
            Card.Write(card, "P-Series/BothNames/PROP.TXT", Card.Properties(formatTwo));
            Card.Write(card, "P-Series/BothNames/properties.txt", Card.Properties(formatTwo));
            MediaController controller = Card.Start(card, null);
            try
            {
                int id = Card.IdOf(controller, card);
                List<string> identifiers;
                controller.WhatDevicesHaveWrittenToMedia(id, out identifiers);
                // Sorting makes the comparison independent of the order devices are found in.
                identifiers.Sort();
                Assert.Equal(new[] { "F0", "F0Torch", "F1", "F2", "F2Short" }, identifiers);

                // Format 0 and 2 groups map their values by position; format 2 fills the rest with 0.
                List<MCDevicePropertyNames> names = new List<MCDevicePropertyNames> { MCDevicePropertyNames.TotalAutoTrialDays,
                    MCDevicePropertyNames.AutoCheckCapable, MCDevicePropertyNames.GPAPCapable, MCDevicePropertyNames.AutoTrialRxDaysUsed };
                Dictionary<MCDevicePropertyNames, string> values;
                controller.ReadDeviceProperties(id, "F0", names, out values);
                // From TS=1..12 and DS=1, F0 gives 1 for TotalAutoTrialDays, 12 for
                // AutoCheckCapable, 1 for GPAPCapable and 3 for AutoTrialRxDaysUsed.
                Assert.Equal(new[] { "1", "12", "1", "3" }, names.Select(name => values[name]));
                controller.ReadDeviceProperties(id, "F2", names, out values);
                // F2's TS line has two values, 5 and 2, so TotalAutoTrialDays is 5 and
                // AutoTrialRxDaysUsed has no value in the file.
                Assert.Equal(new[] { "5", "0" }, new[] { values[MCDevicePropertyNames.TotalAutoTrialDays], values[MCDevicePropertyNames.AutoTrialRxDaysUsed] });

                // Format 0 offers its optional values only for the Q-Series products.
                List<MCDevicePropertyNames> optional;
                controller.GetDeviceOptionalPropertyNames(id, "F0", out optional);
                // F0 with product type 0x35 offers 13 optional names, while F0Torch, the same file
                // with 0x45, offers none.
                Assert.Equal(13, optional.Count);
                controller.GetDeviceOptionalPropertyNames(id, "F0Torch", out optional);
                Assert.Empty(optional);
            }
            finally
            {
                controller.Dispose();
            }
        }
    }
}
