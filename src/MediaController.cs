using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading;


using Encore.MediaController.Common;
using Encore.MediaController.HardwareLogic;

namespace Encore.MediaController
{
    public class MediaController : IMediaController, IDisposable
    {

        #region Members
        /// <summary>
        /// The interval between reader scans, in milliseconds: 10 * 1000 gives 10 seconds.
        /// </summary>
        private const int CHECK_FOR_READERS_INTERVAL = 10 * 1000;

        /// <summary>
        /// Set by the constructor before the polling thread starts and cleared by Dispose to end the loop.
        /// </summary>
        private volatile bool isActive = false;
        /// <summary>
        /// The list of readers found while browsing.  
        /// </summary>
        private Dictionary<DeviceDescriptor, GenericReader> riReadersList;
        /// <summary>
        /// Guards riReadersList during scans, lookups and enumeration.
        /// </summary>
        private readonly object readerListLock = new object();
        /// <summary>
        /// CMashHardwareCommunicator object that contains the list of readers found while browsing.
        /// We need this reader for WhatDevicesHaveWrittenToMedia and Hardware Info commands.
        /// </summary>
        private readonly IMediaControllerCommunicator _hardwareCommunicator;

        readonly IMediaControllerLogger _logger;

        #endregion

        #region Events


        /// <summary>
        /// This event is fired whenever a card is inserted into a reader
        /// </summary>
        public event CardEventDelegate CardInserted;

        /// <summary>
        /// This event is fired whenever a card is removed from a reader
        /// </summary>
        public event CardEventDelegate CardRemoved;

        /// <summary>
        /// This event is fired whenever a reader has responded to a command to fetch information about it.
        /// </summary>
        public event ReaderProgressDelegate ReaderProgress;


        /// <summary>
        /// This event is fired whenever the list of readers changes.
        /// </summary>
        public event EventHandler ReadersUpdated;


        /// <summary>
        /// This event is fired when a reader is finished processing of a given task
        /// </summary>
        public event ReaderDoneReadingDelegate ReaderDoneReading;

        #endregion

        #region singleton

        private static MediaController instance = null;
        private static readonly object padlock = new object();

        /// <summary>
        /// Returns the process-wide controller, creating it on first call under padlock so that two
        /// threads cannot both construct one. Construction starts the polling thread.
        /// </summary>
        public static MediaController Factory()
        {
            lock (padlock)
            {
                if (instance == null)
                {
                    instance = new MediaController();
                }
                return instance;
            }
        }

        #endregion

        /// <summary>
        /// The first scan runs synchronously, so readers already attached are listed as soon as
        /// Factory returns. Polling then continues on a background loop.
        /// </summary>
        private MediaController()
        {

            riReadersList = new Dictionary<DeviceDescriptor, GenericReader>();

            _hardwareCommunicator = DirectCommunicator.GetInstance();

            //Turn the logger on
            _logger = StandardLogger.GetInstance();

            // A failure in the first scan is only logged. The polling thread still starts and
            // retries after the interval.
            try
            {
                CheckForReadersOnce();
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception encountered while updating reader list", ex, GetType());
            }

            //Look for readers
            isActive = true;
            Thread findReaderThread = new Thread(CheckForReaders);
            // The thread is not marked as a background thread, so it keeps the process alive until
            // Dispose ends the loop.
            findReaderThread.Start();


        }

        #region Private helper methods

        /// <summary>
        /// Linear search by the random reader ID. Returns null when no reader matches, which
        /// callers report as DEVICE_NOT_PRESENT.
        /// </summary>
        private GenericReader GetReader(int mediaID)
        {
            GenericReader ret = null;
            lock (readerListLock)
            {
                foreach (GenericReader reader in riReadersList.Values)
                {
                    if (reader.ReaderID == mediaID)
                    {
                        ret = reader;
                        break;
                    }
                }
            }

            return ret;
        }

        #endregion

        /// <summary>
        /// Private method to invoke from the ReadLog callback.
        /// It establishes all parameters necessary for publishing a ReaderDoneReading event.
        /// </summary>
        /// <param name="result"></param>
        private void ReadLogResults(IAsyncResult result)
        {
            // Retrieve the delegate.
            AsyncResult looseResult = (AsyncResult)result;
            AsyncReadLogCaller caller = (AsyncReadLogCaller)looseResult.AsyncDelegate;

            LogContainer resultLog;

            // EndInvoke is the only way to get the out LogContainer of the async call. ReadLog
            // always sets a container, even when it fails, so resultLog is never null here.
            MediaControllerStatus readStatus = caller.EndInvoke(out resultLog, result);
            ReadDoneEventArgs args = null;

            // The reader may have been removed since the read started. In that case the event
            // still fires, with an empty reader name and a null sender.
            GenericReader reader = GetReader(resultLog.MediaID);
            if (reader != null)
            {
                args = new ReadDoneEventArgs(reader.Name);
            }
            else
            {
                args = new ReadDoneEventArgs(string.Empty);
            }
            args.LogData = resultLog;
            args.ReadStatus = readStatus;

            DoneReadingEvent(reader, args);
        }

        /// <summary>
        /// Private method to invoke from the ReadLog callback.
        /// It establishes all parameters necessary for publishing a ReaderDoneReading event.
        /// </summary>
        /// <param name="result"></param>
        private void ReadLastDeviceLogResults(IAsyncResult result)
        {
            // Retrieve the delegate.
            AsyncResult looseResult = (AsyncResult)result;
            AsyncLastDeviceReadLogCaller caller = (AsyncLastDeviceReadLogCaller)looseResult.AsyncDelegate;

            LogContainer resultLog;

            MediaControllerStatus readStatus = caller.EndInvoke(out resultLog, result);
            ReadDoneEventArgs args = null;

            // The reader may have been removed since the read started. In that case the event
            // still fires, with an empty reader name and a null sender.
            GenericReader reader = GetReader(resultLog.MediaID);
            if (reader != null)
            {
                args = new ReadDoneEventArgs(reader.Name);
            }
            else
            {
                args = new ReadDoneEventArgs(string.Empty);
            }
            args.LogData = resultLog;
            args.ReadStatus = readStatus;

            DoneReadingEvent(reader, args);
        }

        #region Async Look for readers

        /// <summary>
        /// Runs on a dedicated foreground thread. It rescans every CHECK_FOR_READERS_INTERVAL until
        /// Dispose clears isActive, and exceptions are logged so that one failed scan does not end
        /// polling.
        /// </summary>
        void CheckForReaders()
        {
            while (isActive)
            {
                try
                {
                    CheckForReadersOnce();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Exception encountered while updating reader list", ex, GetType());
                }
                Thread.Sleep(CHECK_FOR_READERS_INTERVAL);
            }
        }

        /// <summary>
        /// This function performs the core functionality of checking the connected hardware for devices
        /// we can read from
        /// </summary>
        private void CheckForReadersOnce()
        {
            bool updateUI = false;

            //Look for reader additions and deletions in this list
            List<DeviceDescriptor> newReaderList = new List<DeviceDescriptor>();
            List<DeviceDescriptor> removedReaderList = new List<DeviceDescriptor>();

            // Get a list of all the new readers
            newReaderList.AddRange(_hardwareCommunicator.GetConnectedDevices());

            //Grab the lock so no one can read or write to the list at the same time
            lock (readerListLock)
            {
                // Get a list of all the readers that need to be removed
                foreach (var alreadyKnownDevice in riReadersList.Keys)
                {
                    // Removal relies on DeviceDescriptor equality, as used by List.Contains and
                    // the dictionary keys. A descriptor that compares unequal across polls would
                    // be removed and re-added on every pass.
                    if (!newReaderList.Contains(alreadyKnownDevice))
                    {
                        // Removals are collected first and applied in a second loop, because
                        // removing from the dictionary while enumerating its Keys would throw.
                        removedReaderList.Add(alreadyKnownDevice);
                        updateUI = true;
                    }
                }
                //Now remove the readers that need to be removed
                foreach (var removedReader in removedReaderList)
                {
                    // The reader is disposed before it is removed, while the dictionary still
                    // holds the only reference to it.
                    riReadersList[removedReader].Dispose();
                    riReadersList.Remove(removedReader);
                }

                // Create an instance of the new readers and add them to our list
                foreach (var newPotentialReader in newReaderList)
                {
                    GenericReader newReader = null;
                    //Only add a reader if we haven't met up with it yet
                    if (!string.IsNullOrEmpty(newPotentialReader.Name) && !riReadersList.ContainsKey(newPotentialReader))
                    {
                        // Determine whether we can complete a call to create a new reader
                        if (newPotentialReader.DeviceType == MCTransportTypes.SCSI)
                        {
                            newReader = SCReader.Factory(newPotentialReader);
                        }
                        else if (newPotentialReader.DeviceType == MCTransportTypes.SD_FILE_SYSTEM)
                        {
                            newReader = SDReader.Factory(newPotentialReader);
                        }
                        else
                        {
                            //unsupported transport type
                            continue;
                        }

                        // The list is flagged as changed even if the factory returns null. In that
                        // case the event fires but no reader is added, and the same descriptor is
                        // retried on the next poll.
                        updateUI = true;

                        // Subscribe to the readers progress event and add it to the list
                        if (newReader != null)
                        {
                            newReader.ProgressEvent += new ReaderProgressDelegate(ProgressEvent);
                            newReader.CardInsertedEvent += new CardEventDelegate(CardInsertedEvent);
                            newReader.CardRemovedEvent += new CardEventDelegate(CardRemovedEvent);
                            newReader.ReaderDoneReadingEvent += new ReaderDoneReadingDelegate(DoneReadingEvent);

                            // The ID is assigned while the lock is held, so the uniqueness check
                            // in GetUniqueReaderID sees every reader added so far.
                            newReader.ReaderID = GetUniqueReaderID();
                            riReadersList.Add(newPotentialReader, newReader);
                        }
                    }
                }
            }

            //Tell the UI that the list changed
            if (updateUI)
            {
                // The event is raised outside the lock. Handlers run asynchronously on pool
                // threads in any case, and a handler that calls back into
                // WhatMediaReadersArePresent will not contend with this pass.
                ReadersUpdatedEvent(this, new EventArgs());
            }
        }

        /// <summary>
        /// Draws random IDs across the full int range and retries until none of the current readers
        /// has the ID. Public calls use this ID as mediaID, so IDs are not stable across a reader
        /// being unplugged and replugged.
        /// </summary>
        private int GetUniqueReaderID()
        {
            GenericReader reader = null;
            int id = 0;
            do
            {
                // The seed is taken from the clock's ticks, truncated to int, and a new generator
                // is built for each attempt.
                Random rand = new Random((int)DateTime.Now.Ticks);
                // Next's upper bound is exclusive, so Int32.MaxValue itself is never returned.
                id = rand.Next(Int32.MinValue, Int32.MaxValue);
                reader = GetReader(id);
            } while (reader != null);

            return id;

        }
        #endregion

        #region Fire Delegates

        // WARNING: Changing any section in this region could cause crashes in the applications
        //          trying to use this DLL.

        // Check to see if an invoke is necessary.  This code is from
        // http://www.codeproject.com/KB/cs/EventThreadSafeInvoke.aspx
        private static void InvokeDelegate(Delegate del, object[] args)
        {
            // If the subscriber is a control or another ISynchronizeInvoke target, the call is
            // marshalled onto its owning thread. Any other target runs directly on the pool
            // thread.
            ISynchronizeInvoke syncInvoke = del.Target as ISynchronizeInvoke;

            // Check if invoking is required
            if (syncInvoke != null && syncInvoke.InvokeRequired)
            {
                try
                {
                    // Invoke blocks this pool thread until the target's thread has run the
                    // handler. ObjectDisposedException is ignored so that a handler whose window
                    // has closed does not fault the pool thread.
                    syncInvoke.Invoke(del, args);
                }
                catch (ObjectDisposedException) { }
                return;
            }

            // invoke not required
            try
            {
                // Any exception from a direct handler call is dropped, so one subscriber's fault
                // never reaches the library or the other subscribers.
                del.DynamicInvoke(args);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Code goes through and asynchronously calls the InvokeDelegate function
        /// for each subscribed event using .NET 3.5's ThreadPool implementation
        /// </summary>
        /// <param name="del">Delegate to fire events of</param>
        /// <param name="args">Arguements to pass to those events</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void UnsafeFireAsync(Delegate del, params object[] args)
        {
            if (del == null)
            {
                return;
            }

            // Each subscriber is queued separately, so one slow or failing handler cannot hold up
            // or break delivery to the others. The order in which handlers run is therefore not
            // fixed.
            Delegate[] eventSubscribers = del.GetInvocationList();
            AsyncFire deleg = new AsyncFire(InvokeDelegate);
            // The callback closes the wait handle of each async call once it finishes, because
            // nothing else ever waits on it or ends the call.
            AsyncCallback callback = delegate(IAsyncResult asyncResult)
            {
                asyncResult.AsyncWaitHandle.Close();
            };

            foreach (Delegate del2 in eventSubscribers)
            {
                // BeginInvoke on the delegate runs InvokeDelegate on a thread-pool thread, so
                // events never fire on the caller's thread, including the polling thread that
                // holds no lock at this point.
                deleg.BeginInvoke(del2, args, callback, null);
            }
        }

        private void CardInsertedEvent(GenericReader sender, ReaderEventArgs e)
        {
            if (CardInserted != null)
            {
                UnsafeFireAsync(CardInserted, sender, e);
            }
        }

        private void CardRemovedEvent(GenericReader sender, ReaderEventArgs e)
        {
            if (CardRemoved != null)
            {
                UnsafeFireAsync(CardRemoved, sender, e);
            }
        }

        private void ProgressEvent(GenericReader sender, ReaderProgressEventArgs e)
        {
            if (ReaderProgress != null)
            {
                UnsafeFireAsync(ReaderProgress, sender, e);
            }
        }

        private void ReadersUpdatedEvent(object obj, EventArgs e)
        {
            if (ReadersUpdated != null)
            {
                UnsafeFireAsync(ReadersUpdated, obj, e);
            }
        }

        private void DoneReadingEvent(GenericReader sender, ReadDoneEventArgs e)
        {
            if (ReaderDoneReading != null)
            {
                UnsafeFireAsync(ReaderDoneReading, sender, e);
            }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// This function asks the reader identified by the passed in string for a list
        /// of all devices that wrote to this reader
        /// </summary>
        /// <param name="mediaID"></param>
        /// <param name="deviceIdentifiers">a list of all devices that wrote to this media.  This should be a popoulated
        /// list with default values on first lookup and an updated value after a call to 
        /// ReadLog
        /// </param>
        /// <returns>Default values with an accessor warning come back in the identifier
        /// if there is no card present to check.  Device identifiers will simply be overwritten
        /// class is instantiated.  This function will return values that are usable for
        /// the 
        /// </returns>
        public MediaControllerStatus WhatDevicesHaveWrittenToMedia(int mediaID, out List<string> deviceIdentifiers)
        {
            MediaControllerStatus ret = MediaControllerStatus.GeneralFailure;
            // The out list is always non-null, even on failure, because it is assigned before
            // anything can throw.
            deviceIdentifiers = new List<string>();

            try
            {
                GenericReader reader = GetReader(mediaID);

                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        ret = reader.ReadDeviceIdentifiers(out deviceIdentifiers);
                    }
                    else
                    {
                        ret = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    ret = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                ret = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing WhatDevicesHaveWrittenToMedia", ex, GetType());
            }


            return ret;
        }

        /// <summary>
        /// This function passes back a list of MediaDesciptors that belong to each present media cards.  The lists
        /// passed in are be never be null, but always be zero size.
        /// </summary>
        /// <param name="medias">a non-null list of readers</param>
        /// <returns></returns>
        public MediaControllerStatus WhatMediaReadersArePresent(out List<MediaDescriptor> medias)
        {
            MediaControllerStatus ret = MediaControllerStatus.GeneralFailure;
            medias = new List<MediaDescriptor>();
            //Grab the lock so no one can read or write to the list at the same time
            lock (readerListLock)
            {
                try
                {
                    if (riReadersList.Count > 0)
                    {
                        foreach (GenericReader reader in riReadersList.Values)
                        {
                            medias.Add(reader.ToMediaDescriptor());
                        }

                        ret = MediaControllerStatus.Success;
                    }
                    else
                    {
                        ret = MediaControllerStatus.DEVICE_NOT_PRESENT;
                    }
                }
                catch (Exception ex)
                {
                    ret = MediaControllerStatus.GeneralFailure;
                    _logger.LogError("Exception encountered while executing WhatMediaReadersArePresent", ex, GetType());
                }
            }
            return ret;
        }

        /// <summary>
        /// This function asks the reader identified by the passed in string for a list
        /// of all logs that are present on the card and should be serviceable
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="logs"></param>
        /// <returns>The default values come back in the identifier
        /// if there is no card present or we are having a problem.</returns>
        public MediaControllerStatus WhatLogsArePresent(int mediaID, out List<MediaControllerLogType> logs)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            // Unlike most calls here, the out list stays null unless a card is present and the
            // read succeeds.
            logs = null;
            try
            {
                GenericReader reader = GetReader(mediaID);

                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        logs = reader.SupportedLogTypes;
                        status = MediaControllerStatus.Success;
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing WhatLogsArePresent", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// This function performs the blocking read of a log for the reader idenfitied by the passed in the string.
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="deviceIdentifier">unique string identifying the device</param>
        /// <param name="logTypeToRead">the log type we are trying to read</param>
        /// <param name="latestAppSessionIDSync">this variable is used when copying logs from the card.  Only MC files
        /// whose internal appSessionID is greater than this number will be read.  The idea is that the application want's
        /// all logs to remain in sync for requesting new logs.  The MC can contain old logs that are no longer
        /// relevant.</param>
        /// <param name="logContainer">the return log.
        /// The return type meanings are listed above.</param>
        /// <returns></returns>
        public MediaControllerStatus ReadLog(int mediaID, string deviceIdentifier, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync, out LogContainer logContainer)
        {
            // The container is created up front so that callers and the async callback always
            // receive a non-null LogContainer.
            logContainer = new LogContainer();

            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        if (deviceIdentifier == null || deviceIdentifier == String.Empty)
                        {
                            status = MediaControllerStatus.DEVICE_ID_NOT_FOUND;
                        }
                        else
                        {
                            status = reader.ReadLog(deviceIdentifier, logTypeToRead, latestAppSessionIDSync, out logContainer);
                        }

                        // MediaID and LogType are stamped after the reader call, because the
                        // reader replaces the container and the async callback relies on MediaID
                        // to find the reader.
                        logContainer.MediaID = mediaID;
                        logContainer.LogType = logTypeToRead;
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing ReadLog", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// This function performs the blocking read of a log for a directly specified directory.
        /// This should be used to read logs off of a hard disk, and therefor requires a full path to the
        /// data folder, not just the drive letter.
        /// </summary>
        /// <param name="dataFolder">full path to the Data directory</param>
        /// <param name="deviceIdentifier">unique string identifying the device</param>
        /// <param name="logTypeToRead">the log type we are trying to read</param>
        /// <param name="latestAppSessionIDSync">this variable is used when copying logs from the card.  Only MC files
        /// whose internal appSessionID is greater than this number will be read.  The idea is that the application want's
        /// all logs to remain in sync for requesting new logs.  The MC can contain old logs that are no longer
        /// relevant.</param>
        /// <param name="logContainer">the return log.
        /// The return type meanings are listed above.</param>
        /// <returns>Success, FailureGeneral or FailureNoCardPresent</returns>
        public MediaControllerStatus ReadLog(string dataFolder, string deviceIdentifier, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync, out LogContainer logContainer, out string modelNumber, out string serialNumber, out string deviceFirmwareVersion)
        {
            logContainer = new LogContainer();
            modelNumber = string.Empty;
            serialNumber = string.Empty;
            deviceFirmwareVersion = string.Empty;

            // An empty or null identifier is rejected before any reader is built, and the out
            // strings stay empty.
            if (string.IsNullOrEmpty(deviceIdentifier))
            {
                return MediaControllerStatus.DEVICE_ID_NOT_FOUND;
            }
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = SDReader.Factory(new DeviceDescriptor() { Name = dataFolder, HasFileSystem = true, DeviceType = MCTransportTypes.SD_FILE_SYSTEM }, true);
                if (reader != null)
                {
                    modelNumber = reader.GetDeviceModelNumber(deviceIdentifier);
                    serialNumber = reader.GetDeviceSerialNumber(deviceIdentifier);
                    deviceFirmwareVersion = reader.GetDeviceFirmWareVersion(deviceIdentifier);
                    status = reader.ReadLog(deviceIdentifier, logTypeToRead, latestAppSessionIDSync, out logContainer);

                    // 0 marks a log that came from a folder rather than a polled reader. Because
                    // this is a synchronous call, 0 never reaches GetReader through the async
                    // callback.
                    logContainer.MediaID = 0;
                    logContainer.LogType = logTypeToRead;
                    reader.Dispose();
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing ReadLog", ex, GetType());
            }

            return status;

        }

        /// <summary>
        /// This function performs the blocking read of a log for the reader idenfitied by the passed in the string.
        /// This function is the same as ReadLog except that we don't care what device wrote to the card last.
        /// This call makes sense when we are doing an isolated log retrieval (just synching a given log at a time).
        /// If we are reading all 5 logs sequentially, it doesn't make sense to call this.
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="logTypeToRead">the log type we are trying to read</param>
        /// <param name="latestAppSessionIDSync">this variable is used when copying logs from the card.  Only MC files
        /// whose internal appSessionID is greater than this number will be read.  The idea is that the application want's
        /// all logs to remain in sync for requesting new logs.  The MC can contain old logs that are no longer
        /// relevant.</param>
        /// <param name="logContainer">the return log.
        /// The return type meanings are listed above.</param>
        /// <returns>Success, FailureGeneral, FailureNoCardPresent or FailureDeviceIDNotFound</returns>
        public MediaControllerStatus ReadLastDeviceLog(int mediaID, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync, out LogContainer logContainer)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            logContainer = new LogContainer();
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        //the blank string should cause the reader to do the appropriate thing
                        status = reader.ReadLog(string.Empty, logTypeToRead, latestAppSessionIDSync, out logContainer);

                        logContainer.MediaID = mediaID;
                        logContainer.LogType = logTypeToRead;
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing ReadLastDeviceLog", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// This function performs the Asynchronous read of a log for the reader identified by the passed in string.
        /// An event will raised when the logs are available.  I suggest using ReaderDoneReadingDelegate in the future.
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="deviceIdentifier">unique string identifying the device</param>
        /// <param name="logTypeToRead">the log type we are trying to read</param>
        /// <param name="latestAppSessionIDSync">this variable is used when copying logs from the card.  Only MC files
        /// whose internal appSessionID is greater than this number will be read.  The idea is that the application want's
        /// all logs to remain in sync for requesting new logs.  The MC can contain old logs that are no longer
        /// relevant.</param>
        public void ReadLogAsync(int mediaID, string deviceIdentifier, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync)
        {
            // The blocking ReadLog overload is wrapped in a delegate so that BeginInvoke runs it
            // on the thread pool. The result arrives only through the ReaderDoneReading event, via
            // ReadLogResults.
            AsyncReadLogCaller caller = new AsyncReadLogCaller(this.ReadLog);
            AsyncCallback callback = new AsyncCallback(this.ReadLogResults);

            // This local is only needed to satisfy the out parameter of BeginInvoke. The real
            // result is taken from EndInvoke inside the callback.
            LogContainer logContainer;

            caller.BeginInvoke(mediaID, deviceIdentifier, logTypeToRead, latestAppSessionIDSync, out logContainer, callback, null);
        }

        /// <summary>
        /// This function performs the Asynchronous read of a log for the reader identified by the passed in string.
        /// An event will raised when the logs are available.  I suggest using ReaderDoneReadingDelegate in the future.
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="logTypeToRead">the log type we are trying to read</param>
        /// <param name="latestAppSessionIDSync">this variable is used when copying logs from the card.  Only MC files
        /// whose internal appSessionID is greater than this number will be read.  The idea is that the application want's
        /// all logs to remain in sync for requesting new logs.  The MC can contain old logs that are no longer
        /// relevant.</param>
        public void ReadLastDeviceLogAsync(int mediaID, MediaControllerLogType logTypeToRead, uint latestAppSessionIDSync)
        {
            // The blocking ReadLastDeviceLog is wrapped in a delegate so that BeginInvoke runs it
            // on the thread pool. The result arrives only through the ReaderDoneReading event, via
            // ReadLastDeviceLogResults.
            AsyncLastDeviceReadLogCaller caller = new AsyncLastDeviceReadLogCaller(this.ReadLastDeviceLog);
            AsyncCallback callback = new AsyncCallback(this.ReadLastDeviceLogResults);

            // This local is only needed to satisfy the out parameter of BeginInvoke. The real
            // result comes from EndInvoke in the callback.
            LogContainer logContainer;

            caller.BeginInvoke(mediaID, logTypeToRead, latestAppSessionIDSync, out logContainer, callback, null);
        }

        /// <summary>
        /// This function copies a forensic data image from the media
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="deviceIdentifier">The unique key for the device whose 
        /// image we want</param>
        /// <param name="outputPath">the destination for the image</param>
        public MediaControllerStatus CopyImage(int mediaID, string deviceIdentifier, string outputPath)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        if (string.IsNullOrEmpty(deviceIdentifier))
                        {
                            status = MediaControllerStatus.DEVICE_ID_NOT_FOUND;
                        }
                        else
                        {
                            status = reader.CopyImage(deviceIdentifier, outputPath);
                        }
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing CoypLog", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// This function copies a forensic data image from the media for the last device that
        /// wrote to this media
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="outputPath">the destination for the image</param>
        public MediaControllerStatus CopyLastDeviceImage(int mediaID, string outputPath)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        // An empty identifier copies the image of the last device that wrote the
                        // card.
                        status = reader.CopyImage(string.Empty, outputPath);
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing CopyLastDeviceLog", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// Erases data for the device given by deviceSN. EraseLastUsedDevice passes an empty
        /// string, which targets the last device that wrote the card instead.
        /// </summary>
        public MediaControllerStatus Erase(int mediaID, string deviceSN)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        status = reader.Erase(deviceSN);
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing Erase", ex, GetType());
            }

            return status;
        }

        public MediaControllerStatus EraseLastUsedDevice(int mediaID)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        // The empty identifier selects the last device that wrote this card.
                        status = reader.Erase(string.Empty);
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing EraseLastUsedDevice", ex, GetType());
            }

            return status;
        }


        /// <summary>
        /// This function performs the blocking call to write a list of settings to a particular
        /// device identified by the reader name.
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="settings">list of settings to write</param>
        /// <returns>Returns FailureGeneral</returns>
        public MediaControllerStatus WriteSettings(int mediaID, List<Setting> settings, bool verifyDelivery)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        status = reader.WriteSettings(settings, verifyDelivery);
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing WriteSettings", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// This function performs the blocking call to read settings as st forth
        /// by the setting class from the device.
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="settings">list of settings pre-populated with the names of the settings 
        /// we are looking for, this list is updated to contain the correct values after this returns with 
        /// success</param>
        /// <returns>returns failure general or results</returns>
        public MediaControllerStatus ReadSettings(int mediaID, out List<Setting> settings)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            settings = null;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        status = reader.ReadSettings(out settings);
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing ReadSettings", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// This function performs the blocking call to read the raw image
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="bytes">the image in byte form</param>
        /// <returns>Returns failure</returns>
        public MediaControllerStatus ReadImageRaw(int mediaID, out byte[] bytes)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            bytes = null;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    status = reader.ReadImageRaw(out bytes);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing ReadImageRaw", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// This function performs the blocking call to write the raw image 
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="bytes">the image in byte form</param>
        /// <returns>Returns failure</returns>
        public MediaControllerStatus WriteImageRaw(int mediaID, byte[] bytes)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    status = reader.WriteImageRaw(bytes);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Exception encountered while executing WriteImageRaw", ex, GetType());
            }

            return status;
        }


        /// <summary>
        /// There is no card-present check here, unlike UninitializeMedia. Reporting a missing card
        /// is left to the reader.
        /// </summary>
        public MediaControllerStatus InitializeMedia(int mediaID, DeviceMediaClass mediaClass)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    status = reader.InitializeMedia(mediaClass);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to initialize media.", ex, GetType());
            }

            return status;
        }

        public MediaControllerStatus UninitializeMedia(int mediaID, DeviceMediaClass mediaClass)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    if (reader.RICardPresent)
                    {
                        status = reader.UninitializeMedia(mediaClass);
                    }
                    else
                    {
                        status = MediaControllerStatus.CARD_NOT_PRESENT;
                    }
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to un-initialize media.", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// isEmpty stays false on every failure path, so callers must check the status before
        /// trusting it.
        /// </summary>
        public MediaControllerStatus IsMediaEmpty(int mediaID, out bool isEmpty)
        {
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            isEmpty = false;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    status = reader.IsMediaEmpty(out isEmpty);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute IsMediaEmpty.", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// Grabs the device serial number from a card identified by a unique id string.
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="deviceIdentifier">The unique key for the device whose serial number
        /// we want.</param>
        /// <param name="deviceSerialNumber">The output string.  This will only be populated
        /// if the return of this function is success.</param>
        /// <returns>Error return code (see enum)</returns>
        public MediaControllerStatus ReadDeviceSerialNumber(int mediaID, string deviceIdentifier, out string deviceSerialNumber)
        {
            deviceSerialNumber = string.Empty;
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    // Success is reported whenever a reader exists. A card-present check or a
                    // validity check on the returned string is left to the reader.
                    deviceSerialNumber = reader.GetDeviceSerialNumber(deviceIdentifier);
                    status = MediaControllerStatus.Success;
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute ReadDeviceSerialNumber.", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// Grabs the device firmware from a card identified by a unique id string.
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="deviceIdentifier">The unique key for the device whose firmware
        /// we want.</param>
        /// <param name="deviceFirmwareVersion">The output string.  This will only be populated
        /// if the return of this function is success.</param>
        /// <returns>Error return code (see enum)</returns>
        public MediaControllerStatus ReadDeviceFirmWareVersion(int mediaID, string deviceIdentifier, out string deviceFirmwareVersion)
        {
            deviceFirmwareVersion = string.Empty;
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    deviceFirmwareVersion = reader.GetDeviceFirmWareVersion(deviceIdentifier);
                    status = MediaControllerStatus.Success;
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute ReadDeviceFirmWareVersion.", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// Grabs the device version from a card identified by a unique id string.
        /// </summary>
        /// <param name="mediaID">id of the reader</param>
        /// <param name="deviceIdentifier">The unique key for the device whose version
        /// we want.</param>
        /// <param name="deviceModel">The output string.  This will only be populated
        /// if the return of this function is success.</param>
        /// <returns>Error return code (see enum)</returns>
        public MediaControllerStatus ReadDeviceModelNumber(int mediaID, string deviceIdentifier, out string deviceModel)
        {
            deviceModel = string.Empty;
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    deviceModel = reader.GetDeviceModelNumber(deviceIdentifier);
                    status = MediaControllerStatus.Success;
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute ReadDeviceModelNumber.", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// This function is similar to ReadLogs, except that we are grabbing device properties
        /// </summary>
        /// <param name="mediaID"></param>
        /// <param name="propertyNames"></param>
        /// <param name="propertyValues"></param>
        /// <returns></returns>
        public MediaControllerStatus ReadLastDeviceProperties(int mediaID, List<MCDevicePropertyNames> propertyNames, out Dictionary<MCDevicePropertyNames, string> propertyValues)
        {
            propertyValues = new Dictionary<MCDevicePropertyNames, string>();
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    // The empty identifier reads the properties of the last device that wrote the
                    // card.
                    status = reader.ReadProperties(propertyNames, string.Empty, out propertyValues);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute ReadLastDeviceProperties.", ex, GetType());
            }

            return status;
        }

        public MediaControllerStatus ReadDeviceProperties(int mediaID, string deviceIdentifier, List<MCDevicePropertyNames> propertyNames, out Dictionary<MCDevicePropertyNames, string> propertyValues)
        {
            propertyValues = new Dictionary<MCDevicePropertyNames, string>();
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    status = reader.ReadProperties(propertyNames, deviceIdentifier, out propertyValues);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute ReadDeviceProperties.", ex, GetType());
            }

            return status;
        }

        public MediaControllerStatus GetDeviceRequiredPropertyNames(int mediaID, string deviceIdentifier, out List<MCDevicePropertyNames> requiredPropertyNames)
        {
            requiredPropertyNames = new List<MCDevicePropertyNames>();
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    status = reader.GetRequiredPropertyNames(deviceIdentifier, out requiredPropertyNames);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute GetDeviceRequiredPropertyNames.", ex, GetType());
            }

            return status;
        }

        public MediaControllerStatus GetLastDeviceRequiredPropertyNames(int mediaID, out List<MCDevicePropertyNames> requiredPropertyNames)
        {
            requiredPropertyNames = new List<MCDevicePropertyNames>();
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    // The empty identifier asks for the property names of the last device that
                    // wrote the card.
                    status = reader.GetRequiredPropertyNames(string.Empty, out requiredPropertyNames);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute GetLastDeviceRequiredPropertyNames.", ex, GetType());
            }

            return status;
        }

        public MediaControllerStatus GetDeviceOptionalPropertyNames(int mediaID, string deviceIdentifier, out List<MCDevicePropertyNames> optionalPropertyNames)
        {
            optionalPropertyNames = new List<MCDevicePropertyNames>();
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    status = reader.GetOptionalPropertyNames(deviceIdentifier, out optionalPropertyNames);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute GetDeviceOptionalPropertyNames.", ex, GetType());
            }

            return status;
        }

        public MediaControllerStatus GetLastDeviceOptionalPropertyNames(int mediaID, out List<MCDevicePropertyNames> optionalPropertyNames)
        {
            optionalPropertyNames = new List<MCDevicePropertyNames>();
            MediaControllerStatus status = MediaControllerStatus.GeneralFailure;
            try
            {
                GenericReader reader = GetReader(mediaID);
                if (reader != null)
                {
                    // The empty identifier asks for the property names of the last device that
                    // wrote the card.
                    status = reader.GetOptionalPropertyNames(string.Empty, out optionalPropertyNames);
                }
                else
                {
                    status = MediaControllerStatus.DEVICE_NOT_PRESENT;
                }
            }
            catch (Exception ex)
            {
                status = MediaControllerStatus.GeneralFailure;
                _logger.LogError("Unable to execute GetLastDeviceOptionalPropertyNames.", ex, GetType());
            }

            return status;
        }

        /// <summary>
        /// A static query straight against the communicator, independent of the polled reader list.
        /// Any transport type other than SCSI or SD_FILE_SYSTEM returns an empty list.
        /// </summary>
        public static List<DeviceDescriptor> GetAvaliableReaders(MCTransportTypes readerType)
        {
            IMediaControllerCommunicator communicator = DirectCommunicator.GetInstance();

            List<DeviceDescriptor> allAvailableReaders = communicator.GetConnectedDevices();

            List<DeviceDescriptor> criPresentReaders = new List<DeviceDescriptor>();

            switch (readerType)
            {
                case MCTransportTypes.SCSI:
                    {
                        foreach (DeviceDescriptor reader in allAvailableReaders)
                        {
                            if (reader.DeviceType == MCTransportTypes.SCSI)
                            {
                                criPresentReaders.Add(reader);
                            }
                        }
                    }
                    break;
                case MCTransportTypes.SD_FILE_SYSTEM:
                    {
                        foreach (DeviceDescriptor reader in allAvailableReaders)
                        {
                            if (reader.DeviceType == MCTransportTypes.SD_FILE_SYSTEM)
                            {
                                criPresentReaders.Add(reader);
                            }
                        }
                    }
                    break;
            }

            return criPresentReaders;
        }

        /// <summary>
        /// Stops the polling loop, unhooks and disposes every known reader, disposes the
        /// communicator, and clears the singleton so the next Factory() call builds a fresh
        /// controller. The polling thread only sees isActive turn false when it wakes, up to 10
        /// seconds later.
        /// </summary>
        public void Dispose()
        {
            //Turn off the thread that's looking for readers
            isActive = false;

            //Get rid of all readers
            lock (readerListLock)
            {
                foreach (GenericReader reader in riReadersList.Values)
                {
                    // Handlers are detached before disposal so that a reader cannot raise events back
                    // into this controller while it shuts down.
                    reader.ProgressEvent -= ProgressEvent;
                    reader.CardInsertedEvent -= CardInsertedEvent;
                    reader.CardRemovedEvent -= CardRemovedEvent;
                    reader.ReaderDoneReadingEvent -= DoneReadingEvent;
                    reader.Dispose();
                }
            }



            // The communicator came from DirectCommunicator.GetInstance and is disposed through
            // IDisposable here. GetAvaliableReaders asks GetInstance for it again later.
            if (_hardwareCommunicator != null)
            {
                ((IDisposable)_hardwareCommunicator).Dispose();
            }

            // Clearing the static instance lets Factory() create a new controller after disposal
            // instead of handing back this disposed one.
            instance = null;
        }

        #endregion


    }
}
