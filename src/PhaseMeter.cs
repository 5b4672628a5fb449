namespace nplay24
{
    /// <summary>
    /// Only the value the config keeps for the phase meter.
    /// </summary>
    public static class PhaseMeter
    {
        public static double PhaseMeter_PhaseFactor { get; set; } = 1.0;
    }
}
