namespace Encore.MediaController.Common
{
    /// <summary>
    /// The kinds of setting that can be written to a card.
    /// </summary>
    public enum MediaControllerSettingType
    {
        FlexLibrarySetting,
        FlexSetScreenSetting,
        FlexScheduleSetting,
        ClimateControlSetting,
        SmartStartSetting,
        ID4Setting,
        PatientIDSetting,
    }
}
