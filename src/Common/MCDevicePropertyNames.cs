/*
 * Names, inside the library, the values that a card's properties file can hold; MCProperty links
 * each one to a file key and a value type.
 */
namespace Encore.MediaController.Common
{
    /// <summary>
    /// The device properties that a properties file on the card can hold.
    /// </summary>
    public enum MCDevicePropertyNames
    {
        /// <summary>
        /// Values follow declaration order from 0, so inserting or reordering members renumbers the
        /// ones after the change wherever values are kept as numbers.
        /// </summary>
        CardFormat,
        SerialNumber,
        ModelNumber,
        ProductType,
        DataFormat,
        DataFormatVersion,
        Family,
        FamilyVersion,
        SoftwareVersion,
        FirstDate,
        LastDate,
        PatientFolderNum,
        PatientFileNum,
        EquipFileNum,
        ValidCheck,
        TotalAutoTrialDays,
        AutoTrialRxDaysIssued,
        AutoTrialRxDaysUsed,
        MinimumTherapyHoursAchieved,
        ContinuousTherapyHoursAchieved,
        IsInAutoTrialMode,
        IsInAutoCheckMode,
        BiLevelTrialExpiration,
        AutoBiLevelTrialCapable,
        BiLevelTrialCapable,
        AutoTrialCapable,
        AutoCheckCapable,
        GPAPCapable,
        SessionIDOffset,
        IsInBiLevelTrialMode,
        IsInAutoBiLevelTrialMode,
    }
}
