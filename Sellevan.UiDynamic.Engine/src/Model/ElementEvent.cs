namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>
    /// Update/event record for the transport layer.
    /// </summary>
    public class ElementEvent
    {
        public ElementEventKind Kind { get; set; }
        public string ElementId { get; set; }
        /// <summary>
        /// The element's Index as well as its Id, so the transport can address it either way.
        /// </summary>
        public int ElementIndex { get; set; }
        public int StateIndex { get; set; }
    }
}
