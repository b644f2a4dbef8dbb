namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>What an inbound webhook asks for.</summary>
    public enum WebhookAction
    {
        SetState,
        SetDisplay,
        Toggle,
        Press,
        Fire,
        SetVariable
    }

    /// <summary>A decoded inbound webhook; only the fields its Action needs are set.</summary>
    public class WebhookRequest
    {
        /// <summary>What to do.</summary>
        public WebhookAction Action { get; set; }

        /// <summary>The element acted on, for the element actions.</summary>
        public Element Element { get; set; }

        /// <summary>The target state for SetState and SetDisplay.</summary>
        public int StateIndex { get; set; }

        /// <summary>The event name for Fire.</summary>
        public string EventName { get; set; }

        /// <summary>The variable name for SetVariable.</summary>
        public string VariableName { get; set; }

        /// <summary>The variable value for SetVariable.</summary>
        public string VariableValue { get; set; }
    }
}
