namespace nplay24
{
    /// <summary>
    /// Only the camera values the config keeps for the mesh meter.
    /// </summary>
    public static class MeshMeter
    {
        public static double CamDist { get; set; } = 3.0;
        public static double CamDY { get; set; }
        public static double RotY { get; set; }
        public static bool MeshMeter_Autocam { get; set; }
    }
}
