namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>
    /// Optional HTTP status check whose response maps to one of the element's
    /// states.
    /// </summary>
    public class Poll
    {
        /// <summary>
        /// The lowest interval the poller uses; smaller values are raised to it.
        /// </summary>
        public const int MinimumIntervalSeconds = 5;
        public bool Enabled { get; set; }
        public string Url { get; set; }
        public int IntervalSeconds { get; set; } = 30;
        public ResponseMap Map { get; set; }
    }
}
