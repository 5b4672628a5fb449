/*
 * Holds one browser row's file data and turns it into a single tab-separated bookmark line and
 * back. Encode and Decode use the same nine-field order.
 */
using System;
using System.Linq;
using System.Windows.Media;

namespace nplay24
{
    /// <summary>
    /// One row of the browser: a folder or an audio file with its tags.
    /// </summary>
    public class BItem
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string Album { get; set; } = "";
        public string Year { get; set; } = "";
        public int Track { get; set; }
        public bool IsDir { get; set; }
        public bool IsStar { get; set; }
        public ImageSource? ImageSource { get; set; }

        /// <summary>
        /// Uses the tag title when there is one and the file name otherwise, so an untagged file
        /// still shows and sorts by its name.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Title) ? Name : Title;

        public BItem Clone()
        {
            // This is a shallow copy: ImageSource is the same object in both copies.
            return (BItem)MemberwiseClone();
        }

        // Bookmark file line: Path, Name, Title, Artist, Album, Year, Track, IsDir, IsStar, tab-separated.
        public string Encode()
        {
            var fields = new[] { Path, Name, Title, Artist, Album, Year, Track.ToString(), IsDir.ToString(), IsStar.ToString() };
            // Tabs and line breaks inside a value become spaces, so the line always splits back
            // into exactly nine fields.
            return string.Join("\t", fields.Select(f => (f ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
        }

        public bool Decode(string line)
        {
            var f = line.Split('\t');
            if (f.Length != 9 || f[0] == "")
                return false;
            // Any bad field rejects the whole line before a property is set, so a failed Decode
            // leaves the item as it was.
            if (!int.TryParse(f[6], out var track) || !bool.TryParse(f[7], out var isDir) || !bool.TryParse(f[8], out var isStar))
                return false;

            Path = f[0];
            Name = f[1];
            Title = f[2];
            Artist = f[3];
            Album = f[4];
            Year = f[5];
            Track = track;
            IsDir = isDir;
            IsStar = isStar;
            return true;
        }
    }
}
