using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>
    /// A request sent when an element is pressed or enters a state: HTTP when it has a Url,
    /// otherwise a raw TCP send to Host and Port. Url, header values and Body are templates.
    /// </summary>
    public class OutboundAction
    {
        /// <summary>The HTTP method; GET when empty.</summary>
        public string Method { get; set; }

        /// <summary>The HTTP URL template.</summary>
        public string Url { get; set; }

        /// <summary>HTTP headers; the values are templates.</summary>
        public Dictionary<string, string> Headers { get; set; }

        /// <summary>The request body template.</summary>
        public string Body { get; set; }

        /// <summary>The TCP host, used when there is no Url.</summary>
        public string Host { get; set; }

        /// <summary>The TCP port.</summary>
        public int Port { get; set; }

        /// <summary>The timeout; 5000ms when not positive.</summary>
        public int TimeoutMs { get; set; }

        /// <summary>Maps the response text to a state, when set.</summary>
        public ResponseMap MapResponse { get; set; }

        /// <summary>True when there is somewhere to send to: a Url, or a Host and a positive Port.</summary>
        [IgnoreDataMember]
        public bool HasTarget => !string.IsNullOrEmpty(Url) || (!string.IsNullOrEmpty(Host) && Port > 0);
    }
}
