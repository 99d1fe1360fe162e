/*
 * Holds an icon choice's label and its resource path and index.
 */
namespace WinBins.Services
{
    public class PresetIconOption
    {
        public string Label { get; set; }
        public string ResourcePath { get; set; }
        public int ResourceIndex { get; set; }
    }
}
