/*
 * Keeps the starred items in memory, keyed by lowercased path, and saves them to a text file in
 * the configuration directory. UpdateStar adds or drops entries as an item's star changes, and
 * GetStarItem and GetIsStar look them up with the same lowercasing. SaveBookmarks writes one
 * encoded line per entry, and LoadBookmarks rebuilds the dictionary from those lines. File errors
 * in both are shown in a message box, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace nplay24
{
    static class Bookmark
    {
        /// <summary>
        /// Keys are lowercased paths, so lookups through this class ignore case.
        /// </summary>
        public static Dictionary<string, BItem> BookmarkDic = new Dictionary<string, BItem>();

        public static void UpdateStar(BItem bitem, bool star)
        {
            if (bitem == null) return;

            bitem.IsStar = star;

            string address = bitem.Path.ToLower();

            // Starring an item already present keeps the stored entry as it is, and unstarring an
            // absent one changes nothing.
            if (BookmarkDic.TryGetValue(address, out _))
            {
                if (!star)
                {
                    BookmarkDic.Remove(address);
                }
            }
            else
            {
                if (star)
                    BookmarkDic.Add(address, bitem.Clone());
            }
        }

        public static BItem GetStarItem(string path)
        {
            string address = path.ToLower();
            if (BookmarkDic.TryGetValue(address, out BItem bitem))
            {
                // Returns the stored instance itself.
                return bitem;
            }
            return null;
        }

        public static bool GetIsStar(string path)
        {
            string address = path.ToLower();
            return BookmarkDic.ContainsKey(address);
        }

        public static void SaveBookmarks()
        {
            StringBuilder sb = new StringBuilder();

            foreach (var kvp in Bookmark.BookmarkDic)
            {
                sb.AppendLine(kvp.Value.Encode());
            }

            string bookmarks = getBookmarksFile();

            try
            {
                // Replaces the whole file, so an empty dictionary leaves it empty.
                File.WriteAllText(bookmarks, sb.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public static void LoadBookmarks()
        {
            string bookmarks = getBookmarksFile();
            // Cleared before the existence check, so a missing file leaves no bookmarks.
            Bookmark.BookmarkDic.Clear();

            if (!File.Exists(bookmarks))
                return;

            try
            {
                string[] lines = File.ReadAllLines(bookmarks);

                foreach (var line in lines)
                {
                    if (line.StartsWith("#"))
                        continue;

                    BItem bookmark = new BItem();
                    if (bookmark.Decode(line))
                    {
                        // A second line whose path differs only in case makes Add throw, and the
                        // catch then shows the message and stops reading the remaining lines.
                        Bookmark.BookmarkDic.Add(bookmark.Path?.ToLower(), bookmark);
                    }
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private static string getBookmarksFile()
        {
            return System.IO.Path.Combine(MainWindow.GetConfigDirectory(), "Bookmarks.txt");
        }
    }
}
