using System;
using System.Collections.Generic;

namespace nplay24
{
    /// <summary>
    /// A built-in layout: ConfigText is a meter section as createConfigText(true) writes it.
    /// </summary>
    public class LayoutPreset
    {
        public string Title { get; set; } = "";
        public string ConfigText { get; set; } = "";

        public static List<LayoutPreset> Items { get; } = new List<LayoutPreset>
        {
            create("Waveforms", "Level,True,False", "Wave,True,False", "FastWave,True,False", "Sonogram,True,False", "Chord,False,True"),
            create("Spectrum", "Level,True,False", "EQ,True,False", "Keyboard,True,False", "Spectrum,True,False", "Chord,False,True"),
            create("Chords", "Keyboard,True,False", "Wave,True,False", "Chord,True,True,40,60,320,320,0,0,0,1"),
        };

        /// <summary>
        /// Each meter is "name,enabled,floating" with its placement, or -1 sizes for none; the
        /// browser and the controller stay shown.
        /// </summary>
        private static LayoutPreset create(string title, params string[] meters)
        {
            var lines = new List<string> { "#NPLAY24_METER", "IsEnabledController True", "IsEnabledFileBrowser True" };
            foreach (var m in meters)
            {
                lines.Add("Meter " + (m.Split(',').Length == 3 ? m + ",0,0,-1,-1,0,0,0,0" : m));
            }
            return new LayoutPreset { Title = title, ConfigText = string.Join(Environment.NewLine, lines) };
        }
    }
}
