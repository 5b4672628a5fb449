/*
 * Holds integer layout, position and column-width values plus one flag as public fields; as a
 * value type, assigning it copies every field.
 */
namespace nplay24
{
    public struct BrowserData
    {
        public int dy;
        public int y0;
        public int Top;
        public int displayItems;
        public int cursor;
        public int playing;
        public int mouseover;
        public bool mouseoverOnPlayMark;
        public int w_title;
        public int w_artist;
        public int w_album;
        public int w_year;
        public int left_x;
        public int scrollbar_width;
        public int scrollbar_height;
    }
}
