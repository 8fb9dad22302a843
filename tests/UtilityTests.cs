using System;
using System.IO;
using System.Linq;
using Utility.DefectCorrection;
using Utility.ModifyRegistry;
using Xunit;

public class UtilityTests
{
    const int Size = 8;

    // A binary defect map: 32-byte header (big-endian fields), then one bit a pixel, MSB first
    static string BinaryMap(int width, int height, FileType type, int version = 2, int format = 1, int extraBytes = 0, params (int X, int Y)[] defects)
    {
        int mapWidth = type == FileType.Bin2X2Hfw ? width / 2 : width, mapHeight = type == FileType.Bin2X2Hfw ? height / 2 : height;
        byte[] data = new byte[32 + (mapWidth * mapHeight + 7) / 8 + extraBytes];
        void Put(int offset, int value) { data[offset] = (byte)(value >> 8); data[offset + 1] = (byte)value; }
        Put(0, version);
        Put(20, width);
        Put(22, height);
        Put(24, (int)type);
        Put(26, format);
        foreach (var (x, y) in defects)
            data[32 + (y * mapWidth + x) / 8] |= (byte)(0x80 >> ((y * mapWidth + x) % 8));
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat2");
        File.WriteAllBytes(path, data);
        return path;
    }

    static string TextMap(int width, int height, params (int X, int Y)[] defects)
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, Defects.Map(width, height, defects));
        return path;
    }

    static ushort[] Frame(int width, int height, Func<int, int, int> value)
    {
        return Enumerable.Range(0, width * height).Select(i => (ushort)value(i % width, i / width)).ToArray();
    }

    // Applies the map to the frames, stored one after another, as the program does; removes the map
    static unsafe int Correct(string map, ushort[] frames, int width, int height, int startLine = 0)
    {
        try
        {
            fixed (ushort* block = frames)
                return new DefectCorrection().LoadFileAndApplyCorrection(map, block, frames.Length / (width * height), width * height * 2, true, height, startLine);
        }
        finally
        {
            File.Delete(map);
        }
    }

    [Fact]
    public void The_text_list_and_the_binary_maps_give_the_same_correction()
    {
        // rows of 100 a row; (3, 4) and (5, 1) are different bits of their bytes
        (int, int)[] defects = { (3, 4), (5, 1) };
        ushort[] Hot() { ushort[] frame = Frame(Size, Size, (x, y) => 100 * y); frame[4 * Size + 3] = frame[Size + 5] = 9999; return frame; }
        ushort[] text = Hot(), full = Hot(), binned = Hot();
        Assert.Equal(0, Correct(TextMap(Size, Size, defects), text, Size, Size));
        // another program holds the binary map open and lets others only read it
        string binary = BinaryMap(Size, Size, FileType.FullResHfw, defects: defects);
        using (new FileStream(binary, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.Equal(0, Correct(binary, full, Size, Size));
        // binned maps give full-sensor sizes in the header
        Assert.Equal(0, Correct(BinaryMap(2 * Size, 2 * Size, FileType.Bin2X2Hfw, defects: defects), binned, Size, Size));
        Assert.Equal(400, text[4 * Size + 3]);
        Assert.Equal(100, text[Size + 5]);
        Assert.Equal(text, full);
        Assert.Equal(text, binned);
    }

    [Fact]
    public void The_text_list_gives_the_height_before_the_width()
    {
        ushort[] frame = Frame(Size, 6, (x, y) => 100 * y);
        frame[2 * Size + 5] = 9999;
        Assert.Equal(0, Correct(TextMap(Size, 6, (5, 2)), frame, Size, 6));
        Assert.Equal(200, frame[2 * Size + 5]);
    }

    [Fact]
    public void Adjacent_defects_are_each_replaced_from_beyond_the_other()
    {
        // on row 1 only the horizontal direction has two pixels on each side
        ushort[] frame = Frame(Size, Size, (x, y) => 100);
        frame[Size + 3] = frame[Size + 4] = 9999;
        Assert.Equal(0, Correct(BinaryMap(Size, Size, FileType.FullResHfw, defects: new[] { (3, 1), (4, 1) }), frame, Size, Size));
        Assert.Equal(100, frame[Size + 3]);
        Assert.Equal(100, frame[Size + 4]);
    }

    [Fact]
    public void Each_frame_is_corrected_along_its_own_smoothest_direction()
    {
        // the first frame is smooth along its rows, the second along its columns
        ushort[] frames = Frame(Size, Size, (x, y) => 100 * y).Concat(Frame(Size, Size, (x, y) => 100 * x)).ToArray();
        frames[3 * Size + 3] = frames[Size * Size + 3 * Size + 3] = 9999;
        Assert.Equal(0, Correct(TextMap(Size, Size, (3, 3)), frames, Size, Size));
        Assert.Equal(300, frames[3 * Size + 3]);
        Assert.Equal(300, frames[Size * Size + 3 * Size + 3]);
    }

    [Fact]
    public void The_estimate_follows_the_slope_of_each_side_within_16_bits()
    {
        // in column 1 only the vertical direction has two pixels on each side. In the first frame
        // rows 1 and 2 rise towards the defect on row 3, rows 4 and 5 fall towards it; in the
        // second both sides rise towards it, to 67500
        ushort[] frames = Frame(Size, Size, (x, y) => 100 * y).Concat(Frame(Size, Size, (x, y) => Math.Abs(y - 3) == 1 ? 65000 : 60000)).ToArray();
        frames[3 * Size + 1] = frames[Size * Size + 3 * Size + 1] = 9999;
        Assert.Equal(0, Correct(TextMap(Size, Size, (1, 3)), frames, Size, Size));
        Assert.Equal(300, frames[3 * Size + 1]);
        Assert.Equal(ushort.MaxValue, frames[Size * Size + 3 * Size + 1]);
    }

    [Fact]
    public void A_direction_with_more_defects_loses_to_one_with_fewer()
    {
        // a 3 x 3 cluster around (3, 3) and one more defect below it: 4 defects on the vertical,
        // 3 on each other direction. Each direction's pixels hold their own value: vertical 1000,
        // 45 degree 2000, horizontal 3000, 135 degree 4000.
        ushort[] frame = Frame(Size, Size, (x, y) => x == 3 ? 1000 : y == 3 ? 3000 : x + y == 6 ? 2000 : x == y ? 4000 : 0);
        frame[3 * Size + 3] = 9999;
        var cluster = new[] { (3, 3) }.Concat(from y in new[] { 2, 3, 4 } from x in new[] { 2, 3, 4 } where (x, y) != (3, 3) select (x, y)).Append((3, 5));
        Assert.Equal(0, Correct(TextMap(Size, Size, cluster.ToArray()), frame, Size, Size));
        Assert.Equal(2000, frame[3 * Size + 3]);
    }

    [Fact]
    public void A_map_that_is_missing_fails_its_checks_or_is_too_long_is_not_applied()
    {
        ushort[] frame = Frame(Size, Size, (x, y) => 100 * y);
        frame[4 * Size + 3] = 9999;
        Assert.Equal(-17, Correct("/nonexistent.dat", frame, Size, Size));
        Assert.Equal(-10, Correct(BinaryMap(Size, Size, (FileType)99, defects: (3, 4)), frame, Size, Size));
        Assert.Equal(-10, Correct(BinaryMap(Size, Size, FileType.FullResHfw, version: 1, defects: (3, 4)), frame, Size, Size));
        Assert.Equal(-10, Correct(BinaryMap(Size, Size, FileType.FullResHfw, format: 2, defects: (3, 4)), frame, Size, Size));
        Assert.Equal(-10, Correct(BinaryMap(Size, Size, FileType.FullResHfw, extraBytes: 1, defects: (3, 4)), frame, Size, Size));
        // 32000 entries, the capacity of the list
        Assert.Equal(-11, Correct(TextMap(Size, Size, Enumerable.Repeat((3, 4), 32000).ToArray()), frame, Size, Size));
        Assert.Equal(9999, frame[4 * Size + 3]);
    }

    [Fact]
    public void A_cropped_frame_keeps_the_defects_of_its_rows_shifted_up()
    {
        // the frame holds rows 8 to 15 of a 16-row sensor: the defect on row 12 is on the frame's
        // row 4; the one on row 2 is outside, and the bright pixel on the frame's row 2 is no defect
        ushort[] frame = Frame(Size, Size, (x, y) => 100 * y);
        frame[4 * Size + 3] = 9999;
        frame[2 * Size + 5] = 5000;
        Assert.Equal(0, Correct(TextMap(Size, 2 * Size, (5, 2), (3, 12)), frame, Size, Size, startLine: 8));
        Assert.Equal(400, frame[4 * Size + 3]);
        Assert.Equal(5000, frame[2 * Size + 5]);
    }

    [Fact]
    public void The_registry_reads_null_for_what_is_missing_and_what_was_written()
    {
        ModifyRegistry reg = new ModifyRegistry { SubKey = "SOFTWARE\\xView3D_Interface.Tests", BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser };
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(reg.SubKey, false);
        Assert.Null(reg.Read("Timing3D"));
        Assert.Equal(0, Convert.ToInt64(reg.Read("Timing3D")));
        Assert.True(reg.Write("Timing3D", "429"));
        Assert.Equal("429", reg.Read("Timing3D"));
    }
}
