/*
 * Models an event as a JSON payload, with enums that limit the priority and alert type to fixed
 * member names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Titanium_Blizzard
{
    public class DataDog
    {
        // MODEL DATAGOG EVENT
        public const string EventEmailAddress = "event-YOUR_EVENT_KEY@dtdg.co";
        public class EventPayload
        {
            public string title { get; set; }
            public string text { get; set; }

            public string priority { get; set; }
            public List<string> tags { get; set; }
            public string alert_type { get; set; }

            /// <summary>
            /// The enums are stored as their member names, so Create("Disk", "full", tags) with the
            /// defaults gives priority "normal" and alert_type "info".
            /// </summary>
            public static EventPayload Create(string title, string text, List<string> tags,
                                              EventPriority priority = EventPriority.normal,
                                              EventType type = EventType.info)
            {
                return new EventPayload
                {
                    title = title,
                    text = text,
                    tags = tags,
                    priority = priority.ToString(),
                    alert_type = type.ToString()
                };
            }

            /// <summary>
            /// Newtonsoft.Json uses the property names as written, so the lower-case names set the
            /// JSON keys: title, text, priority, tags and alert_type.
            /// </summary>
            public string ToJson()
            {
                return JsonConvert.SerializeObject(this);
            }
        }

        public enum EventPriority
        {
            low, normal
        }

        public enum EventType
        {
            info, warning, error, success
        }

        // /MODEL DATAGOG EVENT
    }
}
