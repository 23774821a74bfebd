/*
 * Reads therapy-device data from a removable storage card through a shared hardware communicator,
 * and also writes settings and a patient-ID file back to it. A device folder is used only after
 * its properties file is found, decoded, identified by card format version (0, 1 or 2, with 4
 * folded into 2), checksum-checked and validated. ReadLog resolves a device identifier, falling
 * back to the one in last.txt when none is given. It then decides which log IDs apply from the
 * product type or the version-two SID property, and concatenates the raw packet files into one
 * byte array. Files that fail the packet-walk check are wrapped in a generated error packet, and a
 * last-use-date packet is appended. The write-side operations (settings, patient ID, erase,
 * initialize, uninitialize) each probe for write protection first. A background thread polls media
 * status every 2 seconds to raise insert and remove events until Dispose clears the running flag.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Threading;
using System.Globalization;
using Encore.MediaController.Common;
using Encore.MediaController.HardwareLogic;

namespace Encore.MediaController
{
    /// <summary>
    /// Created only through the Factory overloads because the constructor is private. Every
    /// property lookup re-reads and fully re-validates the card's properties file, so no parsed
    /// state is cached between calls apart from the polled media status.
    /// </summary>
    internal class SDReader : GenericReader
    {
        #region Constants & Fields

        /// <summary>
        /// Record IDs that CreateEncoreErrorPacket writes into the first byte of its record
        /// section. CorruptLog wraps the raw bytes of a file that failed IsLogCorrupted. LastDate
        /// carries the device's last-use date as a four-byte little-endian value.
        /// </summary>
        private enum EncoreErrorPacket : byte
        {
            CorruptLog = 1,
            LastDate = 2,
        }

        /// <summary>
        /// The numeric value of each ID is also the three-digit extension of its log files, so
        /// Waveform (5) matches "*.005" through GetLogIDFileFilter. The same IDs are read back from
        /// the comma-separated SID property by ParseSupportedLogIDs, so renumbering them changes
        /// which files are read.
        /// </summary>
        private enum PacketLogID
        {
            Compliance = 0,
            SuperCompliance,
            SuperComplianceDetails,
            Device,
            Error,
            Waveform,
            Oximetry,
        }
        
        /// <summary>
        /// Keys of the dictionary built by GetSupportedLogIDs. Each Extract method looks up only
        /// its own key and does nothing when the key is absent.
        /// </summary>
        private enum PacketLogIDRetrievalType
        {
            SynchronizedBySessionID,
            Waveform,
            Error,
            Device,
        }

        /// <summary>
        /// VersionFour is never returned: both ParseCardFormatVersion and FindCardFormatVersion
        /// turn 4 into VersionTwo. Invalid is returned when the format text is unparsable, is not a
        /// defined value, or when both the long and the short card-format keys appear in one file.
        /// </summary>
        private enum SupportedCardFormatVersion
        {
            VersionZero = 0,
            VersionOne = 1,
            VersionTwo = 2,
            VersionFour = 4,//Considered as version two
            Invalid = 1000,
        }

        /// <summary>
        /// Values come from the hex ProductType property, parsed by GetProductType, and only values
        /// defined here are accepted. For example "0x3A" gives 58, a listed value, while "0x39"
        /// gives 57, which is not listed and so yields Invalid. Adding a member only has an effect
        /// if it is also placed in the switch statements of GetSupportedLogIDs and, for
        /// version-zero cards, GetOptionalPropertyNames.
        /// </summary>
        private enum SupportedProductType
        {
            //Gold cards can be found between 51-56
            QSeriesRemstarPlus = 51,
            QSeriesRemstarProWithCFlexPlus = 52,
            QSeriesRemstarAuto = 53,
            QSeriesBiPAPPro = 54,
            QSeriesBiPAPAuto = 55,
            QSeriesRemstar = 56,
            YodaVentilatorUpLevelModel = 58,
            MerlinVentilatorBaseModel = 59,
            QSeriesRemstarProWithCFlex = 61,
            QSeriesWiredModemAccessory = 62,
            QSeriesWirelessModemAccessory = 63,
            YodaVentilatorBaseModel = 64,
            AutoSV4 = 65,
            MerlinVentilatorUpLevelModel = 66,
            QSeriesBroadbandModemAccessory = 67,
            TorchCpap = 69,
            YodaST20 = 72,
            AutoSV4HeatedTube = 74,
            YodaVentilatorBaseModelChina = 75,
            YodaVentilatorUpLevelModelChina = 76,
            YodaHeatedTubeVentilatorBase30cm = 77,
            YodaHeatedTubeVentilatorUpLevelModel30cm = 78,
            YodaHeatedTubeVentilatorBaseChina = 79,
            YodaHeatedTubeVentilatorBase25cm = 80,
            YodaHeatedTubeVentilatorUpLevelModel25cm = 81,
            YodaHeatedTubeVentilator20 = 82,
            YodaHeatedTubeVentilatorUpLevelModelChina = 83,
            MerlinHeatedTubeA30 = 84,
            MerlinHeatedTubeA40 = 85,
            OmniLabAdvPlus = 86,
            Torch400 = 97,
            TorchAuto = 98,
            AutoSV430cm = 99,
            Invalid = int.MaxValue
        }

        /// <summary>
        /// Device folders live under this folder beneath Location unless _isBasicData is set. Some
        /// paths join it with Path.Combine and others by plain concatenation with Location, so the
        /// concatenated forms rely on Location ending in a directory separator.
        /// </summary>
        private const string DEVICE_ROOT_FOLDER = "P-Series";
        private const string DEVICE_EQUIPMENT_FOLDER = "e";
        private const string TRILOGY_SERIES_ROOT = "Trilogy";
        /// <summary>
        /// Both the long and the 8.3 names are probed. IsPropertiesFileValid requires exactly one
        /// of them to exist in a device folder.
        /// </summary>
        private const string PROPERTIES_FILENAME = "properties.txt";
        private const string PROPERTIES_83_FILENAME = "PROP.TXT";
        /// <summary>
        /// Holds the identifier of the last device, trimmed on read. GetLastDeviceIdentifier uses
        /// it whenever a caller passes an empty identifier.
        /// </summary>
        private const string LAST_TXT_FILENAME = "last.txt";
        /// <summary>
        /// The TS, DS and DC keys each carry a comma-separated list whose positions map, in order,
        /// onto the matching optional property list. GetOptionalPropertiesKeys picks which of them
        /// apply for each card version.
        /// </summary>
        private const string PROPERTY_TRIAL_STATUS_KEY = "TS";
        private const string PROPERTY_DEVICE_STATUS_KEY = "DS";
        private const string PROPERTY_DEVICE_CAPABILITY_KEY = "DC";
        private const uint FIRST_UDF_MAJOR_VERSION_WITH_FOUR_BYTE_SESSION_ID = 2;
        /// <summary>
        /// Sleep time between polls in CheckMediaStatus, so insert and remove events and the cached
        /// status can lag the real card state by up to this long.
        /// </summary>
        private const int MEDIA_POLLING_INTERVAL = 2000;//ms

        /// <summary>
        /// Long key names used in version-zero and version-one properties files. The same
        /// dictionary also supplies the individual trial keys that version-zero files may use
        /// instead of a packed TS list.
        /// </summary>
        private static readonly Dictionary<MCDevicePropertyNames, String> VERSION_ZERO_AND_ONE_PROPERTY_KEYS = new Dictionary<MCDevicePropertyNames, string>()
        {
            { MCDevicePropertyNames.CardFormat, "CardFormat" },
            { MCDevicePropertyNames.SerialNumber, "SerialNumber" },
            { MCDevicePropertyNames.ModelNumber, "ModelNumber" },
            { MCDevicePropertyNames.ProductType, "ProductType" },
            { MCDevicePropertyNames.DataFormat, "DataFormat" },
            { MCDevicePropertyNames.DataFormatVersion, "DataFormatVersion" },
            { MCDevicePropertyNames.Family, "Family" },
            { MCDevicePropertyNames.FamilyVersion, "FamilyVersion" },
            { MCDevicePropertyNames.SoftwareVersion, "SoftwareVersion" },
            { MCDevicePropertyNames.FirstDate, "FirstDate" },
            { MCDevicePropertyNames.LastDate, "LastDate" },
            { MCDevicePropertyNames.PatientFolderNum, "PatientFolderNum" },
            { MCDevicePropertyNames.PatientFileNum, "PatientFileNum" },
            { MCDevicePropertyNames.EquipFileNum, "EquipFileNum" },
            { MCDevicePropertyNames.ValidCheck, "ValidCheck" },
            { MCDevicePropertyNames.TotalAutoTrialDays, "TotalAutoTrialDays" },
            { MCDevicePropertyNames.AutoTrialRxDaysIssued, "AutoTrialRxDaysIssued" },
            { MCDevicePropertyNames.AutoTrialRxDaysUsed, "AutoTrialRxDaysUsed"},
            { MCDevicePropertyNames.MinimumTherapyHoursAchieved, "MinimumTherapyHoursAchieved"},
            { MCDevicePropertyNames.ContinuousTherapyHoursAchieved, "ContinuousTherapyHoursAchieved"},
            { MCDevicePropertyNames.IsInAutoTrialMode, "IsInAutoTrialMode"},
            { MCDevicePropertyNames.IsInAutoCheckMode, "IsInAutoCheckMode"},
            { MCDevicePropertyNames.BiLevelTrialExpiration, "BiLevelTrialExpiration"},
            { MCDevicePropertyNames.AutoBiLevelTrialCapable, "AutoBiLevelTrialCapable"},
            { MCDevicePropertyNames.BiLevelTrialCapable, "BiLevelTrialCapable"},
            { MCDevicePropertyNames.AutoTrialCapable, "AutoTrialCapable"},
            { MCDevicePropertyNames.AutoCheckCapable, "AutoCheckCapable"},
            { MCDevicePropertyNames.GPAPCapable, "GPAPCapable"},
        };

        /// <summary>
        /// Short key names used by version-two files. There are no individual trial keys here
        /// because version-two trial and capability values arrive only packed in the TS and DC
        /// lists. SID is the version-two list of supported log IDs.
        /// </summary>
        private static readonly Dictionary<MCDevicePropertyNames, String> VERSION_TWO_PROPERTY_KEYS = new Dictionary<MCDevicePropertyNames, string>()
        {
            { MCDevicePropertyNames.CardFormat, "CF" },
            { MCDevicePropertyNames.SerialNumber, "SN" },
            { MCDevicePropertyNames.ModelNumber, "MN" },
            { MCDevicePropertyNames.ProductType, "PT" },
            { MCDevicePropertyNames.DataFormat, "DF" },
            { MCDevicePropertyNames.DataFormatVersion, "DFV" },
            { MCDevicePropertyNames.Family, "F" },
            { MCDevicePropertyNames.FamilyVersion, "FV" },
            { MCDevicePropertyNames.SoftwareVersion, "SV" },
            { MCDevicePropertyNames.FirstDate, "FD" },
            { MCDevicePropertyNames.LastDate, "LD" },
            { MCDevicePropertyNames.PatientFolderNum, "FN" },
            { MCDevicePropertyNames.PatientFileNum, "PFN" },
            { MCDevicePropertyNames.EquipFileNum, "EFN" },
            { MCDevicePropertyNames.ValidCheck, "VC" },
            { MCDevicePropertyNames.SessionIDOffset, "SID" },
        };

        /// <summary>
        /// The declared types matter only for version-one and version-two validation. For version
        /// zero, ValidateRequiredProperties just copies whichever of these keys are present, so
        /// none of them is enforced.
        /// </summary>
        private static readonly List<MCProperty> VERSION_ZERO_REQUIRED_PROPERTIES = new List<MCProperty>()
        {
            new MCProperty(MCDevicePropertyNames.SerialNumber, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.SerialNumber],typeof(String)),
            new MCProperty(MCDevicePropertyNames.ModelNumber, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.ModelNumber],typeof(String)),
            new MCProperty(MCDevicePropertyNames.ProductType, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.ProductType],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.DataFormat, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.DataFormat],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.DataFormatVersion, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.DataFormatVersion],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.Family, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.Family],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.FamilyVersion, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.FamilyVersion],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.SoftwareVersion, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.SoftwareVersion],typeof(String)),
            new MCProperty(MCDevicePropertyNames.FirstDate, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.FirstDate],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.LastDate, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.LastDate],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.PatientFolderNum, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.PatientFolderNum],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.PatientFileNum, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.PatientFileNum],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.EquipFileNum, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.EquipFileNum],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.ValidCheck, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.ValidCheck],typeof(Decimal)),
        };

        /// <summary>
        /// The order is significant: position n of a packed TS value maps to entry n here. For
        /// version zero a packed TS value must hold exactly this many (12) items, and these keys
        /// may otherwise appear individually, but never together with TS.
        /// </summary>
        private static readonly List<MCProperty> VERSION_ZERO_OPTIONAL_TS_PROPERTIES = new List<MCProperty>()
        {
            new MCProperty(MCDevicePropertyNames.TotalAutoTrialDays, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.TotalAutoTrialDays],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.AutoTrialRxDaysIssued, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.AutoTrialRxDaysIssued],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.AutoTrialRxDaysUsed, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.AutoTrialRxDaysUsed],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.MinimumTherapyHoursAchieved, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.MinimumTherapyHoursAchieved],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.ContinuousTherapyHoursAchieved, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.ContinuousTherapyHoursAchieved],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.IsInAutoTrialMode, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.IsInAutoTrialMode],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.IsInAutoCheckMode, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.IsInAutoCheckMode],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.BiLevelTrialExpiration, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.BiLevelTrialExpiration],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.AutoBiLevelTrialCapable, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.AutoBiLevelTrialCapable],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.BiLevelTrialCapable, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.BiLevelTrialCapable],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.AutoTrialCapable, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.AutoTrialCapable],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.AutoCheckCapable, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.AutoCheckCapable],typeof(Decimal)),
        };

        /// <summary>
        /// The single DS item maps onto GPAPCapable. No length check is applied to DS, and
        /// ParseOptionalProperties reads only as many items as both the value and this list allow.
        /// </summary>
        private static readonly List<MCProperty> VERSION_ZERO_OPTIONAL_DS_PROPERTIES = new List<MCProperty>()
        {
            new MCProperty(MCDevicePropertyNames.GPAPCapable, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.GPAPCapable],typeof(Decimal)),
        };

        /* Version 1 of property specification is same as version 0 but contains one new required propertie */
        private static readonly List<MCProperty> VERSION_ONE_REQUIRED_PROPERTIES = new List<MCProperty>()
        {
            new MCProperty(MCDevicePropertyNames.CardFormat, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.CardFormat],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.SerialNumber, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.SerialNumber],typeof(String)),
            new MCProperty(MCDevicePropertyNames.ModelNumber, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.ModelNumber],typeof(String)),
            new MCProperty(MCDevicePropertyNames.ProductType, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.ProductType],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.DataFormat, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.DataFormat],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.DataFormatVersion, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.DataFormatVersion],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.Family, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.Family],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.FamilyVersion, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.FamilyVersion],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.SoftwareVersion, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.SoftwareVersion],typeof(String)),
            new MCProperty(MCDevicePropertyNames.FirstDate, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.FirstDate],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.LastDate, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.LastDate],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.PatientFolderNum, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.PatientFolderNum],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.PatientFileNum, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.PatientFileNum],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.EquipFileNum, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.EquipFileNum],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.ValidCheck, VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.ValidCheck],typeof(Decimal)),
        };

        /// <summary>
        /// Unlike versions zero and one, this list omits the first-date and folder and file number
        /// keys. It requires SID, which is stored as a string but validated as comma-separated
        /// integers.
        /// </summary>
        private static readonly List<MCProperty> VERSION_TWO_REQUIRED_PROPERTIES = new List<MCProperty>()
        {
            new MCProperty(MCDevicePropertyNames.CardFormat, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.CardFormat],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.SerialNumber, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.SerialNumber],typeof(String)),
            new MCProperty(MCDevicePropertyNames.ModelNumber, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.ModelNumber],typeof(String)),
            new MCProperty(MCDevicePropertyNames.ProductType, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.ProductType],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.DataFormat, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.DataFormat],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.DataFormatVersion, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.DataFormatVersion],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.Family, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.Family],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.FamilyVersion, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.FamilyVersion],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.SoftwareVersion, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.SoftwareVersion],typeof(String)),
            new MCProperty(MCDevicePropertyNames.LastDate, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.LastDate],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.ValidCheck, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.ValidCheck],typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.SessionIDOffset, VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.SessionIDOffset],typeof(String)),
        };

        /// <summary>
        /// Names are null because these values are never looked up by key; they come only by
        /// position from the TS list. Positions missing at the end of a short list are filled with
        /// "0" by ParseOptionalProperties.
        /// </summary>
        private static readonly List<MCProperty> VERSION_TWO_OPTIONAL_TS_PROPERTIES = new List<MCProperty>()
        {
            new MCProperty(MCDevicePropertyNames.TotalAutoTrialDays, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.AutoTrialRxDaysIssued, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.AutoTrialRxDaysUsed, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.MinimumTherapyHoursAchieved, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.ContinuousTherapyHoursAchieved, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.IsInAutoTrialMode, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.BiLevelTrialExpiration, null,typeof(Decimal)),
        };

        /// <summary>
        /// Filled by position from the DC list in the same way as the version-two TS list. The last
        /// two entries exist only for version two.
        /// </summary>
        private static readonly List<MCProperty> VERSION_TWO_OPTIONAL_DC_PROPERTIES = new List<MCProperty>()
        {
            new MCProperty(MCDevicePropertyNames.AutoBiLevelTrialCapable, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.BiLevelTrialCapable, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.AutoTrialCapable, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.AutoCheckCapable, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.GPAPCapable, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.IsInBiLevelTrialMode, null,typeof(Decimal)),
            new MCProperty(MCDevicePropertyNames.IsInAutoBiLevelTrialMode, null,typeof(Decimal)),
        };

        /// <summary>
        /// Log IDs read per session for the first product group in version-zero and version-one
        /// cards. This list object itself is stored in the result of GetSupportedLogIDs, so it must
        /// not be modified.
        /// </summary>
        private static readonly List<PacketLogID> SleepComplianceSupportedLogIDs = new List<PacketLogID>()
        {
            PacketLogID.Compliance, 
            PacketLogID.SuperCompliance,
            PacketLogID.SuperComplianceDetails,
            PacketLogID.Oximetry,
        };

        /// <summary>
        /// Same as the sleep list but without Compliance, so the second product group never reads
        /// ".000" files.
        /// </summary>
        private static readonly List<PacketLogID> VentAndAutoSVComplianceSupportedLogIDs = new List<PacketLogID>()
        {
            PacketLogID.SuperCompliance,
            PacketLogID.SuperComplianceDetails,
            PacketLogID.Oximetry,
        };

        /// <summary>
        /// Matched as substrings of the lowercased full path by IsInIgnoredList. A file named
        /// "0000002A.001.uploaded", or any file inside a folder whose name contains one of these
        /// words, is skipped.
        /// </summary>
        private static readonly List<String> IgnoreFileFilters = new List<string>()
        {
            "~",
            "clear",
            "uploaded",
        };

        /// <summary>
        /// Reported through SupportedLogTypes. ReadLog also handles AllLogs even though that type
        /// is not listed here.
        /// </summary>
        private static readonly List<MediaControllerLogType> SUPPORTED_LOG_TYPES = new List<MediaControllerLogType>
        {
            MediaControllerLogType.PrescriptionDataCompliance,
            MediaControllerLogType.ErrorLogData,
            MediaControllerLogType.DeviceLogData,
        };

        private readonly DeviceDescriptor _device;
        /// <summary>
        /// Shared instance from DirectCommunicator.GetInstance. All card access in this class goes
        /// through it except the file copy in CopyContents, which uses System.IO directly.
        /// </summary>
        private readonly IMediaControllerCommunicator _hardwareCommunicator;
        /// <summary>
        /// Written by the polling thread and read by RICardPresent and MediaPresent. It is seeded
        /// in the constructor, so the first poll only reacts to a later change.
        /// </summary>
        private DeviceStatus _deviceStatus = DeviceStatus.MediaStatusUnknown;
        private Thread _mediaStatusThread;
        /// <summary>
        /// Volatile so that the false value written by Dispose on the caller's thread is seen by
        /// the polling loop.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// When true, device folders and last.txt sit directly under Location instead of under
        /// DEVICE_ROOT_FOLDER. Erase, settings writes and the patient-ID file still use the root
        /// folder regardless of this flag.
        /// </summary>
        private bool _isBasicData;
        #endregion Constants & Fields

        #region Constructors

        ///<summary>Initializes the object.<para/> 
        /// Pre conditions   : device should not be null or uninitialized<para/> 
        ///</summary>
        private SDReader(DeviceDescriptor device)
        {
            // A null device fails fast here, before the communicator is fetched or the polling
            // thread is started.
            if (device == null)
            {
                throw new ArgumentNullException("DeviceDescriptor reader");
            }
            _hardwareCommunicator = DirectCommunicator.GetInstance();
            _device = device;
            // The initial status is read synchronously, so MediaPresent and RICardPresent have a
            // value before the first poll. Because the thread compares against this value, a card
            // already inserted at construction raises no CardInsertedUpdate event.
            _deviceStatus = _hardwareCommunicator.GetMediaStatus(_device);
            _isRunning = true;
            _mediaStatusThread = new Thread(CheckMediaStatus);
            // A background thread does not keep the process alive. Its loop ends only after
            // Dispose clears _isRunning and the current sleep finishes.
            _mediaStatusThread.IsBackground = true;
            _mediaStatusThread.Start();
        }

        public static GenericReader Factory(DeviceDescriptor device)
        {
            return new SDReader(device);
        }

        /// <summary>
        /// The flag is assigned after the constructor has already started the polling thread. This
        /// is harmless because CheckMediaStatus never reads _isBasicData.
        /// </summary>
        public static GenericReader Factory(DeviceDescriptor device, bool isBasicData)
        {
            var sdReader = new SDReader(device);
            sdReader._isBasicData = isBasicData;

            return sdReader;
        }

        #endregion Constructors

        #region Public Properties

        public override string LastDeviceSerialNumber
        {
            // Only this Last* property checks RICardPresent first. The others return whatever
            // GetProperty yields, which is an empty string when last.txt is missing or the
            // properties file fails validation.
            get 
            {
                if (!RICardPresent)
                {
                    return string.Empty;
                }
                
                return GetLastDeviceProperty(MCDevicePropertyNames.SerialNumber).Trim();
            }
        }

        public override string LastDeviceModel
        {
            // Resolves last.txt and then re-validates the whole properties file on every read, as
            // do the other Last* properties.
            get { return GetLastDeviceProperty(MCDevicePropertyNames.ModelNumber); }
        }

        public override string LastDeviceIdentifier
        {
            get { return GetLastDeviceIdentifier(); }
        }

        public override string LastDeviceFirmwareVersion
        {
            get { return GetLastDeviceProperty(MCDevicePropertyNames.SoftwareVersion); }
        }

        public override string LastDataFormatVersion
        {
            get { return GetLastDeviceProperty(MCDevicePropertyNames.DataFormatVersion); }
        }

        public override string Name
        {
            get { return _device.Name; }
        }

        public override MCTransportTypes TransportType
        {
            get { return MCTransportTypes.RemoveableStorage; }
        }

        public override List<MediaControllerLogType> SupportedLogTypes 
        { 
            get{ return SUPPORTED_LOG_TYPES;} 
        }

        public override bool RICardPresent
        {
            // Uses the cached polled status plus a live check for the root folder, built by
            // concatenating the device name with DEVICE_ROOT_FOLDER.
            get
            {
                return (_deviceStatus == DeviceStatus.DeviceIsReady)
                    && _hardwareCommunicator.DoesDirectoryExist(_device, _device.Name + DEVICE_ROOT_FOLDER);
            }
        }

        public override bool MediaPresent
        {
            // Reflects only the last polled value, so it can lag a physical insertion or removal
            // by up to MEDIA_POLLING_INTERVAL.
            get
            {
                return (_deviceStatus == DeviceStatus.DeviceIsReady);
            }
        }

        public override string DataFormatType
        {
            get
            {
                return MCTransportTypes.RemoveableStorage.ToString();
            }
        }

        /// <summary>
        /// Gets the device file location.
        /// </summary>
        public override string Location 
        { 
            get 
            { 
                return _device.Name; 
            } 
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Returns SdReaderFail, SpecifiedDeviceNotFound, SdReaderInvalidDeviceIdentifier or
        /// Success. latestAppSessionIDSync is the highest session ID the caller already holds, and
        /// only files or packets with a higher session ID are returned for session-synchronized
        /// logs. Any exception is logged and turned into SdReaderFail.
        /// </summary>
        public override MediaControllerStatus ReadLog(string deviceIdentifier, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync, out LogContainer logContainer)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            logContainer = new LogContainer();
            // logContainer.Data is set to an empty array up front, so callers get a non-null
            // buffer on every failure path.
            logContainer.Data = new byte[0];

            try
            {
                // An empty identifier falls back to last.txt. If that file is missing too, the
                // check below returns SpecifiedDeviceNotFound.
                if (string.IsNullOrEmpty(deviceIdentifier))
                {
                    deviceIdentifier = GetLastDeviceIdentifier();
                }

                string devDir = string.Empty;
                if (_isBasicData)
                {
                    devDir = Path.Combine(Location, deviceIdentifier);
                }
                else
                {
                    // Example: Location "E:\" and identifier "ABC" give "E:\" + DEVICE_ROOT_FOLDER
                    // + "\ABC".
                    devDir = Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), deviceIdentifier);
                }
                if (string.IsNullOrEmpty(deviceIdentifier)
                    || !_hardwareCommunicator.DoesDirectoryExist(_device, devDir))
                {
                    return MediaControllerStatus.SpecifiedDeviceNotFound;
                }

                // The folder existing is not enough. It must also contain a properties file that
                // passes the checksum and validation, otherwise the result is
                // SdReaderInvalidDeviceIdentifier.
                if (IsDeviceIdentifierValid(deviceIdentifier))
                {
                    List<byte> byteList = new List<byte>();
                    Dictionary<uint, string> extractedSessionLogs = new Dictionary<uint, string>();
                    // This reads the properties file again. An invalid or missing card-format
                    // value comes back as an empty string, which ParseCardFormatVersion treats as
                    // version zero.
                    SupportedCardFormatVersion cardFormat = GetCardFormatVersion(deviceIdentifier);
                    bool potentialDeviceDataDumpIssue;
                    // The dump-issue flag is set only for the first product group on version-zero
                    // or version-one cards. It enables the gap recovery in
                    // ExtractSynchronizedBySessionIDPackets.
                    Dictionary<PacketLogIDRetrievalType, List<PacketLogID>> supportedLogIDs 
                        = GetSupportedLogIDs(deviceIdentifier, cardFormat, out potentialDeviceDataDumpIssue);

                    // Log types not handled below extract nothing, but the call still returns
                    // Success, with at most the last-date packet in the data.
                    switch(logTypeToRead)
                    {
                        case MediaControllerLogType.PrescriptionDataCompliance:
                            ExtractSynchronizedBySessionIDPackets(byteList, devDir, latestAppSessionIDSync,
                                cardFormat, supportedLogIDs, potentialDeviceDataDumpIssue, out extractedSessionLogs);
                            break;
                        case MediaControllerLogType.ErrorLogData:
                            ExtractErrorLogPackets(byteList, devDir, supportedLogIDs);
                            break;
                        case MediaControllerLogType.DeviceLogData:
                            ExtractDeviceLogPackets(byteList, devDir, supportedLogIDs);
                            break;
                        // Session logs must be extracted first because ExtractWaveformPackets uses
                        // the session IDs and paths collected in extractedSessionLogs. With no new
                        // session files, no waveform data is returned either.
                        case MediaControllerLogType.AllLogs:
                            ExtractSynchronizedBySessionIDPackets(byteList, devDir, latestAppSessionIDSync,
                                cardFormat, supportedLogIDs, potentialDeviceDataDumpIssue, out extractedSessionLogs);
                            ExtractWaveformPackets(byteList, devDir, cardFormat, supportedLogIDs,
                                extractedSessionLogs);
                            ExtractErrorLogPackets(byteList, devDir, supportedLogIDs);
                            ExtractDeviceLogPackets(byteList, devDir, supportedLogIDs);
                            break;
                    }
                    // Add last usage date
                    uint lastuse;
                    // LastDate is stored as decimal text. For example, 12345 (0x3039) becomes the
                    // bytes 39 30 00 00. A missing or non-numeric value makes TryParse fail, and
                    // no date packet is added.
                    if (uint.TryParse(GetProperty(MCDevicePropertyNames.LastDate, deviceIdentifier), out lastuse))
                    {
                        byte[] lastDateBytes = UintToFourByte(lastuse);
                        byte[] lastDatePacket = CreateEncoreErrorPacket(EncoreErrorPacket.LastDate, GetEpochTime(), lastDateBytes);
                        byteList.AddRange(lastDatePacket);
                    }

                    logContainer.Data = byteList.ToArray();

                    status = MediaControllerStatus.Success;
                }
                else
                {
                    status = MediaControllerStatus.SdReaderInvalidDeviceIdentifier;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("Exception encountered while reading log. The device identifier was : " + deviceIdentifier, ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// Copies the whole device folder recursively into outputPath\identifier and overwrites
        /// existing files. The source is listed through the communicator but copied with FileInfo,
        /// so the device folder must be reachable as an ordinary file-system path.
        /// </summary>
        public override MediaControllerStatus CopyImage(string deviceIdentifier, string outputPath)
        {
            try
            {
                if (string.IsNullOrEmpty(deviceIdentifier))
                {
                    deviceIdentifier = GetLastDeviceIdentifier();
                }
                // Checked after the last.txt fallback, so an empty result from last.txt is
                // reported as a missing device rather than attempting a copy.
                if (string.IsNullOrEmpty(deviceIdentifier))
                {
                    return MediaControllerStatus.SpecifiedDeviceNotFound;
                }

                string devDir = string.Empty;
                if (_isBasicData)
                {
                    devDir = Path.Combine(Location, deviceIdentifier);
                }
                else
                {
                    devDir = Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), deviceIdentifier);
                }

                if (!_hardwareCommunicator.DoesDirectoryExist(_device, devDir))
                {
                    return MediaControllerStatus.SpecifiedDeviceNotFound;
                }

                // As in ReadLog, the folder must also hold a properties file that passes
                // validation before anything is copied.
                if (IsDeviceIdentifierValid(deviceIdentifier))
                {
                    var sourceDirectory = new DirectoryInfo(devDir);
                    var destDirectory = new DirectoryInfo(Path.Combine(outputPath, deviceIdentifier));
                    
                    CopyContents(sourceDirectory, destDirectory);
                    
                    return MediaControllerStatus.Success;
                }
                
                return MediaControllerStatus.SdReaderInvalidDeviceIdentifier;
            }
            catch (Exception ex)
            {
                MediaControllerLogger.LogError("Exception encountered while copying data image. The device identifier was : " + deviceIdentifier, ex, GetType());
                return MediaControllerStatus.SdReaderFail;
            }
        }

        [Obsolete("ReadSettings function is no longer supported.")]
        public override MediaControllerStatus ReadSettings(out List<Setting> settings)
        {
            throw new NotSupportedException("ReadSettings function is no longer supported.");
        }
        
        /// <summary>
        /// Settings are written in list order and writing stops at the first failure. If the final
        /// status is not Success, every file-type setting in the list is deleted by ConfigID. That
        /// includes settings that were never attempted and any older file with the same ConfigID.
        /// Patient-ID changes are not rolled back. An empty list leaves the status at SdReaderFail.
        /// </summary>
        public override MediaControllerStatus WriteSettings(List<Setting> settings, bool verifyDelivery)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            try
            {
                // Check if the device is readonly
                if (IsReadOnly())
                {
                    // IsReadOnly writes and deletes a probe file. Any exception it throws is
                    // caught below and becomes SdReaderFail.
                    return MediaControllerStatus.MediaWriteProtected;
                }

                foreach (Setting devSetting in settings)
                {
                    switch (devSetting.Type)
                    {
                        case MediaControllerSettingType.FlexLibrarySetting:
                        case MediaControllerSettingType.FlexSetScreenSetting:
                        case MediaControllerSettingType.FlexScheduleSetting:
                        case MediaControllerSettingType.ClimateControlSetting:
                        case MediaControllerSettingType.SmartStartSetting:
                        case MediaControllerSettingType.ID4Setting:
                            // Each file-type setting becomes a "use.NNN" or "reuse.NNN" file in
                            // the root folder, where NNN is the zero-padded ConfigID.
                            status = WriteDeviceSettingFile(devSetting, verifyDelivery);
                            break;
                        case MediaControllerSettingType.PatientIDSetting:
                            bool success = WritePatientID(devSetting, verifyDelivery);
                            status = (success) ? MediaControllerStatus.Success : MediaControllerStatus.SdReaderFail;
                            break;
                        default:
                            status = MediaControllerStatus.SdReaderFail;
                            MediaControllerLogger.LogError("Cannot write setting type " + devSetting.Type + " to the media.", null, GetType());
                            break;
                    }

                    // Stopping here leaves later settings unwritten. The cleanup loop below then
                    // deletes their files as well.
                    if (status != MediaControllerStatus.Success)
                    {
                        break;
                    }
                }
                // If settings could not be written then settings should be cleared
                if (status != MediaControllerStatus.Success)
                {
                    // Cleanup ignores DeleteDeviceSettingFile's status, so a deletion failure
                    // still leaves the original failure status in place.
                    foreach (Setting devSetting in settings)
                    {
                        switch (devSetting.Type)
                        {
                            case MediaControllerSettingType.FlexLibrarySetting:
                            case MediaControllerSettingType.FlexSetScreenSetting:
                            case MediaControllerSettingType.FlexScheduleSetting:
                            case MediaControllerSettingType.ClimateControlSetting:
                            case MediaControllerSettingType.SmartStartSetting:
                            case MediaControllerSettingType.ID4Setting:
                                DeleteDeviceSettingFile(devSetting.ConfigID);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("An exception occurred while writing settings.", ex, GetType());
            }
            return status;
        }

        /// <summary>
        /// Deletes the "use*" and "reuse*" setting files and last.txt from the root folder. Then it
        /// either deletes the patient-ID XML file when no identifier is known, or moves the device
        /// folder to a fresh ClearN folder and moves that file inside it. The result is Success
        /// only if every attempted delete or move reported true; steps that were skipped count as
        /// true.
        /// </summary>
        public override MediaControllerStatus Erase(string deviceIdentifier)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            bool res1 = true, res2 = true, res3 = true, res4 = true, res5 = true, res6 = true;
            try
            {
                // Check if the device is readonly
                if (IsReadOnly())
                {
                    return MediaControllerStatus.MediaWriteProtected;
                }
                // Remove all usrX files
                string[] files = _hardwareCommunicator.ListFiles(_device, Location + DEVICE_ROOT_FOLDER, "use*");
                foreach (string file in files)
                {
                    res1 = _hardwareCommunicator.DeleteFile(_device, file);
                }
                // Remove all usrX files
                files = _hardwareCommunicator.ListFiles(_device, Location + DEVICE_ROOT_FOLDER, "reuse*");
                foreach (string file in files)
                {
                    res2 = _hardwareCommunicator.DeleteFile(_device, file);
                }
                // Remove last.txt
                if (string.IsNullOrEmpty(deviceIdentifier))
                {
                    // The identifier must be resolved from last.txt here, before last.txt is
                    // deleted a few lines below; after that deletion the fallback would return an
                    // empty string.
                    deviceIdentifier = GetLastDeviceIdentifier();
                }
                string lastTxt = Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), LAST_TXT_FILENAME);
                if (_hardwareCommunicator.DoesFileExist(_device, lastTxt))
                {
                    res3 = _hardwareCommunicator.DeleteFile(_device, lastTxt);
                }
                // Remove encore.txt
                string encoreTxt = Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), "encore.txt");
                if (string.IsNullOrEmpty(deviceIdentifier))
                {
                    if (_hardwareCommunicator.DoesFileExist(_device, encoreTxt))
                    {
                        res4 = _hardwareCommunicator.DeleteFile(_device, encoreTxt);
                    }
                }
                else
                {
                    // This always uses the DEVICE_ROOT_FOLDER layout, even when _isBasicData is
                    // set.
                    string devDir = Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), deviceIdentifier);
                    if (_hardwareCommunicator.DoesDirectoryExist(_device, devDir))
                    {
                        // Create the clean directory to move the p_ directory
                        string clearDirName = GetClearedSNDirName();
                        // The device folder is moved rather than deleted, so its data stays on the
                        // card under the first unused ClearN name.
                        string clearDevDir = Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), clearDirName);
                        res5 = _hardwareCommunicator.MoveDirectory(_device, devDir, clearDevDir);
                        // Move encore.txt to the new location
                        string clearEncoreTxt = Path.Combine(clearDevDir, "encore.txt");
                        // The patient-ID XML file is moved only when the device folder existed and
                        // was moved; otherwise it stays in the root folder.
                        if (_hardwareCommunicator.DoesFileExist(_device, encoreTxt))
                        {
                            res6 = _hardwareCommunicator.MoveFile(_device, encoreTxt, clearEncoreTxt);
                        }
                    }
                }
                // Set the status
                if (res1 && res3 && res2 && res4 && res5 && res6)
                {
                    status = MediaControllerStatus.Success;
                }
                else
                {
                    status = MediaControllerStatus.SdReaderFail;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("An exception occurred while writing settings.", ex, GetType());
            }
            return status;
        }

        /// <summary>
        /// Only signals the polling loop to stop. The thread exits after its current sleep, up to
        /// MEDIA_POLLING_INTERVAL later, and no other resources are released.
        /// </summary>
        public override void Dispose()
        {
            _isRunning = false;
        }

        public override MediaControllerStatus CheckCardForErrors()
        {
            // Uses the same check as RICardPresent, so FatalError covers both a card that is not
            // ready and a card without the root folder.
            if (RICardPresent)
            {
                return MediaControllerStatus.Success;
            }
            return MediaControllerStatus.FatalError;
        }

        /// <summary>
        /// Lists the candidate folders and keeps only those whose properties file passes full
        /// validation, which means one read and checksum check per folder. Exceptions are swallowed
        /// without logging and give SdReaderFail with whatever identifiers were collected before
        /// the failure.
        /// </summary>
        public override MediaControllerStatus ReadDeviceIdentifiers(out List<string> deviceIdentifiers)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            deviceIdentifiers = new List<string>();
            try
            {
                string[] devices;
                if (_isBasicData)
                {
                    devices = _hardwareCommunicator.ListDirectories(_device, Location);
                }
                else
                {
                    devices = _hardwareCommunicator.ListDirectories(_device, Path.Combine(Location, DEVICE_ROOT_FOLDER));
                }
                foreach (string devicePath in devices)
                {
                    // Keeps only the last path segment. For example, "E:\root\ABC123" becomes
                    // "ABC123".
                    string devName = devicePath.Remove(0, (devicePath.LastIndexOf(Path.DirectorySeparatorChar) + 1));
                    if (IsDeviceIdentifierValid(devName))
                    {
                        deviceIdentifiers.Add(devName);
                    }
                }
                status = MediaControllerStatus.Success;
            }
            catch (Exception)
            {
                status = MediaControllerStatus.SdReaderFail;
            }
            return status;
        }

        public override MediaControllerStatus IsMediaEmpty(out bool isEmpty)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            isEmpty = false;
            try
            {
                // Queries the media status live instead of using the polled field, so the result
                // cannot lag a recent insertion.
                if (_hardwareCommunicator.GetMediaStatus(_device) == DeviceStatus.DeviceIsReady)
                {
                    string[] files = _hardwareCommunicator.ListFiles(_device, Location);
                    string[] dirs = _hardwareCommunicator.ListDirectories(_device, Location);
                    // Any file or folder at the top of Location counts as non-empty, including
                    // hidden or system entries returned by the communicator.
                    if (files.Length > 0 || dirs.Length > 0)
                    {
                        isEmpty = false;
                    }
                    else
                    {
                        isEmpty = true;
                    }
                    status = MediaControllerStatus.Success;
                }
                else
                {
                    status = MediaControllerStatus.MediaNotPresent;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("An error occurred during the execution of IsMediaEmpty method.", ex, GetType());
            }
            return status;
        }

        /// <summary>
        /// Creates the root folder for the chosen media class, or reports Success if it already
        /// exists. Write protection is probed here and again inside InitializeSDCard, so two probe
        /// files are written. Unknown media classes throw an MCException, which is caught and
        /// returned as SdReaderFail.
        /// </summary>
        public override MediaControllerStatus InitializeMedia(DeviceMediaClass mediaClass)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            try
            {
                if (_hardwareCommunicator.GetMediaStatus(_device) == DeviceStatus.DeviceIsReady)
                {
                    if (IsReadOnly())
                    {
                        status = MediaControllerStatus.MediaWriteProtected;
                    }
                    else
                    {
                        string devDir = string.Empty;
                        switch (mediaClass)
                        {
                            case DeviceMediaClass.P_SeriesSDCard:
                                devDir = Path.Combine(Location, DEVICE_ROOT_FOLDER);
                                status = InitializeSDCard(devDir);
                                break;
                            case DeviceMediaClass.TrilogySDCard:
                                devDir = Path.Combine(Location, TRILOGY_SERIES_ROOT);
                                status = InitializeSDCard(devDir);
                                break;
                            default:
                                throw new MCException("Unable to recognize the device media class  : " + mediaClass);
                        }
                    }
                }
                else
                {
                    status = MediaControllerStatus.MediaNotPresent;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("An exception occurred while executing InitializeMedia", ex, GetType());
            }
            return status;
        }

        /// <summary>
        /// Unlike InitializeMedia, this does not check the media status first, and IsReadOnly is
        /// probed twice (here and in UninitializeSDCard). The switch returns directly, so the final
        /// return is reached only through the write-protected and exception paths.
        /// </summary>
        public override MediaControllerStatus UninitializeMedia(DeviceMediaClass mediaClass)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            try
            {
                // Check if the device is readonly
                if (IsReadOnly())
                {
                    status = MediaControllerStatus.MediaWriteProtected;
                }
                else
                {
                    string devDir = string.Empty;
                    switch (mediaClass)
                    {
                        case DeviceMediaClass.P_SeriesSDCard:
                            devDir = Path.Combine(Location, DEVICE_ROOT_FOLDER);
                            status = UninitializeSDCard(devDir);
                            return status;
                        case DeviceMediaClass.TrilogySDCard:
                            devDir = Path.Combine(Location, TRILOGY_SERIES_ROOT);
                            status = UninitializeSDCard(devDir);
                            return status;
                        default:
                            throw new MCException("Unable to recognize Media Class  : " + mediaClass);
                    }
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("An exception occurred while executing UninitializeMedia.", ex, GetType());
            }
            return status;
        }

        public override string GetDeviceModelNumber(string deviceIdentifier)
        {
            // Returns an empty string when the properties file is missing, invalid or has no model
            // number.
            return GetProperty(MCDevicePropertyNames.ModelNumber, deviceIdentifier);
        }

        public override string GetDeviceFirmWareVersion(string deviceIdentifier)
        {
            return GetProperty(MCDevicePropertyNames.SoftwareVersion, deviceIdentifier);
        }

        public override string GetDeviceSerialNumber(string deviceIdentifier)
        {
            // Trimmed because serial numbers may carry surrounding spaces. An invalid properties
            // file still gives an empty string.
            return GetProperty(MCDevicePropertyNames.SerialNumber, deviceIdentifier).Trim();
        }

        /// <summary>
        /// Returns Success with an empty list when no identifier can be resolved at all.
        /// SdReaderFail is returned only when an identifier exists but its card format is Invalid,
        /// because GetRequiredProperties then yields an empty list.
        /// </summary>
        public override MediaControllerStatus GetRequiredPropertyNames(string deviceIdentifier, out List<MCDevicePropertyNames> requiredPropertyNames)
        {
            MediaControllerStatus status = MediaControllerStatus.Success;
            requiredPropertyNames = new List<MCDevicePropertyNames>();
            try
            {
                if (string.IsNullOrEmpty(deviceIdentifier))
                {
                    deviceIdentifier = GetLastDeviceIdentifier();
                }
                if (!string.IsNullOrEmpty(deviceIdentifier))
                {
                    // A device whose properties file fails validation reads its card format as an
                    // empty string, which becomes version zero, so the version-zero names are
                    // returned.
                    SupportedCardFormatVersion cardVersion = GetCardFormatVersion(deviceIdentifier);

                    List<MCProperty> requiredProperties = GetRequiredProperties(cardVersion);
                    requiredPropertyNames = ConvertMCPropertiesToNames(requiredProperties);
                    
                    if(requiredPropertyNames.Count == 0 )
                    {
                        status = MediaControllerStatus.SdReaderFail;
                        MediaControllerLogger.LogError("GetRequiredPropertiesNames failed. Unknown Card Format Version", null, GetType());
                    }
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("GetRequiredPropertiesNames failed.", ex, GetType());
            }
            return status;
        }

        /// <summary>
        /// Collects the names from every optional group that applies to the card version: 12 from
        /// TS plus 1 from DS for version zero, and 7 from TS plus 7 from DC for version two.
        /// Version one has no optional groups and gets an empty list.
        /// </summary>
        public override MediaControllerStatus GetOptionalPropertyNames(string deviceIdentifier, out List<MCDevicePropertyNames> optionalPropertyNames)
        {
            MediaControllerStatus status = MediaControllerStatus.Success;
            optionalPropertyNames = new List<MCDevicePropertyNames>();
            try
            {
                if (string.IsNullOrEmpty(deviceIdentifier))
                {
                    deviceIdentifier = GetLastDeviceIdentifier();
                }
                if (!string.IsNullOrEmpty(deviceIdentifier))
                {
                    SupportedCardFormatVersion cardVersion = GetCardFormatVersion(deviceIdentifier);
                    var validOptionalPropertyGating = true;

                    // Version-zero cards report optional names only for the six product types
                    // listed in the switch below. Any other or unknown product type gets an empty
                    // list, but the status is still Success.
                    if (cardVersion == SupportedCardFormatVersion.VersionZero)
                    {
                        var productType = GetProductType(deviceIdentifier);
                        switch (productType)
                        {
                            case SupportedProductType.QSeriesRemstarProWithCFlex:
                            case SupportedProductType.QSeriesRemstarProWithCFlexPlus:
                            case SupportedProductType.QSeriesRemstarPlus:
                            case SupportedProductType.QSeriesRemstarAuto:
                            case SupportedProductType.QSeriesBiPAPPro:
                            case SupportedProductType.QSeriesBiPAPAuto:
                                break;
                            default:
                                validOptionalPropertyGating = false;
                                break;
                        }
                    }

                    if (validOptionalPropertyGating)
                    {
                        List<MCProperty> optionalProperties = new List<MCProperty>();

                        foreach (var optionalPropertiesKey in GetOptionalPropertiesKeys(cardVersion))
                        {
                            optionalProperties.AddRange(GetOptionalProperties(optionalPropertiesKey, cardVersion));
                        }
                        optionalPropertyNames = ConvertMCPropertiesToNames(optionalProperties);
                    }
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("An error occurred while retrieving optional property names.", ex, GetType());
            }
            return status;
        }

        ///<summary>Returns the status of the execution<para/> 
        ///</summary>
        public override MediaControllerStatus ReadProperties(List<MCDevicePropertyNames> propertyNames, string deviceIdentifier, out Dictionary<MCDevicePropertyNames, string> propertyValues)
        {
            // The status stays Success even when the properties file is invalid or the name list
            // is empty; in those cases the dictionary is simply empty. Names whose value is empty
            // are left out, and repeated names are added once.
            MediaControllerStatus status = MediaControllerStatus.Success;
            propertyValues = new Dictionary<MCDevicePropertyNames, string>();
            try
            {
                if (string.IsNullOrEmpty(deviceIdentifier))
                {
                    deviceIdentifier = GetLastDeviceIdentifier();
                }

                Dictionary<MCDevicePropertyNames, string> deviceProperties;
                if (propertyNames != null 
                    && propertyNames.Count > 0
                    && ValidateAndParsePropertiesFile(deviceIdentifier, out deviceProperties))
                {
                    String val = null;
                    foreach (MCDevicePropertyNames propertyName in propertyNames)
                    {
                        if (deviceProperties.TryGetValue(propertyName, out val)
                            && !string.IsNullOrEmpty(val)
                            && !propertyValues.ContainsKey(propertyName))
                        {
                            propertyValues.Add(propertyName, val);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("An exception encountered while executing ReadProperties", ex, GetType());
            }
            return status;
        }

        #endregion Public Methods

        #region Private Methods
        #region Properties File Handling

        /// <summary>
        /// The full pipeline is: locate exactly one properties file, decode it as UTF-8, split it
        /// into key/value pairs, detect the card version, verify the checksum, then check required
        /// and optional properties. The output holds only validated typed names. Every property
        /// getter in this class goes through here, so each access re-reads the card.
        /// </summary>
        private bool ValidateAndParsePropertiesFile(
            string deviceIdentifier,
            out Dictionary<MCDevicePropertyNames, string> validatedProperties)
        {
            validatedProperties = new Dictionary<MCDevicePropertyNames, string>();
            string propertiesFilePath = string.Empty;

            if (string.IsNullOrEmpty(deviceIdentifier))
            {
                return false;
            }

            // Fails, after logging, when both the long and the 8.3 properties files exist, or when
            // neither does.
            if (!IsPropertiesFileValid(deviceIdentifier, out propertiesFilePath))
            {
                return false;
            }

            byte[] propertiesFileData = _hardwareCommunicator.ReadFile(_device, propertiesFilePath);
            string properties = Encoding.UTF8.GetString(propertiesFileData, 0, propertiesFileData.Length);
            Dictionary<string, string> unvalidatedProperties = ParsePropertiesFileContents(properties);
            // The version is detected from the raw pairs before the checksum check, because the
            // version selects both the checksum key name and the CRC width.
            SupportedCardFormatVersion cardVersion = FindCardFormatVersion(unvalidatedProperties);

            if (cardVersion == SupportedCardFormatVersion.Invalid)
            {
                return false;
            }

            // The checksum runs over the decoded text, not the parsed pairs, so it covers every
            // line up to the checksum key.
            if (!IsPropertiesCRCValid(cardVersion, properties))
            {
                MediaControllerLogger.LogError("Invalid CRC: " + propertiesFilePath, null, GetType());
                return false;
            }

            if (!ArePropertiesValid(cardVersion, unvalidatedProperties, out validatedProperties))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// propertiesFilePath receives the path of whichever file exists. The 8.3 name is checked
        /// second and wins, but that only matters in the rejected case where both exist.
        /// </summary>
        private bool IsPropertiesFileValid(string deviceIdentifier, out string propertiesFilePath)
        {
            propertiesFilePath = string.Empty;
            string filePath = string.Empty;
            string shortFilePath = string.Empty;

            if (_isBasicData)
            {
                filePath = System.IO.Path.Combine(Path.Combine(Location, deviceIdentifier), PROPERTIES_FILENAME);
                shortFilePath = System.IO.Path.Combine(Path.Combine(Location, deviceIdentifier), PROPERTIES_83_FILENAME);
            }
            else
            {
                filePath = System.IO.Path.Combine(Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), deviceIdentifier), PROPERTIES_FILENAME);
                shortFilePath = System.IO.Path.Combine(Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), deviceIdentifier), PROPERTIES_83_FILENAME);
            }

            bool normalPropertyFileExists = false;
            bool shorthandPropertyFileExists = false;
            if (_hardwareCommunicator.DoesFileExist(_device, filePath))
            {
                propertiesFilePath = filePath;
                normalPropertyFileExists = true;
            }
            if (_hardwareCommunicator.DoesFileExist(_device, shortFilePath))
            {
                propertiesFilePath = shortFilePath;
                shorthandPropertyFileExists = true;
            }

            if (shorthandPropertyFileExists)
            {
                if (normalPropertyFileExists)
                {
                    MediaControllerLogger.LogError("Corrupted folder: Both 8.3 properties file and long file name properties file encountered at the same time. Directory is : " 
                        + Path.GetDirectoryName(propertiesFilePath), null, GetType());
                    return false;
                }
            }

            if (!shorthandPropertyFileExists && !normalPropertyFileExists)
            {
                MediaControllerLogger.LogError("Corrupted folder: No properties file found. Directory is : " + Path.GetDirectoryName(filePath), null, GetType());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keys and values are trimmed, and a later duplicate key overwrites an earlier one. Lines
        /// are split only on Environment.NewLine, so the file's line endings must match the host's
        /// or the whole file becomes one entry.
        /// </summary>
        private Dictionary<string, string> ParsePropertiesFileContents(string contents)
        {
            Dictionary<string, string> parsedProperties = new Dictionary<string, string>();
            byte[] byteOrderMark = Encoding.UTF8.GetPreamble();
            string byteOrderMarkText = Encoding.UTF8.GetString(byteOrderMark, 0, byteOrderMark.Length);
            //HACK:StartsWith fails on empty byte order mark, using Ordinal Comparison.
            if (contents.StartsWith(byteOrderMarkText, StringComparison.Ordinal))
            {
                // The BOM is stripped so it does not become part of the first key. Otherwise the
                // first property would not match its expected name.
                contents = contents.Remove(0, byteOrderMarkText.Length);
            }
            String[] propertiesEntries = contents.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String propertyPair in propertiesEntries)
            {
                Regex equalsDelimiter = new Regex("=");
                // Only the first '=' splits the line, so "SN = 12=3" gives key "SN" and value
                // "12=3". A line without '=' produces one part and is dropped.
                String[] splitProperty = equalsDelimiter.Split(propertyPair, 2);
                if (splitProperty.Length > 1)
                {
                    parsedProperties[splitProperty[0].Trim()] = splitProperty[1].Trim();
                }
                else if (splitProperty.Length == 1 && propertyPair.IndexOf('=') > 0)
                {
                    parsedProperties[splitProperty[0].Trim()] = string.Empty;
                }
            }
            return parsedProperties;
        }

        /// <summary>
        /// Examples: "CardFormat=1" gives VersionOne, "CF=4" gives VersionTwo, a file with neither
        /// key gives VersionZero, and a file with both keys gives Invalid. Key matching is
        /// case-sensitive because the dictionary uses the default comparer.
        /// </summary>
        private SupportedCardFormatVersion FindCardFormatVersion(Dictionary<string, string> properties)
        {
            var identifiedVersion = SupportedCardFormatVersion.Invalid;

            string zeroVersion = VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.CardFormat];
            string twoVersion = VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.CardFormat];
            string cardFormatVersionText;


            bool foundZeroVersionCardFormat = properties.TryGetValue(zeroVersion, out cardFormatVersionText);
            if (foundZeroVersionCardFormat)
            {
                identifiedVersion = ParseCardFormatVersion(cardFormatVersionText);
            }

            bool foundTwoVersionCardFormat = properties.TryGetValue(twoVersion, out cardFormatVersionText);
            if (foundTwoVersionCardFormat)
            {
                identifiedVersion = ParseCardFormatVersion(cardFormatVersionText);
                if (identifiedVersion == SupportedCardFormatVersion.VersionFour)
                {
                    identifiedVersion = SupportedCardFormatVersion.VersionTwo;
                }
            }

            if (!foundZeroVersionCardFormat && !foundTwoVersionCardFormat)
            {
                identifiedVersion = SupportedCardFormatVersion.VersionZero;
            }

            if (foundZeroVersionCardFormat && foundTwoVersionCardFormat)
            {
                identifiedVersion = SupportedCardFormatVersion.Invalid;
            }

            return identifiedVersion;
        }

        /// <summary>
        /// The checksum key plus "=" is located case-insensitively. The CRC is computed over the
        /// UTF-8 bytes from the start through that '=', and everything after it to the end of the
        /// file, trimmed, is taken as the stored value. The checksum line must therefore be the
        /// last content in the file. Versions zero and one store a bare 16-bit hex value; version
        /// two stores a 32-bit value with a required 0x prefix.
        /// </summary>
        private bool IsPropertiesCRCValid(
            SupportedCardFormatVersion cardFormat,
            string propertiesContents)
        {
            bool isCrcValid = true;
            string checkSumString = string.Empty;

            switch (cardFormat)
            {
                case SupportedCardFormatVersion.VersionZero:
                case SupportedCardFormatVersion.VersionOne:
                    checkSumString = VERSION_ZERO_AND_ONE_PROPERTY_KEYS[MCDevicePropertyNames.ValidCheck] + "=";
                    break;
                case SupportedCardFormatVersion.VersionTwo:
                    checkSumString = VERSION_TWO_PROPERTY_KEYS[MCDevicePropertyNames.ValidCheck] + "=";
                    break;
                default:
                    return false;
            }

            try
            {
                int checkSumIndex = propertiesContents.ToLower().IndexOf(checkSumString.ToLower());
                if (checkSumIndex == -1)
                {
                    isCrcValid = false;
                }
                else
                {
                    int checkSumIdEndIndex = checkSumIndex + checkSumString.Length - 1;
                    // Because Substring runs to the end of the file, any text after the checksum
                    // line becomes part of the stored value and makes the parse fail.
                    string actualChecksumStr = propertiesContents.Substring(checkSumIdEndIndex + 1).Trim();
                    byte[] fileBytes = Encoding.UTF8.GetBytes(propertiesContents);

                    switch (cardFormat)
                    {
                        case SupportedCardFormatVersion.VersionZero:
                        case SupportedCardFormatVersion.VersionOne:
                            ushort crc16CheckSum = Checksum.ComputeCRC(new List<byte>(fileBytes), 0, checkSumIdEndIndex + 1);
                            ushort storedCheckSum;

                            // NumberStyles.HexNumber does not accept a prefix, so
                            // "ValidCheck=BEEF" parses while "ValidCheck=0xBEEF" fails.
                            if (ushort.TryParse(actualChecksumStr, NumberStyles.HexNumber , CultureInfo.InvariantCulture, out storedCheckSum))
                            {
                                isCrcValid = (storedCheckSum == crc16CheckSum);
                            }
                            else
                            {
                                isCrcValid = false;
                                MediaControllerLogger.LogError("Unable to parse stored CRC. : " + storedCheckSum, null, GetType());
                            }
                            break;

                        case SupportedCardFormatVersion.VersionTwo:
                            uint crc32 = Crc32.ComputeCRC(new List<byte>(fileBytes), 0, checkSumIdEndIndex + 1);
                            uint storedCrc32;

                            // Example: "VC=0x1A2B3C4D" is reduced to "1A2B3C4D" and compared with
                            // the 32-bit CRC. A value of length two or less, such as "0x", is
                            // rejected as missing its prefix.
                            if (actualChecksumStr.Length > 2)
                            {
                                if(actualChecksumStr.StartsWith("0x") || actualChecksumStr.StartsWith("0X"))
                                {
                                    actualChecksumStr = actualChecksumStr.Substring(2);
                                    if(uint.TryParse(actualChecksumStr, NumberStyles.HexNumber , CultureInfo.InvariantCulture, out storedCrc32))
                                    {
                                        isCrcValid = (storedCrc32 == crc32);
                                    }
                                    else
                                    {
                                        isCrcValid = false;
                                        MediaControllerLogger.LogError("Unable to parse stored CRC. : " + storedCrc32, null, GetType());
                                    }
                                }
                                else
                                {
                                    isCrcValid = false;
                                    MediaControllerLogger.LogError("CRC does not start with \"0x\" prefix.", null, GetType());
                                }
                            }
                            else
                            {
                                isCrcValid = false;
                                MediaControllerLogger.LogError("CRC does not start with \"0x\" prefix.", null, GetType());
                            }

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                isCrcValid = false;
                MediaControllerLogger.LogError("Unable to validate CRC check on properties file. : ", ex, GetType());
            }
            return isCrcValid;
        }

        /// <summary>
        /// Required properties are merged first, then each optional group in
        /// GetOptionalPropertiesKeys order, and the first value for a name wins. Any failing group
        /// rejects the whole file, so one malformed optional list makes the device identifier
        /// invalid.
        /// </summary>
        private bool ArePropertiesValid(
            SupportedCardFormatVersion cardFormat,
            Dictionary<string, string> unvalidatedProperties,
            out Dictionary<MCDevicePropertyNames, string> validatedProperties)
        {
            validatedProperties = new Dictionary<MCDevicePropertyNames, string>();
            if (unvalidatedProperties == null || unvalidatedProperties.Count == 0)
            {
                MediaControllerLogger.LogError("Empty properties encountered.", null, GetType());
                return false;
            }

            Dictionary<MCDevicePropertyNames, string> validatedRequiredProperties;
            if (!ValidateRequiredProperties(cardFormat, unvalidatedProperties, out validatedRequiredProperties))
            {
                return false;
            }

            foreach (var entry in validatedRequiredProperties)
            {
                if (!validatedProperties.ContainsKey(entry.Key))
                {
                    validatedProperties.Add(entry.Key, entry.Value);
                }
            }

            Dictionary<MCDevicePropertyNames, string> validatedOptionalProperties;

            foreach (var optionalPropertiesKey in GetOptionalPropertiesKeys(cardFormat))
            {
                if (!ValidateOptionalProperties(optionalPropertiesKey, cardFormat, unvalidatedProperties, out validatedOptionalProperties))
                {
                    return false;
                }

                foreach (var entry in validatedOptionalProperties)
                {
                    if (!validatedProperties.ContainsKey(entry.Key))
                    {
                        validatedProperties.Add(entry.Key, entry.Value);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The checks differ by version: version zero only copies the keys that are present;
        /// versions one and two require every listed key with a non-empty, type-checked value and
        /// stop at the first failure. An Invalid version fails immediately.
        /// </summary>
        private bool ValidateRequiredProperties(
            SupportedCardFormatVersion cardFormat,
            Dictionary<string, string> properties,
            out Dictionary<MCDevicePropertyNames, string> validatedRequiredProperties)
        {
            validatedRequiredProperties = new Dictionary<MCDevicePropertyNames, string>();
            bool isValidationSuccessfull = true;
            List<MCProperty> requiredProperties = GetRequiredProperties(cardFormat);

            switch (cardFormat)
            {
                // Missing or malformed version-zero values are not rejected here; they simply do
                // not appear in the result.
                case SupportedCardFormatVersion.VersionZero:
                    string tempValue;
                    foreach (MCProperty reqProperty in requiredProperties)
                    {
                        if (properties.TryGetValue(reqProperty.Name, out tempValue))
                        {
                            validatedRequiredProperties.Add(reqProperty.MCDevicePropertyName, tempValue);
                        }
                    }
                    break;

                case SupportedCardFormatVersion.VersionOne:
                    if (properties == null || properties.Count == 0)
                    {
                        MediaControllerLogger.LogError("Properties dictionary was empty.", null, GetType());
                        return false;
                    }

                    string propertyValue;
                    foreach (MCProperty reqProperty in requiredProperties)
                    {
                        if (properties.TryGetValue(reqProperty.Name, out propertyValue))
                        {
                            if (string.IsNullOrEmpty(propertyValue))
                            {
                                isValidationSuccessfull = false;
                                MediaControllerLogger.LogError("Property value should not be empty. Property name is  " + reqProperty.Name, null, GetType());
                                break;
                            }
                            else if (reqProperty.PropertyType == typeof(string))
                            {
                                //No op. as the actual type is string.
                            }
                            else if (reqProperty.PropertyType == typeof(Decimal))
                            {
                                switch (reqProperty.MCDevicePropertyName)
                                {
                                    case MCDevicePropertyNames.ProductType:
                                        // ProductType must be a 0x-prefixed hex number longer than
                                        // two characters. For example, "0x45" passes, while "45"
                                        // and "0x" fail.
                                        if (propertyValue.Length > 2)
                                        {
                                            if (propertyValue.StartsWith("0x") || propertyValue.StartsWith("0X"))
                                            {
                                                int convertedHex;
                                                if (!TryParseHex(propertyValue, out convertedHex))
                                                {
                                                    isValidationSuccessfull = false;
                                                    MediaControllerLogger.LogError("A hex value is not parsable. The property name is  : " + reqProperty.Name, null, GetType());
                                                }
                                            }
                                            else
                                            {
                                                isValidationSuccessfull = false;
                                                MediaControllerLogger.LogError("A hex value prefixed with 0x is expected. The property name is  : " + reqProperty.Name, null, GetType());
                                            }
                                        }
                                        else
                                        {
                                            isValidationSuccessfull = false;
                                            MediaControllerLogger.LogError("A hex value prefixed with 0x is expected. The property name is  : " + reqProperty.Name, null, GetType());
                                        }
                                        break;
                                    case MCDevicePropertyNames.ValidCheck:
                                        // ValidCheck is skipped because IsPropertiesCRCValid has
                                        // already verified it against the file contents.
                                        break;

                                    default:
                                        Decimal decimalValue = new Decimal(-1);
                                        // Parsed with the current culture, unlike the
                                        // invariant-culture conversion used for version two.
                                        if(!Decimal.TryParse(propertyValue, out decimalValue))
                                        {
                                            isValidationSuccessfull = false;
                                            MediaControllerLogger.LogError("Property value is not parsable to decimal. The property name is  : " + reqProperty.Name, null, GetType());
                                        }
                                        break;
                                }

                                if (!isValidationSuccessfull)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                isValidationSuccessfull = false;
                                MediaControllerLogger.LogError("Unknown required properties value type encountered. Ensure required properties list is up to date.", null, GetType());
                                break;
                            }

                            if (isValidationSuccessfull)
                            {
                                validatedRequiredProperties.Add(reqProperty.MCDevicePropertyName, propertyValue);
                            }
                        }
                        else
                        {
                            isValidationSuccessfull = false;
                            MediaControllerLogger.LogError("A valid property not found. Property name is :  " + reqProperty.Name, null, GetType());
                            break;
                        }

                    }
                    break;

                case SupportedCardFormatVersion.VersionTwo:
                    // Exceptions from the conversions below are caught per property and reported
                    // as a validation failure instead of escaping.
                    foreach (MCProperty reqProperty in requiredProperties)
                    {
                        if (properties.TryGetValue(reqProperty.Name, out propertyValue))
                        {
                            if (string.IsNullOrEmpty(propertyValue))
                            {
                                isValidationSuccessfull = false;
                                MediaControllerLogger.LogError(
                                    string.Format("Property value should not be empty. Property name is {0}.", reqProperty.Name)
                                    , null, GetType());
                                break;
                            }

                            try
                            {
                                switch (reqProperty.MCDevicePropertyName)
                                {
                                    case MCDevicePropertyNames.ProductType:
                                        if (propertyValue.Length > 2)
                                        {
                                            if (propertyValue.StartsWith("0x") || propertyValue.StartsWith("0X"))
                                            {
                                                int convertedHex;
                                                if (!TryParseHex(propertyValue, out convertedHex))
                                                {
                                                    isValidationSuccessfull = false;
                                                    MediaControllerLogger.LogError("A hex value is not parsable. The property name is  : " + reqProperty.Name, null, GetType());
                                                }
                                            }
                                            else
                                            {
                                                isValidationSuccessfull = false;
                                                MediaControllerLogger.LogError("A hex value prefixed with 0x is expected. The property name is  : " + reqProperty.Name, null, GetType());
                                            }
                                        }
                                        else
                                        {
                                            isValidationSuccessfull = false;
                                            MediaControllerLogger.LogError("A hex value prefixed with 0x is expected. The property name is  : " + reqProperty.Name, null, GetType());
                                        }
                                        break;
                                    case MCDevicePropertyNames.SessionIDOffset:
                                        // Each comma-separated item must be an integer. For
                                        // example, "0,1,4,5" passes, while "0,,5" and "0,Error"
                                        // throw FormatException and fail. Names that
                                        // ParseSupportedLogIDs could parse are therefore rejected
                                        // here.
                                        string[] BcdIds = propertyValue.Split(',');
                                        foreach (string BcdId in BcdIds)
                                        {
                                            System.Convert.ToInt32(BcdId);
                                        }
                                        break;
                                    case MCDevicePropertyNames.ValidCheck:
                                        break;

                                    default:
                                        if (reqProperty.PropertyType != null)
                                        {
                                            // Uses the invariant culture, so version-two decimals
                                            // must use '.' as the decimal separator.
                                            object converted = System.Convert.ChangeType(propertyValue, reqProperty.PropertyType, CultureInfo.InvariantCulture);
                                            if (converted == null)
                                            {
                                                isValidationSuccessfull = false;
                                                MediaControllerLogger.LogError(string.Format("Property value is not parsable to {0}. The property name is {1}.", reqProperty.PropertyType, reqProperty.Name), null, GetType());
                                            }
                                        }
                                        break;
                                }
                                if (!isValidationSuccessfull)
                                {
                                    break;
                                }
                                validatedRequiredProperties.Add(reqProperty.MCDevicePropertyName, propertyValue);
                            }
                            catch (Exception ex)
                            {
                                isValidationSuccessfull = false;
                                MediaControllerLogger.LogError("Exception encountered while parsing the Type of a required property. The property name was : " + reqProperty.Name, ex, GetType());
                                break;
                            }

                        }
                        else
                        {
                            isValidationSuccessfull = false;
                            MediaControllerLogger.LogError("A valid property not found. Property name is :  " + reqProperty.Name, null, GetType());
                            break;
                        }

                    }
                    break;

                default:
                    isValidationSuccessfull = false;
                    break;
            }

            return isValidationSuccessfull;
        }

        /// <summary>
        /// Collects one optional group, named by optionalPropertiesKey. For version-zero TS, the
        /// individual long keys are accepted only when no TS key exists, and a TS list must hold
        /// exactly 12 items. Whenever the group key is present, its comma-separated values are
        /// parsed positionally by ParseOptionalProperties for all versions. A missing group key is
        /// not an error.
        /// </summary>
        private bool ValidateOptionalProperties(
            string optionalPropertiesKey,
            SupportedCardFormatVersion cardVersion,
            Dictionary<string, string> properties,
            out Dictionary<MCDevicePropertyNames, string> validatedOptionalProperties)
        {
            validatedOptionalProperties = new Dictionary<MCDevicePropertyNames, string>();
            bool isValidationSuccessfull = true;
            string optionalPropertiesValueWithCommaDelim;

            bool isOptionalPropertiesClassPresent = properties.TryGetValue(optionalPropertiesKey, out optionalPropertiesValueWithCommaDelim);
            string[] optionalPropertiesSplitValues = new string[0];

            // An empty value such as "TS=" still counts as present, but it yields zero items. For
            // version-zero TS this fails the count check, while for version two all items are
            // filled with "0".
            if (!string.IsNullOrEmpty(optionalPropertiesValueWithCommaDelim))
            {
                optionalPropertiesSplitValues = optionalPropertiesValueWithCommaDelim.Split(',');
            }

            List<MCProperty> optionalProperties = GetOptionalProperties(optionalPropertiesKey, cardVersion);
            string optionalPropertyValue = string.Empty;

            switch (cardVersion)
            {
                case SupportedCardFormatVersion.VersionZero:
                    if (optionalPropertiesKey.Equals(PROPERTY_TRIAL_STATUS_KEY))
                    {
                        foreach (MCProperty optionalProperty in optionalProperties)
                        {
                            if (properties.TryGetValue(optionalProperty.Name, out optionalPropertyValue))
                            {
                                // Mixing a packed TS list with individual long trial keys is
                                // rejected, so each value can come from only one source.
                                if (isOptionalPropertiesClassPresent)
                                {
                                    isValidationSuccessfull = false;
                                    MediaControllerLogger.LogError(
                                        string.Format("{0} Property and old Q2011a properties cannot exist at same time : {1}",
                                        optionalPropertiesKey, optionalProperty.Name), null, GetType());
                                    break;
                                }
                                else if (string.IsNullOrEmpty(optionalPropertyValue))
                                {
                                    isValidationSuccessfull = false;
                                    MediaControllerLogger.LogError("Property value should not be empty. Property name is : " + optionalProperty.Name, null, GetType());
                                    break;
                                }
                                else if (optionalProperty.PropertyType == typeof(Decimal))
                                {
                                    decimal optionalPropertyDecimalVal;
                                    if (!Decimal.TryParse(optionalPropertyValue, out optionalPropertyDecimalVal))
                                    {
                                        isValidationSuccessfull = false;
                                        MediaControllerLogger.LogError("Property value is not parsable to decimal. The property name is : " + optionalProperty.Name, null, GetType());
                                        break;
                                    }
                                }
                                else
                                {
                                    isValidationSuccessfull = false;
                                    MediaControllerLogger.LogError("The dictionary is updated to include new property type please update code to validate it. Property name is : " + optionalProperty.Name, null, GetType());
                                    break;
                                }

                                if (isValidationSuccessfull)
                                {
                                    validatedOptionalProperties.Add(optionalProperty.MCDevicePropertyName, optionalPropertyValue);
                                }
                            }
                        }	
                        
                        if (isValidationSuccessfull)
                        {
                            if (isOptionalPropertiesClassPresent)
                            {
                                if (optionalPropertiesSplitValues.Length == 0)
                                {
                                    isValidationSuccessfull = false;
                                    MediaControllerLogger.LogError(
                                        string.Format("Cannot validate empty {0} Property.", optionalPropertiesKey), null, GetType());
                                }
                                else if (optionalPropertiesSplitValues.Length != optionalProperties.Count)
                                {
                                    isValidationSuccessfull = false;
                                    MediaControllerLogger.LogError(string.Format("{0} Properties comma split values are less than or greater than {1}."
                                        , optionalPropertiesKey, optionalProperties.Count), null, GetType());
                                }
                            }
                        }
                    }
                    
                    break;
                case SupportedCardFormatVersion.VersionOne:
                    isValidationSuccessfull = true;
                    break;

                case SupportedCardFormatVersion.VersionTwo:
                    isValidationSuccessfull = true;
                    break;

                default:
                    isValidationSuccessfull = false;
                    break;
            }
            
            if (isValidationSuccessfull)
            {
                if (isOptionalPropertiesClassPresent)
                {

                    Dictionary<MCDevicePropertyNames, string> parsedProperties = null;
                    isValidationSuccessfull = ParseOptionalProperties(optionalPropertiesKey, optionalPropertiesSplitValues, cardVersion, out parsedProperties);

                    if (isValidationSuccessfull)
                    {
                        foreach (var optionalProperty in parsedProperties)
                        {
                            if (!validatedOptionalProperties.ContainsKey(optionalProperty.Key))
                            {
                                validatedOptionalProperties.Add(optionalProperty.Key, optionalProperty.Value);
                            }
                        }
                    }
                }
            }

            return isValidationSuccessfull;
        }

        /// <summary>
        /// Position n of splitValues maps to entry n of the group's property list, and items beyond
        /// the list are ignored. Version zero rejects empty or non-decimal items; version one
        /// always fails; version two converts with the invariant culture and fills missing trailing
        /// positions with "0".
        /// </summary>
        private bool ParseOptionalProperties(
            string optionalPropertiesKey,
            string[] splitValues,
            SupportedCardFormatVersion cardVersion,
            out Dictionary<MCDevicePropertyNames, string> parsedProperties)
        {
            bool isValidationSuccessfull = true;
            List<MCProperty> optionalProperties = GetOptionalProperties(optionalPropertiesKey, cardVersion);
            parsedProperties = new Dictionary<MCDevicePropertyNames, string>();
            int i = 0;
            switch (cardVersion)
            {
                case SupportedCardFormatVersion.VersionZero:
                    // The loop stops at the shorter of the two lengths, so a DS list with extra
                    // items keeps only the first.
                    for (i = 0; i < splitValues.Length && i < optionalProperties.Count; i++)
                    {
                        if (string.IsNullOrEmpty(splitValues[i]))
                        {
                            isValidationSuccessfull = false;
                            MediaControllerLogger.LogError(string.Format("{0} Properties comma split value is invalid for : {1}", optionalPropertiesKey, optionalProperties[i].Name), null, GetType());
                            break;
                        }
                        else
                        {
                            Decimal tempNumber;
                            if (Decimal.TryParse(splitValues[i], out tempNumber))
                            {
                                parsedProperties.Add(optionalProperties[i].MCDevicePropertyName, splitValues[i]);
                            }
                            else
                            {
                                isValidationSuccessfull = false;
                                MediaControllerLogger.LogError(string.Format("Unable to parse : {0} Properties comma split value is invalid for : {1}", optionalPropertiesKey, optionalProperties[i].Name), null, GetType());
                                break;
                            }
                        }
                    }
                    break;

                case SupportedCardFormatVersion.VersionOne:
                    isValidationSuccessfull = false;
                    break;

                case SupportedCardFormatVersion.VersionTwo:
                    for (i = 0; i < splitValues.Length && i < optionalProperties.Count; i++)
                    {
                        try
                        {
                            if (optionalProperties[i].PropertyType != null)
                            {
                                // Example: DC "1,0,1" sets the first three capability values, and
                                // the fill loop below sets the remaining four to "0".
                                object converted = System.Convert.ChangeType(splitValues[i], optionalProperties[i].PropertyType, CultureInfo.InvariantCulture);
                                if (converted != null)
                                {
                                    parsedProperties.Add(optionalProperties[i].MCDevicePropertyName, splitValues[i]);
                                }
                            }
                            else
                            {
                                isValidationSuccessfull = false;
                                MediaControllerLogger.LogError("Could not determine the Type of an optional property. The property name was : " + optionalProperties[i], null, GetType());
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            isValidationSuccessfull = false;
                            MediaControllerLogger.LogError("Exception encountered while parsing the Type of an optional property. The property name was : " + optionalProperties[i], ex, GetType());
                            break;
                        }
                    }

                    if (isValidationSuccessfull)
                    {
                        //Populate any remaining values in a properties file with 0.
                        for (; i < optionalProperties.Count; i++)
                        {
                            // i continues from where the parsing loop stopped, so only positions
                            // the file did not supply are filled.
                            if (optionalProperties[i].PropertyType == typeof (Decimal))
                            {
                                parsedProperties.Add(optionalProperties[i].MCDevicePropertyName, new decimal(0).ToString());
                            }
                        }
                    }
                    break;
            }
            return isValidationSuccessfull;
        }

        /// <summary>
        /// Returns the shared static lists themselves, so callers must not change them. An Invalid
        /// version yields a new empty list.
        /// </summary>
        private List<MCProperty> GetRequiredProperties(SupportedCardFormatVersion cardVersion)
        {
            List<MCProperty> properties = new List<MCProperty>();
            switch (cardVersion)
            {
                case SupportedCardFormatVersion.VersionZero:
                    properties = VERSION_ZERO_REQUIRED_PROPERTIES;
                    break;
                case SupportedCardFormatVersion.VersionOne:
                    properties = VERSION_ONE_REQUIRED_PROPERTIES;
                    break;
                case SupportedCardFormatVersion.VersionTwo:
                    properties = VERSION_TWO_REQUIRED_PROPERTIES;
                    break;
            }
            return properties;
        }

        /// <summary>
        /// Key and version pairs not covered below, such as DS on version two or any key on version
        /// one, return an empty list. Validation then adds nothing for that group.
        /// </summary>
        private List<MCProperty> GetOptionalProperties(string optionalPropertiesKey, SupportedCardFormatVersion cardVersion)
        {
            List<MCProperty> properties = new List<MCProperty>();
            switch (optionalPropertiesKey)
            {
                case PROPERTY_TRIAL_STATUS_KEY:
                    switch (cardVersion)
                    {
                        case SupportedCardFormatVersion.VersionZero: properties = VERSION_ZERO_OPTIONAL_TS_PROPERTIES; break;
                        case SupportedCardFormatVersion.VersionTwo: properties = VERSION_TWO_OPTIONAL_TS_PROPERTIES; break;
                    }
                    break;
                    
                case PROPERTY_DEVICE_STATUS_KEY:
                    switch (cardVersion)
                    {
                        case SupportedCardFormatVersion.VersionZero: properties = VERSION_ZERO_OPTIONAL_DS_PROPERTIES; break;
                    }
                    break;

                case PROPERTY_DEVICE_CAPABILITY_KEY:
                    switch (cardVersion)
                    {
                        case SupportedCardFormatVersion.VersionTwo: properties = VERSION_TWO_OPTIONAL_DC_PROPERTIES; break;
                    }
                    break;
            }
            return properties;
        }

        private List<MCDevicePropertyNames> ConvertMCPropertiesToNames(List<MCProperty> listOfMCProperties)
        {
            List<MCDevicePropertyNames> propertyNames = new List<MCDevicePropertyNames>();
            if (listOfMCProperties != null)
            {
                foreach (MCProperty mcProperty in listOfMCProperties)
                {
                    propertyNames.Add(mcProperty.MCDevicePropertyName);
                }
            }
            return propertyNames;
        }
        
        /// <summary>
        /// Version one has no optional groups, and an Invalid version yields no keys either.
        /// </summary>
        private List<string> GetOptionalPropertiesKeys(SupportedCardFormatVersion cardVersion)
        {
            List<string> keys = new List<string>();

            switch (cardVersion)
            {
                case SupportedCardFormatVersion.VersionZero:
                    keys.Add(PROPERTY_TRIAL_STATUS_KEY);
                    keys.Add(PROPERTY_DEVICE_STATUS_KEY);
                    break;
                case SupportedCardFormatVersion.VersionTwo:
                    keys.Add(PROPERTY_TRIAL_STATUS_KEY);
                    keys.Add(PROPERTY_DEVICE_CAPABILITY_KEY);
                    break;
            }

            return keys;
        }
        #endregion Properties File Handling

        private string GetLogIDFileFilter(PacketLogID logID)
        {
            // Example: PacketLogID.Error (4) gives "*.004".
            return "*" + GetShortFilenameExtension((int)logID);
        }

        private string GetShortFilenameExtension(int id)
        {
            // Pads to at least three digits without truncating: 7 gives ".007", 123 gives ".123",
            // and 1234 gives ".1234".
            return "." + id.ToString().PadLeft(3, '0');
        }

        /// <summary>
        /// Versions zero and one map the product type onto fixed log-ID sets, and an unknown type
        /// yields an empty dictionary, so ReadLog extracts nothing yet still succeeds. Neither
        /// fixed set includes Device logs. Version two builds the map from the SID property
        /// instead.
        /// </summary>
        private Dictionary<PacketLogIDRetrievalType, List<PacketLogID>> GetSupportedLogIDs(string deviceIdentifier, SupportedCardFormatVersion cardFormat, out bool potentialDeviceDataDumpIssue)
        {
            string serialNumber = null;
            var supportedLogIDsByRetrievalType = new Dictionary<PacketLogIDRetrievalType, List<PacketLogID>>();
            potentialDeviceDataDumpIssue = false;

            if (!string.IsNullOrEmpty(deviceIdentifier))
            {
                // Keeps only the text after the last backslash. For a plain folder name such as
                // "ABC123", that is the whole string.
                serialNumber = deviceIdentifier.Remove(0, (deviceIdentifier.LastIndexOf(@"\") + 1));
            }

            var productType = GetProductType(serialNumber);

            switch (cardFormat)
            {
                case SupportedCardFormatVersion.VersionZero:
                case SupportedCardFormatVersion.VersionOne:
                   
                    switch (productType)
                    {
                        case SupportedProductType.QSeriesRemstarPlus:
                        case SupportedProductType.QSeriesRemstarProWithCFlexPlus:
                        case SupportedProductType.QSeriesRemstarAuto:
                        case SupportedProductType.QSeriesBiPAPPro:
                        case SupportedProductType.QSeriesBiPAPAuto:
                        case SupportedProductType.QSeriesRemstar:
                        case SupportedProductType.QSeriesRemstarProWithCFlex:
                        case SupportedProductType.QSeriesWiredModemAccessory:
                        case SupportedProductType.QSeriesWirelessModemAccessory:
                        case SupportedProductType.QSeriesBroadbandModemAccessory:
                        case SupportedProductType.TorchCpap:
                        case SupportedProductType.Torch400:
                        case SupportedProductType.TorchAuto:
                            // Only this product group sets the dump-issue flag, which lets older
                            // files supply packets for sessions after latestAppSessionIDSync.
                            potentialDeviceDataDumpIssue = true;
                            supportedLogIDsByRetrievalType.Add(PacketLogIDRetrievalType.SynchronizedBySessionID, SleepComplianceSupportedLogIDs);
                            supportedLogIDsByRetrievalType.Add(PacketLogIDRetrievalType.Waveform, 
                                new List<PacketLogID>(){PacketLogID.Waveform});
                            supportedLogIDsByRetrievalType.Add(PacketLogIDRetrievalType.Error, 
                                new List<PacketLogID>() { PacketLogID.Error });
                            break;
                        case SupportedProductType.YodaVentilatorUpLevelModel:
                        case SupportedProductType.MerlinVentilatorBaseModel:
                        case SupportedProductType.YodaVentilatorBaseModel:
                        case SupportedProductType.AutoSV4:
                        case SupportedProductType.MerlinVentilatorUpLevelModel:
                        case SupportedProductType.YodaST20:
                        case SupportedProductType.AutoSV4HeatedTube:
                        case SupportedProductType.YodaVentilatorBaseModelChina:
                        case SupportedProductType.YodaVentilatorUpLevelModelChina:
                        case SupportedProductType.YodaHeatedTubeVentilatorBase30cm:
                        case SupportedProductType.YodaHeatedTubeVentilatorUpLevelModel30cm:
                        case SupportedProductType.YodaHeatedTubeVentilatorBaseChina:
                        case SupportedProductType.YodaHeatedTubeVentilatorBase25cm:
                        case SupportedProductType.YodaHeatedTubeVentilatorUpLevelModel25cm:
                        case SupportedProductType.YodaHeatedTubeVentilator20:
                        case SupportedProductType.YodaHeatedTubeVentilatorUpLevelModelChina:
                        case SupportedProductType.MerlinHeatedTubeA30:
                        case SupportedProductType.MerlinHeatedTubeA40:
                        case SupportedProductType.OmniLabAdvPlus:
                        case SupportedProductType.AutoSV430cm:
                            supportedLogIDsByRetrievalType.Add(PacketLogIDRetrievalType.SynchronizedBySessionID, VentAndAutoSVComplianceSupportedLogIDs);
                            supportedLogIDsByRetrievalType.Add(PacketLogIDRetrievalType.Waveform,
                                new List<PacketLogID>() { PacketLogID.Waveform });
                            supportedLogIDsByRetrievalType.Add(PacketLogIDRetrievalType.Error,
                                new List<PacketLogID>() { PacketLogID.Error });
                            break;
                        default:
                            MediaControllerLogger.LogError("Invalid product type. Supported Log IDs could not be retrieved.", null, GetType());
                            break;
                    }
                    break;
                case SupportedCardFormatVersion.VersionTwo:
                    supportedLogIDsByRetrievalType = ParseSupportedLogIDs(deviceIdentifier);
                    break;
            }
            return supportedLogIDsByRetrievalType;
        }

        /// <summary>
        /// Example: SID "0,1,5,4" gives SynchronizedBySessionID {Compliance, SuperCompliance},
        /// Waveform {Waveform} and Error {Error}. Unparsable items are logged and skipped, and
        /// defined IDs are never added twice. A missing SID gives one empty item, which is logged
        /// and skipped, so the result is empty.
        /// </summary>
        private Dictionary<PacketLogIDRetrievalType, List<PacketLogID>> ParseSupportedLogIDs(string deviceIdentifier)
        {
            var supportedLogIDs = new Dictionary<PacketLogIDRetrievalType, List<PacketLogID>>();
            var packetLogIDsByType = GetProperty(MCDevicePropertyNames.SessionIDOffset, deviceIdentifier);

            // Creates the list for a retrieval type on first use, so keys appear only for types
            // the SID actually names.
            Action<PacketLogIDRetrievalType, PacketLogID> saveSupportedLogID = (retrievalType, supportedLogID) =>
                                                                                   {
                                                                                       List<PacketLogID>
                                                                                           supportedPacketLogIDs;
                                                                                       if (!supportedLogIDs.TryGetValue(
                                                                                           retrievalType,
                                                                                           out supportedPacketLogIDs)
                                                                                           )
                                                                                       {
                                                                                           supportedPacketLogIDs =
                                                                                               new List<PacketLogID>();
                                                                                           supportedLogIDs.Add(
                                                                                               retrievalType,
                                                                                               supportedPacketLogIDs);
                                                                                       }
                                                                                       if (
                                                                                            !supportedPacketLogIDs
                                                                                                 .Contains(
                                                                                                     supportedLogID))
                                                                                       {
                                                                                           supportedPacketLogIDs
                                                                                               .Add(supportedLogID);
                                                                                       }

                                                                                   };

            foreach (string packetLogIDString in packetLogIDsByType.Split(','))
            {
                PacketLogID packetLogID;
                try
                {
                    // Enum.Parse also accepts undefined numbers such as "9". Those match no case
                    // below and are silently ignored.
                    packetLogID = (PacketLogID)Enum.Parse(typeof (PacketLogID), packetLogIDString, false);
                    switch (packetLogID)
                    {
                        case PacketLogID.Compliance:
                        case PacketLogID.SuperCompliance:
                        case PacketLogID.SuperComplianceDetails:
                        case PacketLogID.Oximetry:
                                saveSupportedLogID(PacketLogIDRetrievalType.SynchronizedBySessionID, packetLogID);
                                break;

                        case PacketLogID.Device:
                                saveSupportedLogID(PacketLogIDRetrievalType.Device, packetLogID);
                                break;                    

                        case PacketLogID.Error:
                                saveSupportedLogID(PacketLogIDRetrievalType.Error, packetLogID);
                                break;

                        case PacketLogID.Waveform:
                                saveSupportedLogID(PacketLogIDRetrievalType.Waveform, packetLogID);
                                break;
                    }
                    
                }
                catch(Exception ex)
                {
                    MediaControllerLogger.LogError("Unable to parse Log ID.", ex, GetType());
                }
            }

            return supportedLogIDs;
        }

        /// <summary>
        /// Error logs are read only when the map lists the Error ID. They come from "*.004" files
        /// inside subfolders matched by the "e" filter under the device folder.
        /// </summary>
        private void ExtractErrorLogPackets(List<byte> byteList, string deviceDirectory, 
            Dictionary<PacketLogIDRetrievalType, List<PacketLogID>> supportedLogIDsByRetrievalType)
        {
            List<PacketLogID> supportedLogIDs;
            if (supportedLogIDsByRetrievalType.TryGetValue(PacketLogIDRetrievalType.Error, out supportedLogIDs)
                && supportedLogIDs.Contains(PacketLogID.Error))
            {
                ExtractLogPackets(byteList, deviceDirectory, DEVICE_EQUIPMENT_FOLDER, GetLogIDFileFilter(PacketLogID.Error));
            }
        }

        /// <summary>
        /// Device logs are read only when the map lists the Device ID, which happens only for
        /// version-two cards. They come from "*.003" files inside subfolders matched by "d".
        /// </summary>
        private void ExtractDeviceLogPackets(List<byte> byteList, string deviceDirectory, 
            Dictionary<PacketLogIDRetrievalType, List<PacketLogID>> supportedLogIDsByRetrievalType)
        {
            List<PacketLogID> supportedLogIDs;
            if (supportedLogIDsByRetrievalType.TryGetValue(PacketLogIDRetrievalType.Device, out supportedLogIDs)
                && supportedLogIDs.Contains(PacketLogID.Device))
            {
                ExtractLogPackets(byteList, deviceDirectory, "d", GetLogIDFileFilter(PacketLogID.Device));
            }
        }

        /// <summary>
        /// Appends every non-ignored matching file whole, with no session-ID filtering. A file that
        /// fails IsLogCorrupted is wrapped in a CorruptLog packet so the caller still receives its
        /// bytes.
        /// </summary>
        private void ExtractLogPackets(List<byte> byteList, string deviceDirectory, string folderfilter, string packetLogIDFilter)
        {
            string[] devices = _hardwareCommunicator.ListDirectories(_device, deviceDirectory, folderfilter);
            foreach (var dev in devices)
            {
                string[] sessionFolders = _hardwareCommunicator.ListFiles(_device, dev, packetLogIDFilter);
                foreach (var sessionFolder in sessionFolders)
                {
                    if (!IsInIgnoredList(sessionFolder))
                    {
                        byte[] sessionNewData = _hardwareCommunicator.ReadFile(_device, sessionFolder);
                        if (IsLogCorrupted(sessionNewData))
                        {
                            byte[] corruptedPacket = CreateEncoreErrorPacket(EncoreErrorPacket.CorruptLog, GetEpochTime(), sessionNewData);
                            byteList.AddRange(corruptedPacket);
                        }
                        else
                        {
                            byteList.AddRange(sessionNewData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads waveform files only for sessions just returned by session extraction, newest
        /// session ID first. It stops at the first matching file written more than 24 hours before
        /// the newest session's file, or once at least 1,048,576 bytes have been read.
        /// </summary>
        private void ExtractWaveformPackets(List<byte> byteList, string deviceDirectoryPath, SupportedCardFormatVersion cardFormat,
            Dictionary<PacketLogIDRetrievalType, List<PacketLogID>> supportedLogIDsByRetrievalType, Dictionary<uint, string> extractedLogs)
        {
            List<PacketLogID> supportedLogIDs;
            if (supportedLogIDsByRetrievalType.TryGetValue(PacketLogIDRetrievalType.Waveform, out supportedLogIDs)
                && supportedLogIDs.Contains(PacketLogID.Waveform))
            {
                List<string> sessionFolders = new List<string>(_hardwareCommunicator.ListDirectories
                    (_device, deviceDirectoryPath, "p*"));

                // With no newly extracted session logs there is no reference time, so no waveform
                // data is read.
                if (extractedLogs != null
                    && extractedLogs.Count > 0)
                {
                    //obtain the last session id.
                    List<UInt32> sessionIDs = new List<uint>(extractedLogs.Keys);
                    // After sorting, the last entry is the highest session ID, and its recorded
                    // file's last-write time minus 24 hours becomes the cut-off.
                    uint lastSessionID = 0;
                    if (sessionIDs != null
                        && sessionIDs.Count > 0)
                    {
                        sessionIDs.Sort();
                        lastSessionID = sessionIDs[sessionIDs.Count - 1];
                    }

                    //start from last session and read upwards. Go back 24 hours.
                    DateTime globalDateLimit = _hardwareCommunicator.GetLastFileWriteTime(_device, extractedLogs[lastSessionID]).AddHours(-24);

                    // Waveform files are gathered from every "p*" folder of the device and keyed
                    // by their session ID, parsed from the file name.
                    List<SDCardFile> waveFormFiles = new List<SDCardFile>();
                    bool formatedFilesFound = GetLogsToExtract(sessionFolders,
                                                   GetLogIDFileFilter(PacketLogID.Waveform),
                                                   cardFormat,
                                                   out waveFormFiles);

                    if (!formatedFilesFound)
                    {
                        //if we didnt get proper file format in patient folder. we need to handle it.
                        MediaControllerLogger.LogError("Some wave form files in P* folders had unusual name that were not parsable. Device  : " + deviceDirectoryPath, null, GetType());
                    }

                    int byteSizeExtracted = 0;
                    // Walks the session IDs from highest to lowest. A session without a waveform
                    // file is skipped, not treated as the end.
                    for (int x = sessionIDs.Count - 1; x >= 0; x--)
                    {
                        uint sessionID = sessionIDs[x];
                        SDCardFile hintWaveSessionFile = null;
                        if (waveFormFiles != null)
                        {
                            foreach (var waveFormFile in waveFormFiles)
                            {
                                if (waveFormFile.FileID == sessionID)
                                {
                                    hintWaveSessionFile = waveFormFile;
                                    break;
                                }
                            }
                        }

                        //skip if not found.
                        if (hintWaveSessionFile != null
                            && hintWaveSessionFile.FileID != 0
                            && hintWaveSessionFile.FilePath != null
                            && hintWaveSessionFile.FilePath != string.Empty)
                        {
                            DateTime currentSessionWaveFormDate = _hardwareCommunicator.GetLastFileWriteTime(_device, hintWaveSessionFile.FilePath);
                            // Stopping at the first older file assumes the waveform files get
                            // older as session IDs decrease.
                            if (currentSessionWaveFormDate >= globalDateLimit)
                            {
                                // The limit is checked before reading, so the last file can push
                                // the total past it. For example, 900 KB read plus a 300 KB file
                                // gives 1.2 MB, and the next file stops the loop. Corrupted files
                                // are wrapped and are not counted toward the limit.
                                if (byteSizeExtracted < 1048576)
                                {
                                    byte[] data = _hardwareCommunicator.ReadFile(_device, hintWaveSessionFile.FilePath);
                                    if (IsLogCorrupted(data))
                                    {
                                        byte[] corruptedPacket = CreateEncoreErrorPacket(EncoreErrorPacket.CorruptLog, GetEpochTime(), data);
                                        byteList.AddRange(corruptedPacket);
                                    }
                                    else
                                    {
                                        byteList.AddRange(data);
                                        byteSizeExtracted += data.Length;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each log ID in the sync group, this gathers that ID's files from every "p*" folder,
        /// optionally recovers packets from an older file when the sequence has a gap, and then
        /// appends every file whose session ID is above latestAppSessionIDSync. extractedLogs keeps
        /// the first path seen for each session ID, which comes from the earliest log ID in the
        /// list.
        /// </summary>
        private void ExtractSynchronizedBySessionIDPackets(List<byte> byteList, string deviceDirectoryPath, uint latestAppSessionIDSync,
            SupportedCardFormatVersion cardFormat, Dictionary<PacketLogIDRetrievalType, List<PacketLogID>> supportedLogIDsByRetrievalType, bool potentialDeviceDataDumpIssue,
            out Dictionary<uint, string> extractedLogs)
        {
            extractedLogs = new Dictionary<uint, string>();
            List<PacketLogID> packetLogIDsToExtract;
            if (supportedLogIDsByRetrievalType.TryGetValue(PacketLogIDRetrievalType.SynchronizedBySessionID, out packetLogIDsToExtract))
            {
                List<string> sessionFolders = new List<string>(_hardwareCommunicator.ListDirectories(_device, deviceDirectoryPath, "p*"));
                List<SDCardFile> sessionFiles = new List<SDCardFile>();

                foreach (var packetLogID in packetLogIDsToExtract)
                {
                    sessionFiles = new List<SDCardFile>();
                    bool formatedFilesFound = GetLogsToExtract(sessionFolders, GetLogIDFileFilter(packetLogID), cardFormat, out sessionFiles);
                    if (!formatedFilesFound)
                    {
                        //if we didnt get proper file format in patient folder. we need to handle it.
                        MediaControllerLogger.LogError("Some files in P* folders had unusual name that were not parsable. Device  : "
                            + deviceDirectoryPath, null, GetType());
                    }

                    // Recovery runs only for the flagged product group and only when the caller
                    // already holds some sessions, because with 0 every file is read whole anyway.
                    if (potentialDeviceDataDumpIssue && latestAppSessionIDSync > 0)
                    {
                        ReadOldLogFilesIfSequenceBroken(byteList, latestAppSessionIDSync, sessionFiles);
                    }
                    ReadNewLogs(byteList, latestAppSessionIDSync, sessionFiles, extractedLogs);
                }
            }
        }

        #region Log Extraction Utility Functions

        /// <summary>
        /// Builds a packet with a 16-byte header (version 2, total length, type bytes, session ID
        /// 0, time, and a BCC of the first 15 bytes), a 9-byte record (ID, time, payload length),
        /// the payload, and a 2-byte CRC over everything after the header. For example, a 100-byte
        /// payload gives 127 bytes, with length bytes 7F 00.
        /// </summary>
        private static byte[] CreateEncoreErrorPacket(EncoreErrorPacket ID, uint epochTime, byte[] payload)
        {
            byte[] packetHeader = new byte[16];
            byte[] packetRecord = new byte[9];

            packetHeader[0] = 2;//Version.
            int packetLength = 25 + payload.Length + 2;
            // The length field is only two bytes. If the total would exceed 65535, which means a
            // payload over 65508 bytes, the payload is dropped and the packet shrinks to 27 bytes
            // with a payload length of 0.
            if (packetLength > 65535)
            {
                packetLength = packetLength - payload.Length;
                Array.Resize(ref payload, 0);
            }
            byte[] packetSize = UshortToTwoByte((ushort)packetLength);
            packetSize.CopyTo(packetHeader, 1);//Size(2 Bytes)
            packetHeader[3] = 0;
            packetHeader[4] = 4;//File type
            packetHeader[5] = 0;
            packetHeader[6] = 4;//Data format.
            byte[] sessionID = UintToFourByte(0);
            sessionID.CopyTo(packetHeader, 7);//Session ID.
            byte[] epochTimeBytes = UintToFourByte(epochTime);
            epochTimeBytes.CopyTo(packetHeader, 11);

            packetHeader[15] = Checksum.CalculateBCC(packetHeader, 15);

            packetRecord[0] = (byte)ID;
            epochTimeBytes.CopyTo(packetRecord, 1);
            byte[] payloadLength = UintToFourByte((uint)payload.Length);
            payloadLength.CopyTo(packetRecord, 5);

            List<byte> combinedBytes = new List<byte>();

            combinedBytes.AddRange(packetHeader);
            combinedBytes.AddRange(packetRecord);
            combinedBytes.AddRange(payload);

            // The CRC starts at offset 16, so it covers the record and payload but not the header,
            // which has its own BCC byte.
            byte[] calculatedChecksum = UshortToTwoByte(Checksum.ComputeCRC(combinedBytes, 16, combinedBytes.Count - 16));
            combinedBytes.AddRange(calculatedChecksum);
            return combinedBytes.ToArray();
        }

        private static UInt32 GetEpochTime()
        {
            // Whole seconds since 1970-01-01, with the fraction truncated by the cast. The
            // unspecified-kind 1970 date is subtracted by ticks, so it acts as the UTC epoch.
            return (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        private static byte[] UshortToTwoByte(ushort value)
        {
            // Little-endian: 0x1234 becomes { 0x34, 0x12 }.
            return (new byte[] { (byte)(value & 0xFF), (byte)((value & 0xFF00) >> 8) });
        }

        private static byte[] UintToFourByte(uint value)
        {
            return (new byte[] { (byte)(value & 0xFF), (byte)((value & 0xFF00) >> 8), (byte)((value & 0xFF0000) >> 16), (byte)((value & 0xFF000000) >> 24) });
        }

        /// <summary>
        /// Walks the packets by reading each one's little-endian length at bytes 1 and 2. The data
        /// is corrupt if any length is below 7, if fewer than 3 bytes remain at a packet start, or
        /// if the walk does not end exactly at the end of the data. An empty array counts as not
        /// corrupted.
        /// </summary>
        private static bool IsLogCorrupted(byte[] data)
        {
            uint currentFileIndex = 0;
            while (currentFileIndex < data.Length)
            {
                try
                {
                    // Example with 10 bytes: a first length of 10 ends exactly and is valid. A
                    // first length of 8 leaves 2 bytes at index 8, and 8 + 3 > 10, so the data is
                    // corrupt. A first length of 12 overshoots and fails the final comparison.
                    if ((currentFileIndex + 1 + 2) <= data.Length)
                    {
                        uint packetLenth = (uint)((data[currentFileIndex + 2] << 8) | (data[currentFileIndex + 1]));
                        if (packetLenth < 7)
                        {
                            return true;
                        }
                        currentFileIndex += packetLenth;
                    }
                    else
                    {
                        return true;
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    return true;
                }
            }
            return (currentFileIndex != data.Length);
        }

        /// <summary>
        /// The comparison uses the lowercased full path, so the filter words match in folder names
        /// as well as file names.
        /// </summary>
        private static bool IsInIgnoredList(string fileName)
        {
            bool isIgnored = false;
            foreach (string ignore in IgnoreFileFilters)
            {
                if (fileName.ToLower().Contains(ignore))
                {
                    isIgnored = true;
                    break;
                }
            }
            return isIgnored;
        }

        /// <summary>
        /// Runs when no file has the ID latestAppSessionIDSync + 1. It then takes the first file,
        /// in SDReverseFileComparer order, whose ID is at or below the caller's latest, and adds
        /// only its packets with higher session IDs. ReadNewLogs still appends every file whose ID
        /// is above the caller's latest afterwards.
        /// </summary>
        private void ReadOldLogFilesIfSequenceBroken(List<byte> byteList, uint latestAppSessionIDSync, List<SDCardFile> logsToExtract)
        {
            bool validSequenceFound = ValidSequnceFound(latestAppSessionIDSync, logsToExtract);
            if (!validSequenceFound)
            {
                string individualSessionFilePath = GetClosestFileToLastSessionFromDB(latestAppSessionIDSync, logsToExtract);
                if (!string.IsNullOrEmpty(individualSessionFilePath))
                {
                    List<byte> newerPackets = ReadNewPacketsFromFile(individualSessionFilePath, latestAppSessionIDSync);
                    if (newerPackets.Count > 0)
                    {
                        byteList.AddRange(newerPackets);
                    }
                }
            }
        }

        private static string GetClosestFileToLastSessionFromDB(uint latestAppSessionIDSync,List<SDCardFile> logsToExtract)
		{
			string filePath = string.Empty;
			foreach (var logsFile in logsToExtract) 
			{
                // The first match in the list wins, so which older file is used depends on the
                // order set by SDReverseFileComparer in GetLogsToExtract.
                if (!IsInIgnoredList(logsFile.FilePath) && logsFile.FileID <= latestAppSessionIDSync)
				{
					filePath = logsFile.FilePath;
					break;
				}
			}
			return filePath;			
		}

        private static bool ValidSequnceFound(uint latestAppSessionIDSync, List<SDCardFile> logsToExtract)
        {

            bool validSequnceFound = false;
            // If latestAppSessionIDSync is uint.MaxValue, adding 1 wraps to 0, which no file ID
            // can have, so the sequence is reported as broken.
            uint sequnceToLook = latestAppSessionIDSync + 1;
            SDCardFile latestSequenceFile = null;
            if (logsToExtract != null)
            {
                foreach (SDCardFile logFile in logsToExtract)
                {
                    if (logFile.FileID == sequnceToLook)
                    {
                        latestSequenceFile = logFile;
                        break;
                    }
                }
            }
            if (latestSequenceFile != null
                && latestSequenceFile.FileID != 0
                && latestSequenceFile.FilePath != null
                && latestSequenceFile.FilePath != string.Empty)
            {
                validSequnceFound = true;
            }
            return validSequnceFound;
        }
        
        /// <summary>
        /// A file that fails the packet walk is returned whole inside a CorruptLog packet, without
        /// session filtering, because its packet boundaries cannot be trusted.
        /// </summary>
        private List<byte> ReadNewPacketsFromFile(string file, uint lastAppSessionID)
        {
            List<byte> newPackets = new List<byte>();
            byte[] sessionFileData = _hardwareCommunicator.ReadFile(_device, file);
            if (IsLogCorrupted(sessionFileData))
            {
                byte[] corruptPacket = CreateEncoreErrorPacket(EncoreErrorPacket.CorruptLog, GetEpochTime(), sessionFileData);
                newPackets.AddRange(corruptPacket);
            }
            else
            {
                ReadNewPackets(sessionFileData, lastAppSessionID, out newPackets);
            }
            return newPackets;
        }

        /// <summary>
        /// Each packet has its version at byte 0, its little-endian length at bytes 1 and 2, and
        /// its little-endian session ID at bytes 7 to 10. For example, version 2, length bytes 20
        /// 00 and session bytes 2A 00 00 00 give a 32-byte packet for session 42, copied if
        /// lastAppSessionID is below 42. Callers use this only after IsLogCorrupted has passed.
        /// </summary>
        private static void ReadNewPackets(byte[] logBytes, uint lastAppSessionID, out List<byte> newPackets)
        {
            newPackets = new List<byte>();

            uint index = 0;
            int length = logBytes.Length;
            while (index < length)
            {
                uint packetSize = (((UInt32)logBytes[index + 2]) << 8) | logBytes[index + 1];

                uint packetVersion = logBytes[index + 0];
                // Packets below version 2 have no session ID, so they are logged and skipped, and
                // the index still advances by their length.
                if (packetVersion < 2)
                {
                    //Session ID is only supported from version 2 and above.
                    //Since older version packets were having compliance only logs
                    //and also the count of session ids will be very less and hence
                    //it has always being read from the device.

                    try
                    {
                        MediaControllerLogger.LogError("SDReader -- ReadNewPackets -- Invalid Packet Version Encountered. Packet Version is : "
                            + packetVersion, null, typeof(SDReader));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    uint sessionID = (((uint)logBytes[index + 10]) << 24) | ((uint)logBytes[index + 9] << 16) | ((uint)logBytes[index + 8] << 8)| (uint)logBytes[index + 7];
                    if (sessionID > lastAppSessionID)
                    {
                        byte[] packet = new byte[packetSize];
                        Array.Copy(logBytes, (System.Convert.ToInt32(index)), packet, 0, System.Convert.ToInt32(packetSize));
                        newPackets.AddRange(packet);
                    }
                }
                index += packetSize;
            }
        }

        /// <summary>
        /// Appends each non-ignored file whose session ID is above latestAppSessionIDSync, so 0
        /// means every file. Each appended file is recorded in extractedLogs, and the first path
        /// for a given ID is kept.
        /// </summary>
        private void ReadNewLogs(List<byte> byteList, uint latestAppSessionIDSync, List<SDCardFile> logsToExtract, Dictionary<uint, string> extractedLogs)
        {
            if (extractedLogs == null)
            {
                extractedLogs = new Dictionary<uint, string>();
            }

            foreach (SDCardFile fileData in logsToExtract)
            {
                if (!IsInIgnoredList(fileData.FilePath) && fileData.FileID > latestAppSessionIDSync)
                {
                    //read the sdcard data fully at one go.
                    byte[] sdFileData = _hardwareCommunicator.ReadFile(_device, fileData.FilePath);
                    if (IsLogCorrupted(sdFileData))
                    {
                        byte[] corruptedPacket = CreateEncoreErrorPacket(EncoreErrorPacket.CorruptLog, GetEpochTime(), sdFileData);
                        byteList.AddRange(corruptedPacket);
                    }
                    else
                    {
                        byteList.AddRange(sdFileData);
                    }

                    if (!extractedLogs.ContainsKey(fileData.FileID))
                    {
                        extractedLogs.Add(fileData.FileID, fileData.FilePath);
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns false if any matching file name did not yield a non-zero session ID. Such files
        /// are left out, but the other files are still returned, sorted by SDReverseFileComparer.
        /// </summary>
        private bool GetLogsToExtract(List<string> sessionFolders, string fileFilter, SupportedCardFormatVersion cardFormat, out List<SDCardFile> logsToExtract)
        {
            bool sessionIDRetreived = true;
            logsToExtract = new List<SDCardFile>();

            List<string> partialLogFile = new List<string>();
            foreach (var dir in sessionFolders)
            {
                partialLogFile.AddRange(_hardwareCommunicator.ListFiles(_device, dir, fileFilter));
            }

            uint sessionID = 0;
            foreach (string fileName in partialLogFile)
            {
                sessionID = ExtractSessionID(fileName, cardFormat);
                if (sessionID == 0)
                {
                    sessionIDRetreived = false;
                    continue;
                }
                SDCardFile fileData = new SDCardFile();
                fileData.FileID = sessionID;
                fileData.FilePath = fileName;
                logsToExtract.Add(fileData);
            }

            logsToExtract.Sort(new SDReverseFileComparer());
            return sessionIDRetreived;
        }

        /// <summary>
        /// Version zero reads the name as decimal, while versions one and two read it as hex. For
        /// example, "00000010.001" gives 10 on version zero and 16 on version two, and
        /// "0000002A.001" fails on version zero. 0 is returned for any failure, so a file whose
        /// name parses to 0 is also dropped.
        /// </summary>
        private uint ExtractSessionID(string logFileName, SupportedCardFormatVersion cardFormat)
        {
            string sessionIDString = string.Empty;
            uint sessionID = 0;
            switch (cardFormat)
            {
                case SupportedCardFormatVersion.VersionZero:
                    sessionIDString = Path.GetFileNameWithoutExtension(logFileName);
                    if (UInt32.TryParse(sessionIDString, out sessionID))
                    {
                        return sessionID;
                    }
                    break;

                case SupportedCardFormatVersion.VersionOne:
                case SupportedCardFormatVersion.VersionTwo:
                    sessionIDString = Path.GetFileNameWithoutExtension(logFileName);
                    if (UInt32.TryParse(sessionIDString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out sessionID))
                    {
                        return sessionID;
                    }
                    break;

                default:
                    MediaControllerLogger.LogError("Invalid card format version encountered : " + cardFormat, null, GetType());
                    break;
            }

            return 0;
        }

        #endregion Log Extraction Utility Functions

        /// <summary>
        /// Deletes both the "use" and "reuse" variants for the ConfigID first, so only one setting
        /// file per ID exists afterwards. Then it writes the new one. For example, ConfigID 12 with
        /// UseOnce gives "use.012". Verification reads the file back through TryFindSettingFile.
        /// </summary>
        private MediaControllerStatus WriteDeviceSettingFile(Setting deviceSetting, bool verifyDelivery)
        {
            try
            {
                string shortExtension = GetShortFilenameExtension(deviceSetting.ConfigID);

                // remove any previously written setting with same configID
                _hardwareCommunicator.DeleteFile(_device, Location + DEVICE_ROOT_FOLDER + @"\use" + shortExtension);
                // The delete results are ignored, since the file may simply not exist.
                _hardwareCommunicator.DeleteFile(_device, Location + DEVICE_ROOT_FOLDER + @"\reuse" + shortExtension);

                string filePath = Location + DEVICE_ROOT_FOLDER + @"\" + (deviceSetting.UseOnce ? "use" : "reuse") + shortExtension;
                if (!_hardwareCommunicator.WriteFile(_device, filePath, deviceSetting.Value))
                {
                    return MediaControllerStatus.SdReaderFail;
                }
            }
            catch (Exception ex)
            {
                MediaControllerLogger.LogError("An error occured during writing the setting.", ex, GetType());
                return MediaControllerStatus.SdReaderFail;
            }
            if (verifyDelivery)
            {
                //verify write
                return VerifyDataDelivery(deviceSetting.ConfigID, deviceSetting.Value);
            }
            return MediaControllerStatus.Success;
        }

        /// <summary>
        /// A missing file gives null data and fails. Otherwise the bytes read back must equal the
        /// written value exactly.
        /// </summary>
        private MediaControllerStatus VerifyDataDelivery(int configID, byte[] expectedData)
        {
            byte[] dataRead;
            //read the data
            MediaControllerStatus status = ReadDeviceSettingFile(configID, out dataRead);
            if (status == MediaControllerStatus.SdReaderFail)
            {
                return MediaControllerStatus.SdReaderFail;
            }
            if (dataRead == null)
            {
                MediaControllerLogger.LogError("Unable to verify settings delivery", null, GetType());
                return MediaControllerStatus.SdReaderFail;
            }
            if (!AreByteArraysEqual(expectedData, dataRead))
            {
                MediaControllerLogger.LogError("Unable to verify settings delivery", null, GetType());
                return MediaControllerStatus.SdReaderFail;
            }

            return MediaControllerStatus.Success;
        }

        /// <summary>
        /// Removes only the first file found, checking "use" before "reuse". Because writes delete
        /// both variants beforehand, at most one normally exists. A missing file still counts as
        /// Success.
        /// </summary>
        private MediaControllerStatus DeleteDeviceSettingFile(int configID)
        {
            try
            {
                string filePath;
                if (TryFindSettingFile(configID, out filePath))
                {
                    _hardwareCommunicator.DeleteFile(_device, filePath);
                }
            }
            catch (Exception ex)
            {
                MediaControllerLogger.LogError("An error occurred during deleting the setting.", ex, GetType());
                return MediaControllerStatus.SdReaderFail;
            }
            return MediaControllerStatus.Success;
        }

        private bool TryFindSettingFile(int configID, out string filePath)
        {
            filePath = null;
            string settingID = GetShortFilenameExtension(configID);
            // Paths are built by concatenation with a backslash, matching the way
            // WriteDeviceSettingFile names them.
            string usrFilePth = Location + DEVICE_ROOT_FOLDER + @"\use" + settingID;
            if (_hardwareCommunicator.DoesFileExist(_device, usrFilePth))
            {
                filePath = usrFilePth;
                return true;
            }
            string reUsrFilePth = Location + DEVICE_ROOT_FOLDER + @"\reuse" + settingID;
            if (_hardwareCommunicator.DoesFileExist(_device, reUsrFilePth))
            {
                filePath = reUsrFilePth;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The setting value is decoded as UTF-8 into the guid text. Any other elements already in
        /// the patient-ID XML file are kept, and only the "guid" entry is replaced. Verification
        /// re-reads the file and compares the UTF-8 bytes, so a value that does not survive a UTF-8
        /// round trip fails verification.
        /// </summary>
        private bool WritePatientID(Setting devSetting, bool verifyDelivery)
        {
            bool status = false;
            switch (devSetting.Type)
            {
                case MediaControllerSettingType.PatientIDSetting:
                    string strGuid = Encoding.UTF8.GetString(devSetting.Value, 0, devSetting.Value.Length);
                    Dictionary<string, string> encoreSettings = null;
                    ReadEncoreFile(out encoreSettings);
                    //Create a new dictionary if they dont exists
                    if (encoreSettings == null)
                    {
                        encoreSettings = new Dictionary<string, string>();
                        encoreSettings.Add("guid", string.Empty);
                    }
                    encoreSettings["guid"] = strGuid;
                    status = WriteEncoreFile(encoreSettings);
                    if (status)
                    {
                        if (verifyDelivery)
                        {
                            status = DoesPatientIDMatchInEncoreFile(devSetting.Value);
                        }
                    }
                    break;
            }
            return status;
        }

        /// <summary>
        /// Succeeds only if the file can be read, contains a "guid" element, and that element's
        /// UTF-8 bytes equal the given value.
        /// </summary>
        private bool DoesPatientIDMatchInEncoreFile(byte[] patientID)
        {
            bool status = false;
            Dictionary<string, string> encoreSettings = null;
            MediaControllerStatus readEncoreStatus = ReadEncoreFile(out encoreSettings);
            if (readEncoreStatus == MediaControllerStatus.Success
                && encoreSettings != null
                && encoreSettings.Count > 0)
            {
                string strGuid = null;
                if (encoreSettings.TryGetValue("guid", out strGuid))
                {
                    byte[] byteGuid = Encoding.UTF8.GetBytes(strGuid);
                    if (AreByteArraysEqual(byteGuid, patientID))
                    {
                        status = true;
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// The XML is written indented, as UTF-8 with a byte order mark, and then to the card.
        /// </summary>
        private bool WriteEncoreFile(Dictionary<string, string> keyVal)
        {
            // Example output: <encore ver="1.0"><guid>…</guid></encore>. A key that is not a valid
            // XML name makes the writer throw, and the method then returns false.
            bool status = false;
            string encoreFilePath = Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), "encore.txt");
            try
            {
                XmlWriterSettings ws = new XmlWriterSettings();
                ws.Indent = true;
                ws.Encoding = new UTF8Encoding(true);
                MemoryStream xmlBytes = new MemoryStream();
                using (XmlWriter xmlOut = XmlWriter.Create(xmlBytes, ws))
                {
                    xmlOut.WriteStartElement("encore");
                    xmlOut.WriteAttributeString("ver", "1.0");
                    foreach (KeyValuePair<string, string> key in keyVal)
                    {
                        xmlOut.WriteElementString(key.Key, key.Value);
                    }
                    xmlOut.WriteEndElement();
                    // The XML is flushed and handed to the communicator inside the using block, so
                    // the buffer holds the complete document before it is written.
                    xmlOut.Flush();
                    status = _hardwareCommunicator.WriteFile(_device, encoreFilePath, xmlBytes.ToArray());
                }
            }
            catch
            {
                status = false;
            }
            return status;
        }

        /// <summary>
        /// Probes Clear0, Clear1 and so on, and returns the first name not already taken. For
        /// example, if Clear0 and Clear1 exist, the result is Clear2.
        /// </summary>
        private string GetClearedSNDirName()
        {
            string clearSNDirName = string.Empty;
            int sn = 0;
            while (_hardwareCommunicator.DoesDirectoryExist(_device, Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), string.Format("Clear{0}", sn))))
            {
                sn++;
            }
            clearSNDirName = string.Format("Clear{0}", sn);
            return clearSNDirName;
        }

        /// <summary>
        /// A folder that already exists counts as Success, so repeated initialization is harmless.
        /// </summary>
        private MediaControllerStatus InitializeSDCard(string devDir)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            try
            {
                if (IsReadOnly())
                {
                    status = MediaControllerStatus.MediaWriteProtected;
                }
                else
                {
                    if (_hardwareCommunicator.DoesDirectoryExist(_device, devDir))
                    {
                        status = MediaControllerStatus.Success;
                    }
                    else
                    {
                        bool res = _hardwareCommunicator.CreateDirectory(_device, devDir);
                        if (res)
                        {
                            status = MediaControllerStatus.Success;
                        }
                        else
                        {
                            status = MediaControllerStatus.SdReaderFail;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("An error occured during the initialization of the media.", ex, GetType());
            }
            return status;
        }

        /// <summary>
        /// Removes the folder only when it has no files or subfolders; a non-empty folder gives
        /// SdReaderFail and is left untouched. A missing folder counts as Success.
        /// </summary>
        private MediaControllerStatus UninitializeSDCard(string devDir)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            try
            {
                if (IsReadOnly())
                {
                    status = MediaControllerStatus.MediaWriteProtected;
                }
                else if (_hardwareCommunicator.DoesDirectoryExist(_device, devDir))
                {
                    string[] files = _hardwareCommunicator.ListFiles(_device, devDir);
                    string[] dirs = _hardwareCommunicator.ListDirectories(_device, devDir);
                    if ((files != null && files.Length > 0)
                        || (dirs != null && dirs.Length > 0))
                    {
                        status = MediaControllerStatus.SdReaderFail;
                    }
                    else
                    {
                        bool res = _hardwareCommunicator.DeleteDirectory(_device, devDir);
                        if (res)
                        {
                            status = MediaControllerStatus.Success;
                        }
                        else
                        {
                            status = MediaControllerStatus.SdReaderFail;
                        }
                    }
                }
                else
                {
                    status = MediaControllerStatus.Success;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.SdReaderFail;
                MediaControllerLogger.LogError("An error occurred during the uninitialization of the media.", ex, GetType());
            }
            return status;
        }

        private bool MarkErrorLogs(string deviceSN)
        {
            bool status = false;
            try
            {
                string systemLogsDirPath = Path.Combine(Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), deviceSN), DEVICE_EQUIPMENT_FOLDER);
                if (_hardwareCommunicator.DoesDirectoryExist(_device, systemLogsDirPath))
                {
                    string[] errLogFiles = _hardwareCommunicator.ListFiles(_device, systemLogsDirPath, GetLogIDFileFilter(PacketLogID.Error));
                    foreach (string errLogFile in errLogFiles)
                    {
                        _hardwareCommunicator.MoveFile(_device, errLogFile, errLogFile + ".uploaded");
                    }
                }
                status = true;
            }
            catch
            {
                status = false;
            }
            return status;
        }

        private static string ExtractSessionPdir(string logFileName)
        {
            string filePath = Path.GetDirectoryName(logFileName);
            string[] dirs = filePath.Split(Path.DirectorySeparatorChar);
            if (dirs.Length > 0)
            {
                return dirs[dirs.Length - 1];
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes an empty probe file named rotest.tmp at the device root, joined by concatenation,
        /// and deletes it again. A failed write means read-only. Exceptions are rethrown, so the
        /// callers' own catch blocks turn them into SdReaderFail.
        /// </summary>
        private bool IsReadOnly()
        {
            string testFilePath = string.Format("{0}rotest.tmp", _device.Name);
            bool status = false;
            try
            {
                status = _hardwareCommunicator.WriteFile(_device, testFilePath, new byte[0]);
                if (status)
                {
                    _hardwareCommunicator.DeleteFile(_device, testFilePath);
                }
            }
            catch
            {
                throw;
            }
            return (!status);
        }

        /// <summary>
        /// A missing file, a parse error part-way through, and a full read all return Success.
        /// After an error, the dictionary holds whatever was read before it. The root element is
        /// skipped, and every other element is stored by name. A repeated element name makes Add
        /// throw, which ends reading early.
        /// </summary>
        private MediaControllerStatus ReadEncoreFile(out Dictionary<string, string> encoreSettings)
        {
            MediaControllerStatus status = MediaControllerStatus.SdReaderFail;
            encoreSettings = new Dictionary<string, string>();
            string encoreFilePath = Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), "encore.txt");

            if (_hardwareCommunicator.DoesFileExist(_device, encoreFilePath))
            {
                byte[] encoreFileData = _hardwareCommunicator.ReadFile(_device, encoreFilePath);
                try
                {
                    StreamReader sr = new StreamReader(new MemoryStream(encoreFileData));
                    using (XmlReader reader = XmlReader.Create(sr))
                    {
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                if (reader.IsStartElement()
                                    && reader.Name == "encore")
                                {
                                    string version = reader.GetAttribute("ver");
                                }
                                else
                                {
                                    encoreSettings.Add(reader.Name, reader.ReadString());
                                }
                            }
                        }
                    }
                    status = MediaControllerStatus.Success;
                }
                catch
                {
                    status = MediaControllerStatus.Success;
                }
            }
            else
            {
                status = MediaControllerStatus.Success;
            }
            return status;
        }

        private string GetLastDeviceProperty(MCDevicePropertyNames key)
        {
            return GetProperty(key, GetLastDeviceIdentifier());
        }

        /// <summary>
        /// Re-reads and fully validates the properties file on each call. Any failure, or a key
        /// that is missing, gives an empty string rather than null.
        /// </summary>
        private string GetProperty(MCDevicePropertyNames key, string deviceIdentifier)
        {
            string propVal = string.Empty;
            Dictionary<MCDevicePropertyNames, string> properties;
            if (ValidateAndParsePropertiesFile(deviceIdentifier, out properties)
                && properties.ContainsKey(key))
            {
                propVal = properties[key];
            }
            return propVal;
        }

        /// <summary>
        /// Events are raised only when the polled status changes, and only for a change to ready or
        /// to unplugged. Other statuses update the cached field silently. The handlers run on this
        /// background thread.
        /// </summary>
        private void CheckMediaStatus()
        {
            DeviceStatus localStatus = DeviceStatus.MediaStatusUnknown;
            while (_isRunning)
            {
                localStatus = _hardwareCommunicator.GetMediaStatus(_device);
                if (_deviceStatus != localStatus)
                {
                    _deviceStatus = localStatus;
                    switch (_deviceStatus)
                    {
                        case DeviceStatus.DeviceIsReady:
                            CardInsertedUpdate(this, new ReaderEventArgs(Name));
                            break;
                        case DeviceStatus.DeviceIsUnPlugged:
                            CardRemovedUpdate(this, new ReaderEventArgs(Name));
                            break;
                        default:
                            break;
                    }
                }
                Thread.Sleep(MEDIA_POLLING_INTERVAL);
            }
        }

        /// <summary>
        /// A missing setting file gives Success with null data. VerifyDataDelivery treats that null
        /// as a failure.
        /// </summary>
        private MediaControllerStatus ReadDeviceSettingFile(int configID, out byte[] fileData)
        {
            fileData = null;
            try
            {
                string filePath;
                if (TryFindSettingFile(configID, out filePath))
                {
                    fileData = _hardwareCommunicator.ReadFile(_device, filePath);
                }
            }
            catch (Exception ex)
            {
                MediaControllerLogger.LogError("An error occurred during reading the setting.", ex, GetType());
                return MediaControllerStatus.SdReaderFail;
            }
            return MediaControllerStatus.Success;
        }

        /// <summary>
        /// Example: "0x3A" gives 58, a defined value. "0x39" gives 57, which is not defined, so it
        /// is logged and Invalid is returned. A missing property returns Invalid without logging.
        /// </summary>
        private SupportedProductType GetProductType(string deviceIdentifier)
        {
            var productType = SupportedProductType.Invalid;
            
            int rawProductType = -1;
            var strProductType = GetProperty(MCDevicePropertyNames.ProductType, deviceIdentifier);
            if (!string.IsNullOrEmpty(strProductType))
            {
                if (!TryParseHex(strProductType, out rawProductType))
                {
                    rawProductType = -1;
                    MediaControllerLogger.LogError("Could not convert hexadecimal product type to decimal : " + strProductType, null, GetType());
                }

                if (Enum.IsDefined(typeof(SupportedProductType), rawProductType))
                {
                    productType = (SupportedProductType)rawProductType;
                }
                else
                {
                    MediaControllerLogger.LogError("Could not find Product type. Product Type is  : " + strProductType, null, GetType());
                }
            }

            return productType;
        }

        private bool IsDeviceIdentifierValid(string deviceIdentifier)
        {
            Dictionary<MCDevicePropertyNames, string> validatedProperties;
            return ValidateAndParsePropertiesFile(deviceIdentifier, out validatedProperties);
        }
        
        /// <summary>
        /// Returns the trimmed UTF-8 text of last.txt, or an empty string when the file does not
        /// exist. The file's location follows _isBasicData.
        /// </summary>
        private string GetLastDeviceIdentifier()
        {
            string devName = string.Empty;
            string lastFilePath = string.Empty;

            if (_isBasicData)
            {
                lastFilePath = System.IO.Path.Combine(Location, LAST_TXT_FILENAME);
            }
            else
            {
                lastFilePath = System.IO.Path.Combine(Path.Combine(Location, DEVICE_ROOT_FOLDER), LAST_TXT_FILENAME);
            }

            if (_hardwareCommunicator.DoesFileExist(_device, lastFilePath))
            {
                byte[] fileContent = _hardwareCommunicator.ReadFile(_device, lastFilePath);
                string tempFileContent = System.Text.Encoding.UTF8.GetString(fileContent, 0, fileContent.Length);
                devName = tempFileContent.Trim();
            }
            return devName;
        }

        private SupportedCardFormatVersion GetCardFormatVersion(string deviceIdentifier)
        {
            // Because GetProperty gives an empty string for a file that fails validation, such a
            // device reads as version zero here.
            return ParseCardFormatVersion(GetProperty(MCDevicePropertyNames.CardFormat, deviceIdentifier));
        }

        /// <summary>
        /// Examples: "" becomes "0" and so VersionZero, "4" gives VersionTwo, and "3" or "abc"
        /// gives Invalid after logging.
        /// </summary>
        private SupportedCardFormatVersion ParseCardFormatVersion(string formatVersion)
        {
            var cardVersion = SupportedCardFormatVersion.Invalid;

            int cardVal = -1;
            if(formatVersion == string.Empty)
            {
                formatVersion = "0";
            }

            if (int.TryParse(formatVersion, out cardVal))
            {
                if (cardVal == (int)SupportedCardFormatVersion.VersionFour)
                {
                    cardVal = (int)SupportedCardFormatVersion.VersionTwo;
                }
                if (Enum.IsDefined(typeof(SupportedCardFormatVersion), cardVal))
                {
                    cardVersion = (SupportedCardFormatVersion)cardVal;
                }
                else
                {
                    MediaControllerLogger.LogError("Could not find reported format version in Supported Enum. Format Version is  : " + formatVersion, null, GetType());
                }
            }
            else
            {
                MediaControllerLogger.LogError("Unable to parse format version  : " + formatVersion, null, GetType());
            }

            return cardVersion;
        }

        /// <summary>
        /// The 0x prefix is optional, so "0x1F" and "1F" both give 31. "0x" is not stripped because
        /// its length is 2, so it fails to parse. Empty input returns false without logging.
        /// </summary>
        private bool TryParseHex(string hexNumber, out int convertedHexVal)
        {
            bool result = false;
            convertedHexVal = 0;
            try
            {
                if (string.IsNullOrEmpty(hexNumber))
                {
                    return result;
                }

                if (hexNumber.Length > 2)
                {
                    if (hexNumber.StartsWith("0x") || hexNumber.StartsWith("0X"))
                    {
                        hexNumber = hexNumber.Substring(2);
                    }
                }

                if(int.TryParse(hexNumber, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out convertedHexVal))
                {
                    result = true;
                }
                else
                {
                    result = false;
                    convertedHexVal = 0;
                }
            }
            catch(Exception ex)
            {
                result = false;
                convertedHexVal = 0;
                MediaControllerLogger.LogError("Unable to convert number into hexadecimal  : " + hexNumber, ex, GetType());
            }

            return result;
        }

        /// <summary>
        /// Creates the target folder when needed, copies files with overwrite enabled, then
        /// recurses into each subfolder so the whole tree is reproduced.
        /// </summary>
        private void CopyContents(DirectoryInfo sourcePath, DirectoryInfo targetPath)
        {
            if (!targetPath.Exists)
            {
                targetPath.Create();
            }

            foreach (string filePath in _hardwareCommunicator.ListFiles(_device, sourcePath.FullName))
            {
                FileInfo file = new FileInfo(filePath);
                file.CopyTo(Path.Combine(targetPath.FullName, file.Name), true);
            }

            foreach (string dirPath in _hardwareCommunicator.ListDirectories(_device, sourcePath.FullName))
            {
                var directory = new DirectoryInfo(dirPath);
                var subTargetDir = new DirectoryInfo(Path.Combine(targetPath.FullName, directory.Name));

                CopyContents(directory, subTargetDir);
            }
        }
        #endregion Private Methods
    }
}
