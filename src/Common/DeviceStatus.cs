namespace Encore.MediaController.Common
{
    /// <summary>
    /// The state of the card in a reader, as the communicator reports it.
    /// </summary>
    public enum DeviceStatus
    {
        MediaStatusUnknown,
        DeviceIsReady,
        DeviceIsUnPlugged,
    }
}
