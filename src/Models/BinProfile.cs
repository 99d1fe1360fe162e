using System;
using System.Collections.Generic;

namespace WinBins.Models
{
    /// <summary>
    /// A named set of bins shown on the taskbar together; applying it enables exactly the bins
    /// whose ids are listed.
    /// </summary>
    public class BinProfile
    {
        // The id is made here because the manager reads it right after creating the profile.
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 10);
        public string Name { get; set; } = string.Empty;
        public List<string> EnabledBinIds { get; set; } = new List<string>();
    }
}
