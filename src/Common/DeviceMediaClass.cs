namespace Encore.MediaController.Common
{
    /// <summary>
    /// The root folder layout that a card is initialized with.
    /// </summary>
    public enum DeviceMediaClass
    {
        P_SeriesSDCard,
        TrilogySDCard,
    }
}
