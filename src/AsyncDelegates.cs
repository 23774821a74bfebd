using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using Encore.MediaController.Common;

namespace Encore.MediaController
{
    /// <summary>
    /// Calls a standard Delegate method asynchronously
    /// </summary>
    /// <param name="del">The generic Delegate to call (method to call by reflection)</param>
    /// <param name="args">arguments from the method needed to run the method. the args parameter represents the arguments to the method call.
    ///                     These values will be passed to the method that is represented by "del." The number and type of the arguments have to correspond 
    ///                     with the number and type of the arguments to the method.
    /// </param>
    public delegate void AsyncFire(System.Delegate del, object[] args);

    /// <summary>
    /// Reads logs asynchronously in a delegate method call (calls another method asynchronously by reflection), for reading the last log (read the last log on the device)
    /// </summary>
    /// <param name="mediaID">the card ID (connectivity card ID)</param>
    /// <param name="logTypeToRead">the log type (MC0, MC1)</param>
    /// <param name="latestAppSessionIDSync">the latest application session ID</param>
    /// <returns>MediaControllerStatus</returns>
    /// <param name="logContainer">the log container. Use this object to get the log events</param>
    public delegate MediaControllerStatus AsyncLastDeviceReadLogCaller(int mediaID, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync,
                                                                       out LogContainer logContainer);


    /// <summary>
    /// Reads logs asynchronously in a delegate method call (calls another method asynchronously by reflection)
    /// </summary>
    /// <param name="mediaID">the media ID</param>
    /// <param name="deviceSN">the device serial number</param>
    /// <param name="logTypeToRead">the log type to read e.g. MC0, MC1</param>
    /// <param name="latestAppSessionIDSync">the latest application session ID</param>
    /// <returns>MediaControllerStatus</returns>
    /// <param name="logContainer">the log container</param>
    public delegate MediaControllerStatus AsyncReadLogCaller(int mediaID, string deviceSN,
                                                             MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync,
                                                             out LogContainer logContainer);
}
