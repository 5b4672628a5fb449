namespace CYLARIA.SoundTouch
{
    /// <summary>
    /// Identifier values for "SoundTouch" library settings to use with <see cref="SoundTouch.SetSetting"/> and
    /// <see cref="SoundTouch.GetSetting"/> functions.
    /// </summary>
    /// <remarks>
    /// Notices regarding some of the settings:
    /// 
    /// 'SETTING_SEQUENCE_MS', 'SETTING_SEEKWINDOW_MS', 'SETTING_OVERLAP_MS'.
    /// 
    /// Changing any of these parameters will cause internal state restart that may cause a discontinuity in
    /// the sound.
    /// 
    /// It's therefore recommended to set them outside 'processing' i.e. apply them immediately after calling
    /// method to enable/disable sound processing e.g. after <see cref="SoundTouch.SetSampleRate"/> and
    /// <see cref="SoundTouch.SetChannels"/> - these methods will cause internal sound processing restart.
    /// </remarks>
    internal enum SoundTouchSettings
    {
        /// <summary>
        /// Enable/disable anti-alias filter in pitch transposer (0 = disable).
        /// </summary>
        UseAaFilter,

        /// <summary>
        /// Pitch transposer anti-alias filter length (8 .. 128 taps, default = 32).
        /// </summary>
        AaFilterLength,

        /// <summary>
        /// Enable/disable quick seeking algorithm in tempo transposer (0 = disable).
        /// </summary>
        UseQuickSeek,

        /// <summary>
        /// Time duration (in milliseconds) of the tempo transposer sound sequence (default = 82 ms).
        /// </summary>
        SequenceMs,

        /// <summary>
        /// Length of the tempo transposer seeking window (in milliseconds, default = 28 ms).
        /// </summary>
        SeekWindowMs,

        /// <summary>
        /// Duration (in milliseconds) of the tempo transposer overlap period (default = 12 ms).
        /// </summary>
        OverlapMs
    }
}
