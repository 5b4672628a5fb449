/*
 * Recognises chords from 12-value pitch-class data, with all state kept in static fields shared by
 * every caller. Init parses the embedded chord table into ChordStructs as 12-bit interval masks
 * rooted at C, then calls Init_ChordMatrix to build the ChordMatrixItems grid of every root by
 * chord type, so Init must run before any detection. Detect_ChordMatrix scores all 12
 * transpositions of each chord against a pitch-class buffer and turns the scores into intensities.
 * It then picks TopChordMatrixItem, preferring a chord rooted on the given bass, and moves it to
 * the front of that bass's recent list; Clear resets these counters and lists. Detect_new and
 * DetectKey instead match an exact pitch-class mask, using ShiftBit to rotate patterns to each
 * root.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace nplay24
{
    /// <summary>
    /// One named chord candidate: Key is the chord's root (0 = C to 11 = B), and Bass differs from
    /// Key only for slash chords built by Detect_new.
    /// </summary>
    public class ChordName
    {
        public string Text;             // ChordName + bass name
        public int ChordIndex;          // chord index
        public int Key;                 // 調
        public int Bass;                // ベース音

    };

    /// <summary>
    /// One chord type parsed from the data table, always rooted at C.
    /// </summary>
    public class ChordStruct
    {
        public string Name;             // chord name
        /// <summary>
        /// Bit n set means the pitch n semitones above the root is a chord tone; bit 0 (the root)
        /// is always set, so C major ("47") is 0x91.
        /// </summary>
        public uint Bits;               // score板
        /// <summary>
        /// Number of set bits among the low 12, used to match note counts and to average scores.
        /// </summary>
        public int Count;          // bits の数
    };

    public static class ChordDetectorCore
    {
        /// <summary>
        /// One cell of the root by chord-type grid; Score is the raw match, Intensity its
        /// normalised 0..1 form, and PlayCount counts how often the cell was chosen since the last
        /// Clear.
        /// </summary>
        public class ChordMatrixItem
        {
            public double Intensity;
            public double Score;
            public ChordName ChordName;
            public int PlayCount;
        };

        // 調, Chord
        public static ChordMatrixItem[,] ChordMatrixItems;
        /// <summary>
        /// Number of chord types in the grid, equal to ChordStructs.Count after Init.
        /// </summary>
        public static int ChordCount = 0;

        /// <summary>
        /// Longest each per-bass recent-chord list may grow before its oldest entries are dropped.
        /// </summary>
        public static int BestChordCount = 7;
        /// <summary>
        /// Twelve lists indexed by bass pitch class, each holding recently chosen chords, most
        /// recent first.
        /// </summary>
        public static List<ChordMatrixItem>[] BestChordMatrixItems;

        /// <summary>
        /// Chord chosen by the last Detect_ChordMatrix call that found any signal; it keeps its old
        /// value when the buffer is silent.
        /// </summary>
        public static ChordMatrixItem TopChordMatrixItem;

        public static List<ChordStruct> ChordStructs = new List<ChordStruct>();

        public static uint[] ChordBits = new uint[12];

        /// <summary>
        /// Names for pitch classes 0 to 11 that are prefixed to chord-type names, so index 0 with
        /// type "m" gives "Cm".
        /// </summary>
        public static string[] KeyName = { "C", "Db", "D", "Eb", "E", "F", "Gb", "G", "Ab", "A", "Bb", "B" };
        public static string[] KeyNameMinorKey = { "C", "C#", "D", "Eb", "E", "F", "F#", "G", "G#", "A", "Bb", "B" };

        /// <summary>
        /// Rebuilds the grid with one item per root (first index, 0 to 11) and chord type (second
        /// index), and replaces the recent lists with empty ones, dropping any earlier counts.
        /// </summary>
        public static void Init_ChordMatrix(int count)
        {
            ChordCount = count;
            ChordMatrixItems = new ChordMatrixItem[12, ChordCount];
            for (int ci = 0; ci < ChordCount; ci++)
            {
                for (int ki = 0; ki < 12; ki++)
                {
                    ChordMatrixItem cmi = new ChordMatrixItem { Intensity = 0 };
                    cmi.ChordName = new ChordName()
                    {
                        ChordIndex = ci,
                        Key = ki,
                        Bass = ki,
                        Text = KeyName[ki] + ChordStructs[ci].Name,
                    };

                    ChordMatrixItems[ki, ci] = cmi;
                }
            }

            BestChordMatrixItems = new List<ChordMatrixItem>[12];
            for (int i = 0; i < 12; i++)
            {
                BestChordMatrixItems[i] = new List<ChordMatrixItem>();
            }
        }

        /// <summary>
        /// ChordMatrix items の消費カウンターなどをクリアー
        /// </summary>
        public static void Clear()
        {
            // Resets intensities and play counts in place and empties the recent lists; scores and
            // names stay, and Init_ChordMatrix must have run first.
            ChordMatrixItem[,] m = ChordMatrixItems;
            int rows = m.GetUpperBound(0);
            int cols = m.GetUpperBound(1);
            for (int r = m.GetLowerBound(0); r <= rows; r++)
            {
                for (int c = m.GetLowerBound(1); c <= cols; c++)
                {
                    ChordMatrixItem item = m[r, c];
                    item.Intensity = 0;
                    item.PlayCount = 0;
                }
            }

            foreach (var item in BestChordMatrixItems)
            {
                item.Clear();
            }
        }

        /// <summary>
        /// 新しいコード判定の処理
        /// </summary>
        /// <param name="keybuffer"></param>
        public static void Detect_ChordMatrix(double[] keybuffer, double[] bassbuffer, int bass)
        {
            // compare
            double max_cs = 0;
            // Root and chord index of the highest score; because the test below uses <=, a tie
            // goes to the later chord and root.
            int amax_bi = 0;
            int amax_ci = 0;

            double min_cs = double.MaxValue;
            for (int ci = 0; ci < ChordCount; ci++)
            {
                var cs = ChordStructs[ci];
                // ベース音選択 12音
                for (int bi = 0; bi < 12; bi++)
                {
                    // Rotates the C-rooted chord to root bi, so C major's 0x91 becomes 0x884 (D,
                    // G, B) for bi = 7.
                    uint bits = ShiftBit(cs.Bits, bi);

                    // chord と buffer のscore獲得
                    double score = 0;
                    for (int ki = 0; ki < 12; ki++)
                    {
                        bool flg = ((bits >> ki) & 1) == 1;
                        score += keybuffer[ki] * (flg ? 1 : 0);
                    }

                    // The sum is averaged over chord tones, but four-note chords divide by 3.5
                    // instead of 4, which lifts them slightly over triads that share three of
                    // their notes.
                    double cx = cs.Count;
                    if (cs.Count == 4)
                        cx = 3.5;
                    score = score / cx;
                    ChordMatrixItems[bi, ci].Score = score;

                    if (max_cs <= score)
                    {
                        amax_bi = bi;
                        amax_ci = ci;
                    }

                    max_cs = Math.Max(max_cs, score);
                    min_cs = Math.Min(min_cs, score);
                }
            }

            // normarize
            if (max_cs != 0)
            {
                double max_range = max_cs - min_cs;
                for (int ci = 0; ci < ChordCount; ci++)
                {
                    for (int ki = 0; ki < 12; ki++)
                    {
                        var item = ChordMatrixItems[ki, ci];
                        // Scales each score to 0..1 between the lowest and highest of this call.
                        double pp = (item.Score - min_cs) / max_range;
                        // Keeps only the top fifth of the range: pp = 0.9 becomes 0.5 and then
                        // intensity 0.25, while pp at or below 0.8 becomes 0.
                        pp = Math.Max(0, 1 - (1 - pp) * 5);
                        item.Intensity = Math.Pow(pp, 2);
                    }
                }

                // bass max
                double max_bs1 = 0;
                // Finds the strongest chord type whose root is the given bass; bass must be 0 to
                // 11 because it indexes the grid row.
                int bass_max = -1;
                for (int ci = 0; ci < ChordCount; ci++)
                {
                    if (max_bs1 < ChordMatrixItems[bass, ci].Intensity)
                    {
                        max_bs1 = ChordMatrixItems[bass, ci].Intensity;
                        bass_max = ci;
                    }
                }

                ChordMatrixItems[amax_bi, amax_ci].PlayCount++;
                // The bass-rooted chord wins only when its intensity is above 0.5, which needs a
                // normalised score above about 0.94; otherwise the overall best chord is used and
                // its root becomes the bass for the recent-list update.
                if (bass_max != -1 && max_bs1 > 0.5)
                {
                    // 重なった部分があるとき　ChordからBass音にする
                    TopChordMatrixItem = ChordMatrixItems[bass, bass_max];
                    TopChordMatrixItem.PlayCount++;
                }
                else
                {
                    // 見つからないときは最大スコアのコード
                    TopChordMatrixItem = ChordMatrixItems[amax_bi, amax_ci];
                    bass = amax_bi;
                }
            }

            // ベストコードのリストに挿入 -> List<>
            // 同一ならそのままで、新規ならば上に挿入する。
            // A silent buffer scores nothing, so no chord was found and the lists stay as they are.
            if (max_cs == 0) return;

            // Move-to-front update: an entry already in the list is removed and reinserted at
            // index 0, so each chord appears at most once and the list stays ordered by recency.
            var bchords = BestChordMatrixItems[bass];
            bchords.Remove(TopChordMatrixItem);
            bchords.Insert(0, TopChordMatrixItem);
            while (bchords.Count > BestChordCount)
            {
                bchords.RemoveAt(bchords.Count - 1);
            }

        }

        /// <summary>
        /// Chord table parsed by Init: the first field is a name starting with a placeholder root
        /// letter, and the second is interval characters (0 to 9, then a to o for 10 to 24, taken
        /// mod 12). Init reads only these two fields, and lines starting with ';' are skipped.
        /// </summary>
        private static string data = @"
C,      47		,20,,,,r1M3P5
Cm,     37		,20,,,,r1m3P5
;*
C7,     47a		,20,,,,r1M3P5m7
CM7,    47b		,20,,,,r1M3P5M7
Cm7,    37a		,20,,,,r1m3P5m7
Cm7-5,  36a		,10,,,,r1m3-5m7
CM7-5,  46b		,10,,,,r1M3-5M7
Cm7+5,  38a		,10,,,,r1m3+5m7
Cadd9,  47e		,10,,,,r1M3P5_9
;Cm-5,   36		,10,,,,r1m3-5
;Cm7/F,  37a		,15,,,,r1m3P5m7
;Cm7/A#, 37a		,10,,,,r1m3P5m7
;Cm/D,   37      ,10,,,,r1m3P5
;Cm/D#,  37		,15,,,,r1m3P5
;Cm/G,   37		,15,,,,r1m3P5
Cblk,   6ae     ,15,,,,r1-5m7+9
Cdim7,  369		,15,,,,r1m3-5-7
;Cdim,  36		,15,,,,r1m3-5
;Caug,   48		,15,,,,r1M3+5
Csus2,  27		,15,,,,r1M2P5
;C7sus2,  27a	,15,,,,r1M2P5m7
Csus4,  57		,15,,,,r1P4P5
C7sus4, 57a		,15,,,,r1P4P5m7
;C/D,    47		,10,,,,r1M3P5
;C/E,    47		,15,,,,r1M3P5
;C/F,    47		,10,,,,r1M3P5
;C/G,    47		,15,,,,r1M3P5
;C/A#,   47		,10,,,,r1M3P5
C6,     479		,10,,,,r1M3P5M6
Cm6,    379		,10,,,,r1m3P5M6
;CmM7,   37b		,10,,,,r1m3P5M7
;C9,     47ae	,10,,,,r1M3P5m7 9
;Cm9,    37ae	,10,,,,r1m3P5m7 9
;CM9,    47be	,10,,,,r1M3P5M7 9
;C9sus4, 57ae	,10,,,,r1P4P5m7 9
;C69,    479e	,10,,,,r1M3P5M6 9
;Cm69,   379e	,10,,,,r1m3P5M6 9
C-5,    46		,10,,,,r1M3-5
C7-5,   46a		,10,,,,r1M3-5m7
C7+5,   48a		,10,,,,r1M3+5m7
;C11,    47ah	,10,,,,r1M3P5m711
;C13,    47ael	,10,,,I,r1M3P5m71113
C4.4,    5af,     10,,,,r1P4m7+9
;C4.3,    5a,      10
;Cm11,   37ah    ,10
;CM11,   47bh    ,10
;C13,   47ahl	,10
;Cm13,   37ahl   ,10   
;CM13,   47bhl   ,10
;C-9 13, 479ad	,10
;C-9,    47d		,10
;C+9,    47f		,10
;C7-9,   47ad	,10
;C7+9,   47af	,10
";

        /// <summary>
        /// data文字を、変換し ChordStructs に入れる。
        /// </summary>
        public static void Init()
        {
            // Empties the table first, so a second Init call does not append duplicate chord
            // types.
            ChordStructs.Clear();
            string[] lines = data.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var l in lines)
            {
                {
                    string line = l.Trim();
                    if (line.StartsWith("*"))
                        return;

                    // A ';' after the first character starts a trailing comment; the line is cut
                    // before it.
                    int comment = line.IndexOf(";");
                    if (comment >= 1)
                        line = line.Substring(0, comment - 1).Trim();

                    if (line.Length > 1 && !line.StartsWith("#") && !line.StartsWith(";"))
                    {
                        string[] ww = line.Split(',');
                        if (ww.Length >= 2)
                        {
                            // Drops the placeholder root letter, so "C" yields the empty name for
                            // the major triad and "Cm7" yields "m7".
                            string chordname = ww[0].Trim().Substring(1);
                            string? str = ww[1].Trim();

                            // ビットは音楽学順 (つまりハ長調)、かつbit 0へ８ビット目を入れておく(つまりｃメジャーコード）
                            uint bits = 1;
                            // Each interval character sets one bit; for "47e" the 'e' is 14, which
                            // folds to 2, so the ninth is stored as bit 2 beside bits 0, 4 and 7.
                            foreach (char ch in str)
                            {
                                bits |= 1U << GetIntervalFromChar(ch);
                            }

                            // 和音情報を ChordStructs に加えておく。
                            ChordStructs.Add(new ChordStruct
                            {
                                Name = chordname,
                                Bits = bits,
                                Count = CountBit(bits)
                            });
                        }
                    }
                }
            }

            // The grid is sized from the parsed chord count, so it matches ChordStructs whenever
            // Init runs to the end.
            Init_ChordMatrix(ChordStructs.Count);

            return;
        }

        // bass はベース音が 0 ～ 11
        // bits はベース音0でスタートする。
        public static int Detect_new(int bass, bool onbass, uint bits, ref List<ChordName> chordNames)
        {
            // Appends to chordNames every chord type whose rotation equals bits exactly, and
            // returns how many it added; only types with the same note count are tried.
            int cnt = 0;
            int d = CountBit(bits);

            // Folds any non-negative pitch or note number to a pitch class, so 60 becomes 0.
            bass = bass % 12;

            for (int i = 0; i < ChordStructs.Count; i++)
            {
                var cs = ChordStructs[i];
                if (cs.Count == d)
                {
                    if (onbass)
                    {
                        for (int k = 0; k < 12; k++)
                        {
                            var shifted = ShiftBit(cs.Bits, k);
                            // The gap is a plain index difference, so bass 11 with root 0 counts
                            // as 11; roots 0 or 1 away from the bass are not reported as slash
                            // chords.
                            var distance = Math.Abs(bass - k);
                            if (shifted == bits && distance > 1)
                            {
                                chordNames.Add(new ChordName() { Text = KeyName[k] + cs.Name + "/" + KeyName[bass], Key = k, ChordIndex = i, Bass = bass });
                                cnt++;
                            }
                        }
                    }
                    // バス音の音が含まれているか？
                    else if (ShiftBit(cs.Bits, bass) == bits)
                    {
                        chordNames.Add(new ChordName() { Text = KeyName[bass] + cs.Name, Key = bass, ChordIndex = i, Bass = bass });
                        cnt++;
                    }
                }
            }
            return cnt;
        }

        /// <summary>
        /// 長音階と一致する調を返す.
        /// </summary>
        /// <param name="bits"></param>
        /// <returns></returns>
        public static int DetectKey(uint bits)
        {
            // Returns the first root at which the major-scale pattern equals bits exactly, or -1;
            // a mask with any extra or missing note matches no key.
            for (int i = 0; i < 12; i++)
            {
                // 長音階
                if (ShiftBit(0xAB5u, i) == bits)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Rotates a 12-bit pitch-class mask upward by shift semitones, wrapping bits that pass bit
        /// 11 back to bit 0; u must fit in 12 bits.
        /// </summary>
        public static uint ShiftBit(uint u, int shift)
        {
            shift = shift % 12;
            if (shift == 0)
                return u;

            // Example: 0x91 shifted by 7 gives 0x4880; the low 12 bits 0x880 and the overflow 0x4
            // combine to 0x884.
            uint shiftbits = u << shift;
                                                    // 12bit をはみ出した分があったら
            return (shiftbits & 0xFFF) | (shiftbits >> 12);
        }

        /// <summary>
        /// Counts set bits only among the low 12 positions; higher bits are ignored.
        /// </summary>
        public static int CountBit(uint u)
        {
            int cnt = 0;
            if (u == 0)
                return 0;

            for (int i = 0; i < 12; i++)
            {
                if (((u >> i) & 1) == 1)
                {
                    cnt++;
                }
            }
            return cnt;
        }

        /// <summary>
        /// Same letter mapping as GetIntervalFromChar, but decimal strings are parsed, so "11"
        /// gives 11; text that is neither returns -1 before any folding.
        /// </summary>
        public static int GetIntervalFromString(string ss)
        {
            int ii = 0;
            if (ss == "a")
                ii = 10;
            else if (ss == "b")
                ii = 11;
            else if (ss == "c")
                ii = 12;
            else if (ss == "d")
                ii = 13;
            else if (ss == "e")
                ii = 14;
            else if (ss == "f")
                ii = 15;
            else if (ss == "g")
                ii = 16;
            else if (ss == "h")
                ii = 17;
            else if (ss == "i")
                ii = 18;
            else if (ss == "j")
                ii = 19;
            else if (ss == "k")
                ii = 20;
            else if (ss == "l")
                ii = 21;
            else if (ss == "m")
                ii = 22;
            else if (ss == "n")
                ii = 23;
            else if (ss == "o")
                ii = 24;

            else if (!int.TryParse(ss, out ii))
                return -1;

            // Folds compound intervals to pitch classes: 14 (a ninth) becomes 2 and 17 becomes 5.
            return ii % 12;
        }


        /// <summary>
        /// Maps one table character to a semitone offset: digits give their value, and the letters
        /// a to o give 10 to 24.
        /// </summary>
        public static int GetIntervalFromChar(char ss)
        {
            int ii = 0;
            if (ss == 'a')
                ii = 10;
            else if (ss == 'b')
                ii = 11;
            else if (ss == 'c')
                ii = 12;
            else if (ss == 'd')
                ii = 13;
            else if (ss == 'e')
                ii = 14;
            else if (ss == 'f')
                ii = 15;
            else if (ss == 'g')
                ii = 16;
            else if (ss == 'h')
                ii = 17;
            else if (ss == 'i')
                ii = 18;
            else if (ss == 'j')
                ii = 19;
            else if (ss == 'k')
                ii = 20;
            else if (ss == 'l')
                ii = 21;
            else if (ss == 'm')
                ii = 22;
            else if (ss == 'n')
                ii = 23;
            else if (ss == 'o')
                ii = 24;
            else
                ii = ss - '0';

            // The result is in 0..11 for digits and the listed letters, ready to use as a shift
            // count.
            return ii % 12;
        }
    }
}
