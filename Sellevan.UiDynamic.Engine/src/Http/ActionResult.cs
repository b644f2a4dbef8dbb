namespace Sellevan.UiDynamic.Engine.Http
{
    /// <summary>The outcome of one outbound action.</summary>
    public class ActionResult
    {
        /// <summary>True on a 2xx HTTP reply, or when a TCP send went out.</summary>
        public bool Ok { get; set; }

        /// <summary>The HTTP status code; 0 for TCP or when no reply came.</summary>
        public int StatusCode { get; set; }

        /// <summary>The rendered URL, or tcp://host:port.</summary>
        public string Url { get; set; }

        /// <summary>How long the action took.</summary>
        public long ElapsedMs { get; set; }

        /// <summary>Why the action failed; null when it did not.</summary>
        public string Error { get; set; }

        /// <summary>The reply text.</summary>
        public string Body { get; set; }

        /// <summary>The state the reply maps to, when the action has a map and a rule matched.</summary>
        public int? MappedState { get; set; }
    }
}
