using System;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Microsoft.R.trackR
{
    /// <summary>
    /// A singleton class that allows clients to log events through their registered
    /// <see cref="IRecorder"/>s, which represent a particular telemetry system. Events
    /// are usually represented by an instance of a class that implements <see cref="IEvent"/>,
    /// which holds the name of the event and a list of properties associated with the event.
    /// <para></para>
    /// Currently this logger may be started as soon as the software starts up, however events
    /// are only recorded after at least one recorder is 
    /// registered and the logger is enabled (at this time logging is enabled by default).
    /// </summary>
    public sealed class Logger
    {
        /// <summary>
        /// Null before Create and after Destroy, so Instance() returns null then.
        /// </summary>
        private static Logger instance = null;
        private Logger()
        {
            GlobalProperties = new ConcurrentDictionary<string,string>();
            recorders = new List<IRecorder>();
            eventQueue = new ConcurrentQueue<IEvent>();
            recorderLock = new ReaderWriterLockSlim();
            Enabled = true;
        }

        public static void Create()
        {
            // Only one logger may exist; Destroy must run before Create is called again.
            if (instance != null)
            {
                throw new Exception("trackR instance already initialized");
            }
            instance = new Logger();
            instance.Initialize();
        }

        public static void Destroy()
        {
            if (instance != null)
            {
                try
                {
                    instance.Shutdown();
                }
                finally
                {
                    // Cleared in finally so Create can run again even if Shutdown throws.
                    instance = null;
                }
            }
        }

        public static Logger Instance() { return instance; }

        private void Initialize()
        {
            StartRecorderTask();
            Initialized = true;
        }

        private void Shutdown()
        {
            // Cleared first so Enable, Disable and registration are refused while shutting down.
            Initialized = false;

            // The processing loop is stopped before recorders shut down, so no event reaches a
            // recorder after its Shutdown.
            StopRecorderTask();

            recorderLock.EnterReadLock();

            foreach (IRecorder recorder in recorders)
            {
                try
                {
                    // Failures are swallowed so one recorder cannot keep the others from shutting
                    // down or the lock from being released.
                    recorder.Shutdown();
                }
                catch (Exception)
                {

                }
            }

            recorderLock.ExitReadLock();
        }

        public void Enable()
        {
            if (!Initialized)
            {
                throw new InvalidOperationException("Calling enable when the logger is not initialized.");
            }
            // Start only on a real transition; starting while already enabled would run two
            // processing loops.
            if (!Enabled)
            {
                StartRecorderTask();
            }
            Enabled = true;
        }

        public void Disable()
        {
            if (!Initialized)
            {
                throw new InvalidOperationException("Calling disable when the logger is not initialized.");
            }
            if (Enabled)
            {
                StopRecorderTask();
            }
            Enabled = false;
        }

        /// <summary>
        /// A mutable dictionary of key value pairs to be associated with all events. If a logged event
        /// already contains a property with the same key, the global property will be ignored.
        /// </summary>
        public IDictionary<string, string> GlobalProperties { get; private set; }


        /// <summary>
        /// Gets a copy of the list of registered recorders.
        /// </summary>
        public IList<IRecorder> Recorders
        {
            get
            {
                recorderLock.EnterReadLock();
                try {
                return new List<IRecorder>(recorders);
                } finally {
                    recorderLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Gets whether the logger has been initialized/started and is ready to log events. Note
        /// that the <see cref="IRecorder"/>s may still not be properly initialized until this is true.
        /// </summary>
        public static bool Initialized { get; private set; }


        /// <summary>
        /// Gets whether the logger is enabled. If the logger is disabled, no events will be logged
        /// until the logger is enabled again.
        /// </summary>
        public bool Enabled { get; private set; }



        #region TelemetryEvent Management
        /// <summary>
        /// Registers an app insights recorder which uses the provided key.
        /// </summary>
        /// <param name="appKey">The app key associated with this software.</param>
        public void RegisterApplicationInsightsRecorder(string appKey)
        {
            if (!Initialized) { return; }
            RegisterRecorder(new AppInsightsRecorder(appKey));
        }

        /// <summary>
        /// Registers a custom recorder for recording events.
        /// </summary>
        /// <param name="recorder">An instance of <see cref="IRecorder"/>, which is initialized on registration.</param>
        public void RegisterRecorder(IRecorder recorder)
        {
            if (!Initialized) { return; }
            recorderLock.EnterWriteLock();
            try {
            // Initialized under the write lock, so the loop never sees an uninitialized recorder;
            // if Initialize throws, the recorder is not added.
            recorder.Initialize();
            recorders.Add(recorder);
            } finally {
            recorderLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Gives an event to the logger to record. Before this event is actually logged, the
        /// properties of <see cref="GlobalProperties"/> will be tested against the properties of this
        /// the provided event, the global properties which have not already been set in the event's
        /// properties will be added.
        /// </summary>
        /// <param name="telemetryEvent"></param>
        public void RecordEvent(IEvent telemetryEvent)
        {
            if (!Enabled) { return; }
            // Only queued here; the background loop records it within about a second. Events given
            // while disabled are dropped, not queued.
            eventQueue.Enqueue(telemetryEvent);
        }


        /// <summary>
        /// Tasks that processes the event queue
        /// </summary>
        private void StartRecorderTask()
        {
            eventTaskCancelSource = new CancellationTokenSource();
            // StartNew with an async lambda returns Task<Task>; Unwrap makes recorderTask complete
            // when ProcessEvents ends, not at its first await. The token only prevents a start;
            // the loop checks cancellation itself.
            recorderTask = Task.Factory.StartNew(async (state) => await ProcessEvents(), TaskCreationOptions.LongRunning, eventTaskCancelSource.Token).Unwrap();
        }

        private void StopRecorderTask()
        {
            eventTaskCancelSource.Cancel();
            try
            {
                // Can block for about a second, since the loop only sees cancellation after its
                // current Task.Delay.
                recorderTask.Wait();
            }
            catch (Exception)
            {

            }
        }

        private async Task ProcessEvents()
        {
            while (true)
            {
                IEvent telemetryEvent;
                try
                {
                    // The lock is taken and released within each pass, never held across the await
                    // below: ReaderWriterLockSlim is tied to the entering thread and the
                    // continuation may resume on another.
                    recorderLock.EnterReadLock();

                    // Checked inside the try so break still releases the lock. Events queued after
                    // the last pass stay in the queue.
                    if (eventTaskCancelSource.Token.IsCancellationRequested) { break; }

                    // record any global properties that have not already been set as fields of the event properties

                    Dictionary<string, string> globalProperties = new Dictionary<string, string>(GlobalProperties);
                    

                    // GlobalProperties is copied once per pass, so every event drained here gets
                    // the same set even if it changes meanwhile.
                    while (eventQueue.TryDequeue(out telemetryEvent))
                    {
                        var eventName = telemetryEvent.Name;
                        var eventProperties = telemetryEvent.Properties;

                       foreach (var property in globalProperties)
                       {
                            // A key already in the event wins over the global value.
                            if(!eventProperties.ContainsKey(property.Key)) {
                                eventProperties.Add(property.Key,property.Value); 
                            } 
                       }

                       foreach (var recorder in recorders)
                        {
                            // Failures are swallowed so one recorder cannot stop the others or end
                            // the loop.
                            try
                            {
                                recorder.RecordEvent(eventName, eventProperties);
                            }
                            catch (Exception)
                            {

                            }
                            
                        }
                    }
                }
                finally
                {
                    recorderLock.ExitReadLock();
                }

                // Events are recorded in batches roughly once a second.
                await Task.Delay(1000);
            }
        }
        #endregion

        #region private variables
        private List<IRecorder> recorders;
        private Task recorderTask;

        /// <summary>
        /// A thread safe queue for telemetry events
        /// </summary>
        private ConcurrentQueue<IEvent> eventQueue;

        /// <summary>
        /// Enables safe modification of recorders while recorders are being used
        /// </summary>
        private ReaderWriterLockSlim recorderLock;

        private CancellationTokenSource eventTaskCancelSource = null;

        #endregion
    }
}
