namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>How an element is drawn: a plain button, or a status with a button beside it.</summary>
    public enum ElementKind
    {
        MultiStep,
        StatusAndButton
    }

    /// <summary>The kinds of event a transition raises.</summary>
    public enum ElementEventKind
    {
        Pressed,
        EnterState,
        Passthru
    }

    /// <summary>What an element shows after a reboot: its saved state, or its ForcedState.</summary>
    public enum RebootAction
    {
        KeepState,
        ForceState
    }

    /// <summary>What a press on the home-screen tile does.</summary>
    public enum TilePressBehaviour
    {
        OpenPage,
        Command,
        ForwardToElement
    }
}
