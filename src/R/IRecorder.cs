using System.Collections.Generic;

namespace Microsoft.R.trackR
{
    /// <summary>
    /// This interface defines members which must be implemented
    /// by a class that wishes to record telemetry events.
    /// </summary>
    public interface IRecorder
    {
        /// <summary>
        /// Should perform any necessary initialization before events are recorded with
        /// <see cref="RecordEvent"/>
        /// </summary>
        void Initialize();
        
        /// <summary>
        /// Performs any cleanup neceesary after all recording has ended
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Record an event represented by a set of key/value pairs.
        /// </summary>
        /// <param name="eventName">An arbitrary name for the event to be recorded.</param>
        /// <param name="properties">Any experimental variables to associate with the event.</param>
        void RecordEvent(string eventName, Dictionary<string, string> properties);
    }
}
