namespace Sellevan.Chome.UiDynamic.Licensing
{
    /// <summary>
    /// The three outcomes the user is shown.
    /// </summary>
    public enum LicenceState
    {
        /// <summary>
        /// The driver is licenced, and has been since it was last started.
        /// </summary>
        Licensed,

        /// <summary>
        /// The server refused this unit. Either it holds no licence of its own or the licence
        /// belongs to another unit; both are final, neither will improve by trying again.
        /// </summary>
        Rejected,

        /// <summary>
        /// Nothing is known yet, whether because we haven't reached the server, or because it
        /// hasn't answered.
        /// </summary>
        Unverified
    }
}
