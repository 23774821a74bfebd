namespace Encore.MediaController.Common
{
    /// <summary>
    /// The kinds of log that a reader can read from a card.
    /// </summary>
    public enum MediaControllerLogType
    {
        PrescriptionDataCompliance,
        ErrorLogData,
        DeviceLogData,
        AllLogs,
    }
}
