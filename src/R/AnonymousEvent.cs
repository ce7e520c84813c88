using System;
using System.Collections.Generic;

namespace Microsoft.R.trackR
{
    /// <summary>
    /// This class simplifies the creation of an event which does not require its own
    /// definition. It holds an event name and a mapping of property names to lambdas
    /// whose values are recorded in an app-specific way when this event is recorded
    /// by the Logger.
    /// <seealso cref="Logger.RecordEvent"/>
    /// </summary>
    public class Event : IEvent
    {
        #region Implements IEvent
        /// <summary>
        /// Holds a mapping of event property names and lambdas that generate a string value.
        /// 
        /// We don't create the string ahead of time so that dynamic variables are resolved by
        /// the time string conversion occurs.
        /// </summary>
        protected Dictionary<string, Func<string>> propertyMap = new Dictionary<string, Func<string>>();

        /// <summary>
        /// The name of the event.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Generates the property dictionary on-demand by evaluating the lambdas in the 
        /// internal mapping.
        /// </summary>
        public Dictionary<string, string> Properties
        {
            get
            {
                Dictionary<string, string> properties = new Dictionary<string, string>();

                foreach (var kvp in propertyMap)
                {
                    try
                    {
                        properties.Add(kvp.Key, kvp.Value());
                    }
                    catch (Exception)
                    {

                    }
                }

                return properties;
            }
        }

        #endregion
    }
}
