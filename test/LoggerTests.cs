/*
 * Tests the trackR logger singleton's lifecycle, its delivery of events to recorders, its enabled
 * switch and its Application Insights path. The constructor creates a fresh logger for each test
 * and Dispose destroys it. Because that singleton is shared state, test parallelization is turned
 * off for the whole assembly. Recorders and the telemetry channel are in-memory doubles. Delivery
 * is asynchronous, so assertions poll through WaitFor until the expected items show up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Microsoft.R.trackR.Test
{
    /// <summary>
    /// Tests of the <see cref="Logger"/> singleton; each test starts a logger and destroys it when done.
    /// </summary>
    public class LoggerTests : IDisposable
    {
        #region Test doubles
        /// <summary>
        /// Sets flags when the logger initializes or shuts it down, and queues each event it
        /// receives; setting Throws makes RecordEvent fail, so a test can check that delivery
        /// continues past a failing recorder.
        /// </summary>
        private class CollectingRecorder : IRecorder
        {
            public bool Initialized;
            public bool ShutDown;
            public bool Throws;
            /// <summary>
            /// A concurrent queue, because the logger may enqueue on another thread while the test
            /// thread reads Count.
            /// </summary>
            public ConcurrentQueue<KeyValuePair<string, Dictionary<string, string>>> Events =
                new ConcurrentQueue<KeyValuePair<string, Dictionary<string, string>>>();

            public void Initialize() { Initialized = true; }

            public void Shutdown() { ShutDown = true; }

            public void RecordEvent(string eventName, Dictionary<string, string> properties)
            {
                if (Throws)
                {
                    throw new Exception("recorder failure");
                }
                Events.Enqueue(new KeyValuePair<string, Dictionary<string, string>>(eventName, properties));
            }
        }

        /// <summary>
        /// Stands in for the SDK's network channel, keeping each sent telemetry item so a test can
        /// inspect it.
        /// </summary>
        private class CollectingChannel : ITelemetryChannel
        {
            public ConcurrentQueue<ITelemetry> Items = new ConcurrentQueue<ITelemetry>();
            public bool? DeveloperMode { get; set; }
            public string EndpointAddress { get; set; }
            public void Send(ITelemetry item) { Items.Enqueue(item); }
            public void Flush() { }
            public void Dispose() { }
        }

        /// <summary>
        /// Checks the condition every 50 ms and fails the test through Assert once 15 seconds pass
        /// without it holding.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the logger");
                Thread.Sleep(50);
            }
        }
        #endregion

        private readonly Logger logger;

        public LoggerTests()
        {
            Logger.Create();
            logger = Logger.Instance();
        }

        /// <summary>
        /// The first test destroys the logger itself, so this Destroy runs when no instance is
        /// alive and must not throw.
        /// </summary>
        public void Dispose()
        {
            Logger.Destroy();
        }

        [Fact]
        public void CreateTwiceThrowsAndDestroyShutsRecordersDown()
        {
            Assert.True(Logger.Initialized);
            // A second Create while one logger exists is expected to throw and leave the same
            // instance in place.
            Assert.Throws<Exception>(() => Logger.Create());
            Assert.Same(logger, Logger.Instance());
            var first = new CollectingRecorder();
            var second = new CollectingRecorder();
            logger.RegisterRecorder(first);
            logger.RegisterRecorder(second);

            Logger.Destroy();

            Assert.True(first.ShutDown && second.ShutDown);
            Assert.Null(Logger.Instance());
            Assert.False(Logger.Initialized);
            // The kept reference outlives Destroy: Enable and Disable throw, while a late
            // registration is ignored, so the count stays at the two recorders added earlier.
            Assert.Throws<InvalidOperationException>(() => logger.Enable());
            Assert.Throws<InvalidOperationException>(() => logger.Disable());
            logger.RegisterRecorder(new CollectingRecorder());
            Assert.Equal(2, logger.Recorders.Count);
        }

        [Fact]
        public void RecordedEventReachesEveryRecorderWithGlobalProperties()
        {
            // The failing recorder is registered first, so the event reaches the second recorder
            // only if the logger carries on after the exception.
            var failing = new CollectingRecorder { Throws = true };
            var recorder = new CollectingRecorder();
            logger.RegisterRecorder(failing);
            logger.RegisterRecorder(recorder);
            Assert.True(failing.Initialized && recorder.Initialized);
            Assert.Equal(new IRecorder[] { failing, recorder }, logger.Recorders);

            logger.GlobalProperties["app"] = "trackR";
            logger.GlobalProperties["user"] = "global";
            var state = "created";
            var ev = new Event { Name = "Opened" };
            ev.AddProperty("user", () => "own");
            ev.AddProperty("state", () => state);
            ev.AddProperty("broken", () => throw new InvalidOperationException());
            state = "recorded";
            logger.RecordEvent(ev);

            WaitFor(() => recorder.Events.Count == 1);
            var recorded = recorder.Events.Single();
            Assert.Equal("Opened", recorded.Key);
            Assert.Equal(new Dictionary<string, string> { ["user"] = "own", ["state"] = "recorded", ["app"] = "trackR" }, recorded.Value);
        }

        [Fact]
        public void EventRecordedWhileDisabledNeverArrives()
        {
            var recorder = new CollectingRecorder();
            logger.RegisterRecorder(recorder);

            logger.Disable();
            Assert.False(logger.Enabled);
            logger.RecordEvent(new Event { Name = "WhileDisabled" });
            logger.Enable();
            logger.RecordEvent(new Event { Name = "AfterEnable" });

            WaitFor(() => recorder.Events.Any(e => e.Key == "AfterEnable"));
            // The event recorded while disabled is dropped rather than held until Enable.
            Assert.Equal(new[] { "AfterEnable" }, recorder.Events.Select(e => e.Key));
        }

        [Fact]
        public void ApplicationInsightsRecorderHandsEventsToTheSdk()
        {
            var channel = new CollectingChannel();
#pragma warning disable CS0618
            // TelemetryConfiguration.Active is obsolete, hence the suppressed warning; the
            // recorder is expected to send through this active configuration's channel.
            TelemetryConfiguration.Active.TelemetryChannel = channel;
#pragma warning restore CS0618
            logger.RegisterApplicationInsightsRecorder("test-key");
            Assert.IsType<AppInsightsRecorder>(logger.Recorders.Single());

            var ev = new Event { Name = "Saved" };
            ev.AddProperty("file", () => "a.R");
            logger.RecordEvent(ev);

            WaitFor(() => channel.Items.Count == 1);
            var telemetry = Assert.IsType<EventTelemetry>(channel.Items.Single());
            // The key passed at registration has to appear on each item's context.
            Assert.Equal("test-key", telemetry.Context.InstrumentationKey);
            Assert.Equal("Saved", telemetry.Name);
            Assert.Equal("a.R", telemetry.Properties["file"]);
        }
    }
}
