namespace Encore.MediaController.Common
{
    /// <summary>
    /// How a reader reaches its card.
    /// </summary>
    public enum MCTransportTypes
    {
        SCSI,
        SD_FILE_SYSTEM,
        RemoveableStorage,
    }
}
