namespace Helpers
{
    /// <summary>
    /// The texts of the pause button: while it shows TextPausePause, a click pauses the export.
    /// </summary>
    public static class bari
    {
        public const string TextPausePause = @"Pause";
        public const string TextResume = @"Resume";
    }
}
