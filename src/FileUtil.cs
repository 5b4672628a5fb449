/*
 * Fills a BItem with title, artist, album, year, track and optionally a cover image read from its
 * file. For MP3 files ReadTag takes the track number from TagLib, then tries its own ID3v2 parser
 * and, if that finds no ID3v2 header, the ID3v1 block exposed by NAudio's Mp3FileReader. Other
 * files, and MP3s where both fail, are read entirely through TagLib. Picture bytes from either
 * path become WPF BitmapImages through getImage or an inline stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;

namespace nplay24
{
    public class FileUtil
    {
        /// <summary>
        /// Stripped from both ends of ID3v2 text; a UTF-16 byte-order mark decodes to U+FEFF and
        /// stays in the string, so it is removed here.
        /// </summary>
        private static char[] trimChars = new char[] { '\uFEFF', '\u200B', '\0' };

        /// <summary>
        /// Returns true once any reader has filled the item; with picture false no image is
        /// decoded.
        /// </summary>
        public static bool ReadTag(BItem bi, bool picture = false)
        {
            if (Path.GetExtension(bi.Path).ToLower() == ".mp3")
            {
                // An unreadable or corrupt MP3 returns false, as the TagLib fallback below does.
                try
                {
                    using (TagLib.File tf = TagLib.File.Create(bi.Path))
                    {
                        bi.Track = (int)tf.Tag.Track;
                    }
                }
                catch
                {
                    return false;
                }

                // ReadMp3TagV2 reports success whenever the file starts with a supported ID3v2
                // header, even if no known frame was found, so the ID3v1 reader runs only for
                // files without one.
                bool ok = ReadMp3TagV2(bi, picture);
                if (ok)
                    return ok;

                ok = ReadMp3TagV1(bi);
                if (ok)
                    return ok;
            }

            try
            {
                using TagLib.File file = TagLib.File.Create(bi.Path);
                // TagLib supplies the year as a number, so a missing year is stored as its numeric
                // text rather than an empty string.
                bi.Year = file.Tag.Year.ToString();
                bi.Album = file.Tag.Album;
                bi.Artist = file.Tag.FirstPerformer;
                bi.Title = file.Tag.Title;
                bi.Track = (int)file.Tag.Track;
                // Only the first embedded picture is used.
                if (picture && file.Tag.Pictures.Length != 0)
                {
                    MemoryStream ms = new MemoryStream(file.Tag.Pictures[0].Data.Data);
                    ms.Seek(0, SeekOrigin.Begin);
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = ms;
                    image.EndInit();
                    bi.ImageSource = image;
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the fixed ID3v1 layout after the "TAG" marker: 30-byte title, artist and album
        /// fields and a 4-byte year, each decoded as Shift_JIS and stripped of NUL and space
        /// padding. Any exception returns false.
        /// </summary>
        public static bool ReadMp3TagV1(BItem bi)
        {
            try
            {
                using (var reader = new NAudio.Wave.Mp3FileReader(bi.Path))
                {
                    byte[] tag = reader.Id3v1Tag;
                    Encoding enc = Encoding.GetEncoding("Shift_JIS");
                    char[] trim = new char[] { '\0', ' ' };
                    bi.Title = enc.GetString(tag, 3, 30).TrimEnd(trim);
                    bi.Artist = enc.GetString(tag, 33, 30).TrimEnd(trim);
                    bi.Album = enc.GetString(tag, 63, 30).TrimEnd(trim);
                    bi.Year = enc.GetString(tag, 93, 4).TrimEnd(trim);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Parses an ID3 version 2.2, 2.3 or 2.4 tag at the start of the file. Version 2.2 frames
        /// have 3-character ids and 3-byte sizes with no flags, while 2.3 and 2.4 frames have
        /// 4-character ids, 4-byte sizes and 2 flag bytes. Only the item fields whose frames are
        /// found are overwritten.
        /// </summary>
        public static bool ReadMp3TagV2(BItem bi, bool picture = false)
        {
            using (FileStream fs = File.OpenRead(bi.Path))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                byte[] header = reader.ReadBytes(10);
                if (header.Length < 10)
                    return false;
                int idSize;
                if (header[0] == 'I' && header[1] == 'D' && header[2] == '3' && header[3] == 4)
                    idSize = 4;
                else if (header[0] == 'I' && header[1] == 'D' && header[2] == '3' && header[3] == 3)
                    idSize = 4;
                else if (header[0] == 'I' && header[1] == 'D' && header[2] == '3' && header[3] == 2)
                    idSize = 3;
                else
                    return false;

                // The size is stored as synchsafe bytes of 7 bits each.
                int size = header[6] << 21 | header[7] << 14 | header[8] << 7 | header[9];
                // Example: size bytes 0, 0, 2, 1 give 2 × 128 + 1 = 257. A tag claiming more bytes
                // than the file holds is cut to what remains.
                if (size < 0)
                    return false;
                long remaining = fs.Length - fs.Position;
                if (size > remaining)
                    size = (int)Math.Max(0, remaining);
                byte[] body = reader.ReadBytes(size);
                var frames = new Dictionary<string, string>();

                int pos = 0;
                while (pos < body.Length)
                {
                    // A zero byte where a frame id would start marks the padding after the last
                    // frame.
                    if (body[pos] == 0)
                        break;

                    // Gives 10 bytes for versions 2.3 and 2.4 and 6 for 2.2; a header that would
                    // run past the body stops parsing.
                    int frameHeaderSize = idSize * 2 + (idSize == 4 ? 2 : 0);
                    if (frameHeaderSize > body.Length - pos)
                        break;

                    string id = Encoding.ASCII.GetString(body, pos, idSize);
                    pos += idSize;

                    int frameSize = 0;
                    if (idSize == 3)
                        frameSize = body[pos] << 16 | body[pos + 1] << 8 | body[pos + 2];
                    else if (idSize == 4 && header[3] == 4)
                        // Version 2.4 frame sizes are synchsafe, like the tag size.
                        frameSize = body[pos] << 21 | body[pos + 1] << 14 | body[pos + 2] << 7 | body[pos + 3];
                    else if (idSize == 4)
                        frameSize = body[pos] << 24 | body[pos + 1] << 16 | body[pos + 2] << 8 | body[pos + 3];
                    pos += idSize;

                    // flags
                    if (idSize == 4)
                        pos += 2;

                    // A frame claiming more bytes than remain stops parsing, so the indexing below
                    // stays inside body for text frames.
                    if (frameSize < 0 || frameSize > body.Length - pos)
                        break;

                    // Text frames begin with one encoding byte, and the remaining frameSize - 1
                    // bytes are the text; a repeated id keeps the last value.
                    if (id[0] == 'T' && frameSize >= 1)
                    {
                        Encoding enc = Encoding.Unicode;
                        // Encoding byte 0 is read as Shift_JIS and not Latin-1, so Japanese text
                        // works. Byte 1 defaults to little-endian UTF-16 unless a big-endian BOM
                        // follows, byte 2 is big-endian UTF-16 and byte 3 is UTF-8.
                        switch (body[pos++])
                        {
                            case 0:
                                enc = Encoding.GetEncoding("Shift_JIS");
                                break;
                            case 1:
                                if (pos + 1 < body.Length && body[pos] == 0xFE && body[pos + 1] == 0xFF)
                                    enc = Encoding.BigEndianUnicode;
                                break;
                            case 2:
                                enc = Encoding.BigEndianUnicode;
                                break;
                            case 3:
                                enc = Encoding.UTF8;
                                break;
                        }
                        string text = enc.GetString(body, pos, frameSize - 1);
                        pos += frameSize - 1;
                        frames[id] = text;
                    }
                    else
                    {
                        if (picture)
                        {
                            try
                            {
                                // APIC layout: encoding byte, NUL-ended MIME type, picture-type
                                // byte, then a description whose terminator width depends on the
                                // encoding. Example with encoding 0, "image/jpeg" and an empty
                                // description: the scan stops at pos + 11, jumps to pos + 13, and
                                // the image starts at pos + 14, with frameSize - 14 bytes.
                                int end = pos + frameSize;
                                if (id == "APIC")
                                {
                                    // encoding, MIME type, picture type, description
                                    int p = pos + 1;
                                    while (p < end && body[p] != 0)
                                        p++;
                                    p += 2;
                                    // A UTF-16 description (encoding 1 or 2) ends with two zero bytes.
                                    int step = body[pos] == 1 || body[pos] == 2 ? 2 : 1;
                                    while (p < end && (body[p] != 0 || body[p + step - 1] != 0))
                                        p += step;
                                    p += step;
                                    int len = frameSize - (p - pos);
                                    byte[] image = new byte[len];
                                    Array.Copy(body, p, image, 0, len);
                                    bi.ImageSource = getImage(image);
                                }
                                else if (id == "PIC")
                                {
                                    // encoding, format, picture type, description
                                    int p = pos + 5;
                                    int step = body[pos] == 1 ? 2 : 1;
                                    while (p < end && (body[p] != 0 || body[p + step - 1] != 0))
                                        p += step;
                                    p += step;
                                    int len = frameSize - (p - pos);
                                    byte[] image = new byte[len];
                                    Array.Copy(body, p, image, 0, len);
                                    bi.ImageSource = getImage(image);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Every non-text frame, including pictures, is stepped over by its
                        // declared size.
                        pos += frameSize;
                    }
                }

                // Version 2.3 and 2.4 ids are used for 4-character tags and version 2.2 ids for
                // 3-character ones.
                if (idSize == 4)
                {
                    if (frames.TryGetValue("TIT2", out string title))
                        bi.Title = title?.Trim(trimChars);
                    if (frames.TryGetValue("TPE1", out string artist))
                        bi.Artist = artist?.Trim(trimChars);
                    if (frames.TryGetValue("TALB", out string album))
                        bi.Album = album?.Trim(trimChars);
                    if (frames.TryGetValue("TYER", out string year))
                        bi.Year = year?.Trim(trimChars);
                    // Version 2.4 keeps the year at the start of the TDRC timestamp instead.
                    else if (frames.TryGetValue("TDRC", out string date))
                        bi.Year = date?.Trim(trimChars).Split('-')[0];
                }
                else if (idSize == 3)
                {
                    if (frames.TryGetValue("TT2", out string title))
                        bi.Title = title?.Trim(trimChars);
                    if (frames.TryGetValue("TP1", out string artist))
                        bi.Artist = artist?.Trim(trimChars);
                    if (frames.TryGetValue("TAL", out string album))
                        bi.Album = album?.Trim(trimChars);
                    if (frames.TryGetValue("TYE", out string year))
                        bi.Year = year?.Trim(trimChars);
                }

                // A title of one character or less is replaced by the item's Name; an artist or
                // album that short is blanked.
                if (bi.Title != null && bi.Title.Length <= 1)
                    bi.Title = bi.Name;
                if (bi.Artist != null && bi.Artist.Length <= 1)
                    bi.Artist = "";
                if (bi.Album != null && bi.Album.Length <= 1)
                    bi.Album = "";
            }
            // Reached for any supported header, whether or not a frame set a field.
            return true;
        }

        /// <summary>
        /// OnLoad decodes the file during EndInit, so the file is not held open afterwards; any
        /// failure, such as a relative path, returns null.
        /// </summary>
        public static BitmapImage LoadImage(string path)
        {
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// OnLoad is required here because the MemoryStream is disposed when the using block ends;
        /// decoding happens in EndInit while the stream is still open. Undecodable bytes give null.
        /// </summary>
        public static BitmapImage getImage(byte[] buf)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(buf))
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = ms;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    return image;
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
