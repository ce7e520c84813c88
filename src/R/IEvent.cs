using System.Collections.Generic;

namespace Microsoft.R.trackR
{
    /// <summary>
    /// Properties must be non-null and writable: the logger adds missing global properties into
    /// this same dictionary before recording.
    /// </summary>
    public interface IEvent
    {
        /// <summary>
        /// Contains the event name. Avoid the use of spaces for the time being.
        /// </summary>
        /// <value>The name of the event.</value>
        string Name { get; }
        /// <summary>
        /// Contains a list of descriptive attributes for an event.
        /// </summary>
        /// <value>The properties.</value>
        Dictionary<string, string> Properties { get; }
    }
}
