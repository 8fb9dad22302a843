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
    static string BinaryMap(int width, int height, FileType type, int version = 0, int format = 1, int extraBytes = 0, params (int X, int Y)[] defects)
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

    // Rows of 100 a row with a hot pixel at (3, 4); returns the pixel after correction
    static unsafe int Correct(string map, out ushort[] image)
    {
        image = Enumerable.Range(0, Size * Size).Select(i => (ushort)(i / Size * 100)).ToArray();
        image[4 * Size + 3] = 9999;
        try
        {
            fixed (ushort* block = image)
                return new DefectCorrection().LoadFileAndApplyCorrection(map, block, 1, Size * Size * 2, true, Size, 0);
        }
        finally
        {
            File.Delete(map);
        }
    }

    [Fact]
    public void A_binary_map_replaces_its_defects_from_the_smoothest_direction()
    {
        Assert.Equal(0, Correct(BinaryMap(Size, Size, FileType.FullResHfw, defects: (3, 4)), out ushort[] image));
        Assert.Equal(400, image[4 * Size + 3]);

        // binned maps give full-sensor sizes in the header
        Assert.Equal(0, Correct(BinaryMap(2 * Size, 2 * Size, FileType.Bin2X2Hfw, defects: (3, 4)), out image));
        Assert.Equal(400, image[4 * Size + 3]);
    }

    [Fact]
    public void A_binary_map_with_a_bad_header_or_size_is_not_loaded()
    {
        Assert.Equal(-10, Correct(BinaryMap(Size, Size, (FileType)99, defects: (3, 4)), out ushort[] image));
        Assert.Equal(-10, Correct(BinaryMap(Size, Size, FileType.FullResHfw, version: 1, defects: (3, 4)), out image));
        Assert.Equal(-10, Correct(BinaryMap(Size, Size, FileType.FullResHfw, format: 2, defects: (3, 4)), out image));
        Assert.Equal(-10, Correct(BinaryMap(Size, Size, FileType.FullResHfw, extraBytes: 1, defects: (3, 4)), out image));
        Assert.Equal(9999, image[4 * Size + 3]);
        Assert.Equal(-17, Correct("/nonexistent.dat", out image));
    }

    [Fact]
    public void A_text_map_is_cropped_to_the_lines_acquired()
    {
        // defects at rows 4 and 12 of a 16-row sensor; the image holds rows 8 to 15
        string map = Path.GetTempFileName();
        File.WriteAllLines(map, new[] { "File_Serial,   ", "Camera_Serial, 1", "", "", "".PadRight(27) + Size, "".PadRight(27) + 2 * Size, "", "", "", "", "", "" }
            .Concat(new[] { "0000001          3" + 4, "0000002          3" + 12 }));
        unsafe
        {
            ushort[] image = Enumerable.Range(0, Size * Size).Select(i => (ushort)(i / Size * 100)).ToArray();
            image[4 * Size + 3] = 9999;
            fixed (ushort* block = image)
                Assert.Equal(0, new DefectCorrection().LoadFileAndApplyCorrection(map, block, 1, Size * Size * 2, false, Size, 8));
            Assert.Equal(400, image[4 * Size + 3]);
        }
        File.Delete(map);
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
