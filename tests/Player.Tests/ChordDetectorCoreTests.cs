/*
 * Exercises ChordDetectorCore, whose state is static. The constructor calls Init before every
 * test, because xUnit builds a new instance per test. Each Detect_ChordMatrix call leaves its
 * answer in TopChordMatrixItem and in the lists of BestChordMatrixItems. The later tests cover the
 * bit-mask helpers.
 */
using nplay24;
using Xunit;

public class ChordDetectorCoreTests
{
    public ChordDetectorCoreTests()
    {
        ChordDetectorCore.Init();
    }

    /// <summary>
    /// Sets each listed pitch class to 1 and the rest to 0, so chroma(0, 4, 7) marks C, E and G.
    /// </summary>
    private static double[] chroma(params int[] pitchClasses)
    {
        var c = new double[12];
        foreach (var pc in pitchClasses) c[pc] = 1;
        return c;
    }

    [Fact]
    public void Init_LoadsTheChordTableIntoTheMatrix()
    {
        Assert.Equal(20, ChordDetectorCore.ChordCount);
        // D is row 2 and Am is row 9, so the first index is the root pitch class.
        Assert.Equal("D", ChordDetectorCore.ChordMatrixItems[2, 0].ChordName.Text);
        Assert.Equal("Am", ChordDetectorCore.ChordMatrixItems[9, 1].ChordName.Text);
        // 0x091 sets bits 0, 4 and 7, the same pitch classes as chroma(0, 4, 7).
        Assert.Equal(0x091u, ChordDetectorCore.ChordStructs[0].Bits);
    }

    [Fact]
    public void DetectChordMatrix_ReportsCMajorAndFilesItUnderItsBass()
    {
        // Bass 0 is the triad's own root, so the winner goes into list 0.
        ChordDetectorCore.Detect_ChordMatrix(chroma(0, 4, 7), new double[12], 0);

        var top = ChordDetectorCore.TopChordMatrixItem;
        Assert.Equal("C", top.ChordName.Text);
        Assert.Same(top, ChordDetectorCore.BestChordMatrixItems[0][0]);
    }

    [Fact]
    public void DetectChordMatrix_WeakBassChordFallsBackToTheStrongestChord()
    {
        // Chords rooted on A score too low here, so C wins and is filed under C, not A.
        ChordDetectorCore.Detect_ChordMatrix(chroma(0, 4, 7), new double[12], 9);

        Assert.Equal("C", ChordDetectorCore.TopChordMatrixItem.ChordName.Text);
        Assert.Empty(ChordDetectorCore.BestChordMatrixItems[9]);
        Assert.Same(ChordDetectorCore.TopChordMatrixItem, ChordDetectorCore.BestChordMatrixItems[0][0]);
    }

    [Fact]
    public void DetectChordMatrix_SilenceFilesNoChord()
    {
        // A C chord is detected first, so the check below shows that silence adds nothing to list
        // 2 even right after a detection.
        ChordDetectorCore.Detect_ChordMatrix(chroma(0, 4, 7), new double[12], 0);
        ChordDetectorCore.Detect_ChordMatrix(new double[12], new double[12], 2);

        Assert.Empty(ChordDetectorCore.BestChordMatrixItems[2]);
    }

    [Fact]
    public void DetectNew_NamesPlainAndSlashChords()
    {
        var names = new List<ChordName>();
        Assert.Equal(1, ChordDetectorCore.Detect_new(0, false, 0x091, ref names));
        Assert.Equal("C", names[0].Text);

        names.Clear();
        // With the slash flag set and bass 4, the C triad is named over E.
        Assert.Equal(1, ChordDetectorCore.Detect_new(4, true, 0x091, ref names));
        Assert.Equal("C/E", names[0].Text);

        // A root one semitone from the bass is not named as a slash chord.
        names.Clear();
        Assert.Equal(0, ChordDetectorCore.Detect_new(1, true, 0x091, ref names));
    }

    [Fact]
    public void DetectKey_FindsTheMajorScaleOrNone()
    {
        // 0xAB5 sets bits 0, 2, 4, 5, 7, 9 and 11, a major scale on C. Rotated by 7 it starts on
        // G, so 7 comes back, while a bare triad matches no scale.
        Assert.Equal(7, ChordDetectorCore.DetectKey(ChordDetectorCore.ShiftBit(0xAB5, 7)));
        Assert.Equal(-1, ChordDetectorCore.DetectKey(0x091));
    }

    [Fact]
    public void ShiftBit_RotatesWithinTwelveBits()
    {
        // Bits 0, 4 and 7 move to 2, 6 and 9, giving 0x244. Bit 11 shifted by one wraps to bit 0.
        Assert.Equal(0x244u, ChordDetectorCore.ShiftBit(0x091, 2));
        Assert.Equal(0x001u, ChordDetectorCore.ShiftBit(0x800, 1));
    }
}
