/*
 * Holds the version string and its "v"-prefixed display form.
 */
namespace WinBins
{
    public static class AppVersion
    {
        public const string Current = "1.5.7";
        public static string Display { get { return "v" + Current; } }
    }
}
