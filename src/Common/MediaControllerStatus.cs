namespace Encore.MediaController.Common
{
    /// <summary>
    /// The result of every call that the media controller and its readers answer.
    /// </summary>
    public enum MediaControllerStatus
    {
        Success,
        GeneralFailure,
        CARD_NOT_PRESENT,
        DEVICE_NOT_PRESENT,
        DEVICE_ID_NOT_FOUND,
        SdReaderFail,
        SdReaderInvalidDeviceIdentifier,
        SpecifiedDeviceNotFound,
        MediaWriteProtected,
        MediaNotPresent,
        FatalError,
    }
}
