using System.Collections.Generic;
using Microsoft.ApplicationInsights;

namespace Microsoft.R.trackR
{
    /// <summary>
    /// An implementation of <see cref="IRecorder"></see> for recording telemetry events using Application Insights.
    /// </summary>
    public class AppInsightsRecorder : IRecorder
    {
        /// <summary>
        /// Null until Initialize and again after Shutdown; RecordEvent and Shutdown use it
        /// unchecked, so they must only run between Initialize and Shutdown.
        /// </summary>
        private TelemetryClient _telemetryClient;
        private string _apiKey;

        /// <summary>
        /// Creates an instance of <see cref="AppInsightsRecorder"/> which uses the specified API key for
        /// its <see cref="TelemetryClient"/>.
        /// </summary>
        /// <param name="apiKey"></param>
        public AppInsightsRecorder(string apiKey)
        {
            // The key is only stored here; it reaches Application Insights when Initialize creates
            // the client.
            _apiKey = apiKey;
        }

        #region Implements IRecorder

        /// <summary>
        /// Initializes an instance of <see cref="TelemetryClient"/> and sets its
        /// InstrumentationKey with the provided API key. This 
        /// Instance is what the AppInsightsRecorder will use to log events to Application Insights.
        /// </summary>
        public void Initialize()
        {
            _telemetryClient = new TelemetryClient();
            _telemetryClient.InstrumentationKey = _apiKey;
        }

        /// <summary>
        /// Flushes any leftover events and destroys the <see cref="TelemetryClient"/>.
        /// </summary>
        public void Shutdown()
        {
            _telemetryClient.Flush();
            // After this, RecordEvent throws until Initialize runs again.
            _telemetryClient = null;
        }

        /// <summary>
        /// The Application Insights <see cref="TelemetryClient"/> should should be initialized before
        /// this method is ever called. The eventName and properties are converted to a 
        /// Microsoft.ApplicationInsights.DataContract.EventData-derived object and recorded.
        /// </summary>
        /// <param name="eventName">The name of the event to record.</param>
        /// <param name="properties">The properties associated with the event.</param>
        public void RecordEvent(string eventName, Dictionary<string, string> properties)
        {
            _telemetryClient.TrackEvent(eventName, properties, null);
        }

        #endregion

    }
}
