namespace Utility.DefectCorrection
{
    // Type of a binary defect map: resolution or binning, and frame-rate class
    public enum FileType : ushort
    {
        FullResHfw,
        FullResLfw,
        FullResMfw,
        Bin2X2Hfw,
        Bin2X2Lfw,
        Bin2X2Mfw,
        Bin4X4Hfw,
        Bin4X4Lfw,
        Bin4X4Mfw,
        Bin1X2Hfw,
        Bin1X2Lfw,
        Bin1X2Mfw
    }
}
