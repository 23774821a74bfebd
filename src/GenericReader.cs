using System;
using System.ComponentModel;
using Encore.MediaController.Common;

namespace Encore.MediaController
{
    /// <summary>
    /// CardEventDelegate method, for reporting the status of the card reading activities (Done reading event:
    /// done reading all cards on device, Removed event: the device gets removed, the connected device gets disconnected during the operation, etc)
    /// </summary>
    /// <param name="sender">the sender object (card reader object)</param>
    /// <param name="e">Container for event data</param>
    public delegate void CardEventDelegate(GenericReader sender, ReaderEventArgs e);

    /// <summary>
    /// Method for reporting what's going on about reading (done reading after each reading or delegate event),
    /// this method used for GUI update for the reading on a GUI thread
    /// </summary>
    /// <param name="sender">the sender object (card reader object)</param>
    /// <param name="e">Read Done event argument</param>
    public delegate void ReaderDoneReadingDelegate(GenericReader sender, ReadDoneEventArgs e);

    /// <summary>
    /// Method for reporting the status of reading, this method used for GUI update on a GUI thread
    /// </summary>
    /// <param name="sender">the sender object (card reader object)</param>
    /// <param name="e">Reader Progress event argument</param>
    public delegate void ReaderProgressDelegate(GenericReader sender, ReaderProgressEventArgs e);
}
