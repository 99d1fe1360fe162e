namespace WinBins.Services
{
    /// <summary>
    /// Outcome of one release lookup; Success is false when no server answered usefully and
    /// ErrorMessage then says why.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public string ReleaseUrl { get; set; }
        public bool IsUpdateAvailable { get; set; }
    }
}
