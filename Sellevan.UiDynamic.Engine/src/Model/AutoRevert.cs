namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>
    /// Time-boxed state behaviour owned by the engine.
    /// </summary>
    public class AutoRevert
    {
        /// <summary>
        /// AfterSeconds values below this are raised to it by Element.Normalise.
        /// </summary>
        public const int MinimumSeconds = 1;
        public bool Enabled { get; set; }
        public int AfterSeconds { get; set; } = 60;
        public int ToState { get; set; }
    }
}
