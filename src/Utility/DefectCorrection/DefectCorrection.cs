using System;
using System.Text;
using System.IO;

namespace Utility.DefectCorrection
{
    // Supports binned images
    internal class DefectMap
    {
        const int HeaderLength = 32;

        /// Header version 2:
        /// V1+  16 bytes   file serial number data / UTF-8 string
        /// V1+   2 bytes   CRC of the header
        /// V2+   2 bytes   Width of defect map
        /// V2+   2 bytes   Height of defect map
        /// V2+   2 Bytes   Type of file
        public ushort HeaderVersion;
        public string Serial;
        public ushort HeaderCrc;
        public ushort MapWidth;
        public ushort MapHeight;
        public FileType Type;
        public ushort FileFormat;
        public ushort Extra1;
        public ushort Extra2;
        public byte[] Data;
        public int DataLength;
        

        /// <summary>
        /// Returns false when the file is shorter than the fixed 32-byte header or has an unknown
        /// file type. The fields set before the failure keep their new values.
        /// </summary>
        private bool ReadHeader()
        {
            if (Data.Length < HeaderLength)
            {
                return false;
            }
            // Header version 0:
            // nothing
            // We do it also for version 1:
            // V1+  32 bytes   Header info
            this.HeaderVersion = (ushort)(Data[0] * 256 + Data[1]);
            // The serial is a fixed 16-byte UTF-8 field. Any padding bytes stay in the string.
            this.Serial = System.Text.Encoding.UTF8.GetString(Data, 2, 16);
            this.HeaderCrc = (ushort)(Data[18] * 256 + Data[19]);
            ushort w = (ushort)(Data[20] * 256 + Data[21]);
            ushort h = (ushort)(Data[22] * 256 + Data[23]);
            ushort dt = (ushort)(Data[24] * 256 + Data[25]);
            // The stored width and height are full-sensor sizes. Binned types divide them so the
            // map matches the binned image. An unknown type rejects the whole file.
            switch ((FileType)dt)
            {
                case FileType.FullResHfw:
                case FileType.FullResLfw:
                case FileType.FullResMfw:
                    this.MapWidth = w;
                    this.MapHeight = h;
                    break;
                case FileType.Bin2X2Hfw:
                case FileType.Bin2X2Lfw:
                case FileType.Bin2X2Mfw:
                    // Integer division drops an odd remainder. A height of 1025 becomes 512 for
                    // 2x2.
                    this.MapWidth = (ushort)(w / 2);
                    this.MapHeight = (ushort)(h / 2);
                    break;
                case FileType.Bin4X4Hfw:
                case FileType.Bin4X4Lfw:
                case FileType.Bin4X4Mfw:
                    this.MapWidth = (ushort)(w / 4);
                    this.MapHeight = (ushort)(h / 4);
                    break;
                case FileType.Bin1X2Hfw:
                case FileType.Bin1X2Lfw:
                case FileType.Bin1X2Mfw:
                    this.MapWidth = w;
                    this.MapHeight = (ushort)(h / 2);
                    break;
                default:
                    return false;
            }

            this.FileFormat = (ushort)(Data[26] * 256 + Data[27]);
            this.Extra1 = (ushort)(Data[28] * 256 + Data[29]);
            this.Extra2 = (ushort)(Data[30] * 256 + Data[31]);

            return true;
        }

        /// <summary>
        /// Loads the whole file into memory. Any header, size, version or format mismatch returns
        /// false rather than throwing. A missing file throws from FileStream.
        /// </summary>
        public bool Read(string filename)
        {
            // Fill data
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                this.Data = new byte[fs.Length];
                fs.Read(this.Data, 0, (int)fs.Length);
            }
            // Check if everything in header is consistent witho the data
            if (!ReadHeader())
            {
                return false;
            }
            // Size check: one bit per map pixel, rounded up to whole bytes (8 pixels
            // per byte), plus the 32-byte header. Example: a 2356 x 1024 map has 2,412,544 bits,
            // which is 301,568 data bytes, so the file must be 301,600 bytes long. It compares
            // against the binned map size, so the stored bitmap has to be binned the same way as
            // the header type says.
            if (this.Data.Length != (this.MapWidth * this.MapHeight + 7) / 8 + HeaderLength)
            {
                return false;
            }
            // Only header version 2 on, which holds the fields read above, and file format 1 are
            // accepted.
            if (this.HeaderVersion < 2)
            {
                return false;
            }
            if (this.FileFormat != 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes each set bit as an (x, y) pair, in row-major order, into pixels, and counts them
        /// in numPixelsSet.
        /// </summary>
        public bool GetPixels(int[,] pixels, out int numPixelsSet)
        {
            numPixelsSet = 0;
            int length = this.MapWidth*this.MapHeight;
            // Guards the bit reads below against a truncated buffer. The check is repeated here
            // because GetPixels does not depend on Read having run first.
            if (this.Data.Length < HeaderLength + (length + 7) / 8)
            {
                return false;
            }
            bool bRet = true;
            for (int y = 0; y < this.MapHeight; ++y)
            {
                for (int x = 0; x < this.MapWidth; ++x)
                {
                    int ind = y * this.MapWidth + x;
                    byte b = Data[HeaderLength + ind / 8];
                    // Bits are packed MSB first: pixel index 0 is bit 7 of the first data byte,
                    // and index 9 is bit 6 of the second.
                    bool bSet = ((b & (1 << (7 - ind % 8))) != 0);
                    if (bSet)
                    {
                        pixels[numPixelsSet, 0] = x;
                        pixels[numPixelsSet, 1] = y;
                        numPixelsSet++;

                        // The loop stops once the array is full, so the last slot is filled and
                        // the method returns false. A map with exactly as many defects as rows in
                        // the array also returns false.
                        if (numPixelsSet >= pixels.GetLength(0))
                        {
                            bRet = false;
                            break;
                        }
                    }
                }
                if (!bRet)
                {
                    break;
                }
            }

            return bRet;
        }

    }
    
    public class DefectCorrection
    {
        private const int MAXNUMBERDEFECTS = 32000;            // 3750 is normal, but we allow a lot more
        private const string m_ExtBlemishNew = ".dat2";   // New format

        private bool m_bLoaded;
        private CDefectMap wDefectMap;

        /// <summary>
        /// Constructor
        /// </summary>
        public DefectCorrection()
        {
            m_bLoaded = false;
        }


        /// <summary>
        /// This function can load a file and at the same time
        /// apply the correction to a memory block containing all 3 bands
        /// (i.e. rmap, gmap, bmap)
        /// </summary>
        /// <param name="strDefectFile">The file of the defect mask to load / correct</param>
        /// <param name="MemoryFullBlock">The 3 band memory block in ushort format / correction applied directly
        ///                                 All bands image block size     IS/MUST BE !!!! 7068 x 1024
        ///                                 Each   band image block size shall be  2356 x 1024
        /// </param>
        /// <param name="iBufCount">Number of band to be processed by default we expect 3 We are not sure where the band are aligned, hence it can be 4 => calculation will fail</param>
        /// <param name="nSingleBufSize">The length of a single band in ushort, normally 2356 x 1024 = 2.412.544</param>
        /// <param name="bBinning2">The binning flag
        ///                          - true for binning 2
        ///                          - false for binning 0
        /// </param>
        /// <param name="nBufHeight">Image height 1024</param>
        /// <param name="nStartLine">Always "0" no line offset, originliy there were issues if this gets crop</param>
        /// <returns></returns>
        ///-------+---------+-------------------------------------------------
        /// -17   | -       | The defect file does not exist
        /// -10   | -       | The defect file could not be loaded
        /// -11   | -       | Too many defects in the defect file
        ///  -7   | -       | Mapping of some variable failed
        /// else  | -       | Result of the correction
        unsafe public int LoadFileAndApplyCorrection(string strDefectFile, ushort* MemoryFullBlock, int iBufCount, int nSingleBufSize, bool bBinning2, int nBufHeight, int nStartLine)
        {
            string strLine;
            int nDefectsFound = 0;
            int nDefectName = 0;
            int nRetVal = -1;
            bool bDefectMapFileLoaded = false;


            // Load Defect Map ..
            m_bLoaded = false;

            try
            {
                nRetVal = -22;
                // m_bLoaded is cleared just above, so this branch always runs and every call
                // reloads the file.
                if (!m_bLoaded)
                {
                    nRetVal = -27;
                    if (!File.Exists(strDefectFile))
                    {
                        return -17;
                    }
                    nRetVal = -10;
                    this.wDefectMap = new CDefectMap(MAXNUMBERDEFECTS);

                    int w = 0;
                    int h = 0;

                    // The extension test ignores case, so ".DAT2" selects the binary format as
                    // well. Every other extension is parsed as the text list.
                    if (strDefectFile.ToUpper().EndsWith(m_ExtBlemishNew.ToUpper()))
                    {
                        var defectMap = new DefectMap();
                        if (defectMap.Read(strDefectFile))
                        {
                            bDefectMapFileLoaded = true;
                            nRetVal = 0;

                            w = defectMap.MapWidth;
                            h = defectMap.MapHeight;
                            int numPixelsSet;
                            if (!defectMap.GetPixels(this.wDefectMap.nDefectPix, out numPixelsSet))
                            {
                                // too many defects in file
                                bDefectMapFileLoaded = false;
                                nRetVal = -11;
                            }
                            this.wDefectMap.numDefects = numPixelsSet;
                        }
                    }
                    else
                    {
                        // Load defect map file
                        using StreamReader f = new StreamReader(strDefectFile);
                        strLine = f.ReadLine();             // File-Serial, normaly blank (3500015)
                        // The text format relies on fixed column offsets. A header line shorter
                        // than its offset makes Substring throw ArgumentOutOfRangeException. That
                        // exception is not caught below, and neither is a FormatException from
                        // Convert.
                        strLine = strLine.Substring(15);

                        strLine = f.ReadLine();             // Camera_Serial (3500015)
                        strLine = strLine.Substring(15);
                        strLine = f.ReadLine();             // Camera_Model_Name,,3501-xxxx

                        // 3500015,0,Camera_Firmware_Version

                        strLine = f.ReadLine();             //
                        strLine = f.ReadLine();             // Line_Count,1024

                        // The value at offset 27 of the fifth line is the height and the next
                        // line's the width.
                        h = Convert.ToInt32(strLine.Substring(27));
                        strLine = f.ReadLine();             // Sensor_Pixel_Width,3500

                        w = Convert.ToInt32(strLine.Substring(27));
                        strLine = f.ReadLine();             // 
                        strLine = f.ReadLine();             // Laser_File,
                        strLine = f.ReadLine();             // Blemish_File,
                        strLine = f.ReadLine();             // Blemish_Type,Radiant
                        // List_of_Captured_Blemish_Types,Radiant,RadFaint
                        strLine = f.ReadLine();             //
                        strLine = f.ReadLine();             // row_Col_List_Start,
                        //Blemish_Name,Col, Row, Sensor_Col,Sensor_Row

                        bDefectMapFileLoaded = true;
                        nRetVal = 0;
                        // init defect counter
                        nDefectsFound = 0;
                        //   2500005,000520,000361,000520,000361

                        while (f.Peek() >= 0)
                        {
                            strLine = f.ReadLine();
                            // Each record holds five comma-separated fields: a 7-character name,
                            // the column, the row, the sensor column and the sensor row. The name
                            // value is parsed only as a format check.
                            string[] strFields = strLine.Split(',');
                            nDefectName = Convert.ToInt32(strLine.Substring(0, 7));     // rad_NNN
                            this.wDefectMap.nDefectPix[nDefectsFound, 0] = Convert.ToInt32(strFields[1]);         // Col
                            this.wDefectMap.nDefectPix[nDefectsFound, 1] = Convert.ToInt32(strFields[2]);    // Row
                            nDefectsFound++;
                            // The list stops at MAXNUMBERDEFECTS - 1 entries with -11. A full
                            // buffer counts as an overfull file, not a partial load.
                            if (nDefectsFound > MAXNUMBERDEFECTS - 1)
                            {
                                // too many defects in file
                                bDefectMapFileLoaded = false;
                                nRetVal = -11;
                                break;
                            }
                        }

                        f.Close();
                        this.wDefectMap.numDefects = nDefectsFound;
                        // real sensor size might be different than acquired images size!
                    }

                    if (bDefectMapFileLoaded)
                    {
                        this.wDefectMap.imgWidth = w;
                        this.wDefectMap.imgHeight = h;

                        // Cropping runs only when the acquired image is shorter than the map or
                        // starts at an offset. Otherwise the map is used with its full
                        // coordinates.
                        if ((nBufHeight < h) || (nStartLine > 0))
                        {
                            this.wDefectMap.RecenterAndCrop(nBufHeight, nStartLine);
                        }

                        this.wDefectMap.FillDefectVectors();
                        m_bLoaded = true;

                    }
                }
                else
                {
                    nRetVal = -101;   // defect map already loaded
                }
                // A binary file that fails Read leaves nRetVal at -10.
                if (!bDefectMapFileLoaded)
                {
                    return nRetVal;
                }

                // The correction runs on the caller's buffer in place. The return value is
                // whatever FillDeltaQualifier reports.
                return this.wDefectMap.FillDeltaQualifier(MemoryFullBlock, iBufCount, nSingleBufSize);
            }
            catch (InvalidCastException)
            {
                // .. mapping of some variable failed
                return -7;
            }
        }

    }


    // Provides the internal result structure for a single pixel
    public class SDefectVectors
    {
        public bool[,] nVectorMap = null;

        private int[] nNumDefects = null;
        public int[] nErrorQualifier = null;
        public int[] nDelta = null;
        public int[] nDeltaQualifier = null;
        public int[] nGradient = null;

        public SDefectVectors()
        {
            // Indexed [vector, direction]: 5 vectors in each of 4 directions. All counters start
            // at -1 until filled.
            nVectorMap = new bool[5, 4];
            nNumDefects = new int[4];
            nErrorQualifier = new int[4];
            nDelta = new int[4];
            nDeltaQualifier = new int[4];
            nGradient = new int[4];
            for (int i = 0; i < 4; i++)
            {
                nNumDefects[i] = -1;
                nErrorQualifier[i] = -1;
                nDelta[i] = -1;
                nDeltaQualifier[i] = -1;
                nGradient[i] = -1;
                for (int j = 0; j < 5; j++)
                {
                    nVectorMap[j, i] = false;
                }
            }
        }

        /// <summary>
        /// Must run before FillErrorQualifier, which reads these counts.
        /// </summary>
        public void FillNumDefects()
        {
            for (int Dir = 0; Dir < 4; Dir++)
            {
                nNumDefects[Dir] = 0;
                for (int Vec = 0; Vec < 5; Vec++)
                {
                    if (nVectorMap[Vec, Dir]) nNumDefects[Dir]++;
                }
            }
        }


        public void FillErrorQualifier()
        {
            for (int Dir = 0; Dir < 4; Dir++)
            {
                nErrorQualifier[Dir] = -1;

                for (int Vec = 0; Vec < 5; Vec++)
                {
                    // The qualifier depends only on the direction's count, so the inner loop
                    // repeats the same assignment. A count of 0 leaves -1.
                    switch (nNumDefects[Dir])
                    {
                        case 1:
                            {
                                // easy case
                                this.nErrorQualifier[Dir] = 0;
                                break;
                            }
                        case 2:
                            {
                                // two vectors
                                this.nErrorQualifier[Dir] = 8;
                                break;
                            }
                        case 3:
                            {
                                // three vectors
                                this.nErrorQualifier[Dir] = 16;
                                break;
                            }
                        case 4:
                            {
                                // four vectors
                                this.nErrorQualifier[Dir] = 24;
                                break;
                            }
                        case 5:
                            {
                                // five vectors
                                this.nErrorQualifier[Dir] = 32;
                                break;
                            }
                    }
                }
            }
        }
    }
}
