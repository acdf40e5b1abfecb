namespace Helpers
{
    /// <summary>
    /// The texts of the pause button: while it shows Pause, a click pauses the export.
    /// </summary>
    public static class PauseButtonText
    {
        public const string Pause = @"Pause";
        public const string Resume = @"Resume";
    }
}
