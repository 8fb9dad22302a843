/*
 * Corrects defective pixels in 16-bit image buffers, using a list of known defect coordinates.
 * FillDefectVectors records, for each kept defect, which pixels one and two steps away along four
 * directions (vertical, 45 degree, horizontal, 135 degree) are also defects. FillDeltaQualifier
 * then uses that map and the error qualifiers to overwrite each defect pixel, in every buffer of a
 * contiguous block, with an estimate taken along one chosen direction. RescaleToBinning2,
 * RescaleToBinning4 and RecenterAndCrop adjust the coordinates and image size to fit a binned or
 * cropped buffer. The neighbour map is built from the coordinates and sizes present at call time,
 * so these adjustments belong before FillDefectVectors. All fields are public and are set by
 * callers.
 */
using System;
using System.Collections.Generic;

namespace Utility.DefectCorrection
{
    // == CDefectMap ==========================================================
    public class CDefectMap
    {
        /// <summary>
        /// Every method reads only the first numDefects entries, so this must not exceed the
        /// capacity given to the constructor.
        /// </summary>
        public int numDefects;  // Number of defects in the image
        public int imgWidth;    // Image width
        public int imgHeight;   // Image height
        /// <summary>
        /// Row i holds x in column 0 and y in column 1; a pair of -1 marks a defect dropped by
        /// RecenterAndCrop.
        /// </summary>
        public int[,] nDefectPix;   // Pixel location array (Fixed)
        /// <summary>
        /// Parallel to nDefectPix: entry i holds the neighbour map, qualifiers, deltas and
        /// gradients for defect i.
        /// </summary>
        public SDefectVectors[] wDefectVector;  // Defect Vector array

        /// <summary>
        /// Allocates capacity only; numDefects, imgWidth and imgHeight stay 0 until a caller sets
        /// them.
        /// </summary>
        public CDefectMap(int nMAXNUMBERDEFECTS)
        {
            nDefectPix = new int[nMAXNUMBERDEFECTS, 2];
            wDefectVector = new SDefectVectors[nMAXNUMBERDEFECTS];
        }

        /// <summary>
        /// Every defect is compared with every other, so the cost grows with the square of
        /// numDefects. In nVectorMap[row, col] the column is the direction (0 vertical, 1 at 45
        /// degrees, 2 horizontal, 3 at 135 degrees). Rows 0 and 1 are the pixels two steps and one
        /// step along the side FillDeltaQualifier samples first, row 2 is the defect itself, and
        /// rows 3 and 4 are one step and two steps on the opposite side.
        /// </summary>
        public void FillDefectVectors()
        {
            for (int i = 0; i < numDefects; i++)
            {
                // Dropped defects get a vector too, since FillDeltaQualifier walks the whole list.
                wDefectVector[i] = new SDefectVectors();
            }
            ///////////////////////////////////////////////////////////
            // Run through the defect list and populate defect vectors
            ///////////////////////////////////////////////////////////
            for (int i = 0; i < numDefects; i++)
            {
                // Dropped defects keep an empty map and get no FillNumDefects or
                // FillErrorQualifier call.
                if ((nDefectPix[i, 0] < 0) || (nDefectPix[i, 1] < 0)) continue;

                ///////////////////////////////////////////////////////
                // Populate diagonal elements
                ///////////////////////////////////////////////////////
                for (int j = 0; j < 4; j++)
                {
                    // Row 2 is the defect itself, so it is marked in every direction.
                    wDefectVector[i].nVectorMap[2, j] = true;
                }

                ///////////////////////////////////////////////////////////
                // Run through all the image pixels and map vectors
                ///////////////////////////////////////////////////////////
                for (int j = 0; j < numDefects; j++)
                {
                    // Vertical Vectors
                    // Map -2 Vertical
                    if ((nDefectPix[i, 1] - 2 >= 0) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] - 2))
                        wDefectVector[i].nVectorMap[0, 0] = true;
                    // Map -1 Vertical
                    if ((nDefectPix[i, 1] - 1 >= 0) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] - 1))
                        wDefectVector[i].nVectorMap[1, 0] = true;
                    // Map +1 Vertical
                    if ((nDefectPix[i, 1] + 1 < imgHeight) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] + 1))
                        wDefectVector[i].nVectorMap[3, 0] = true;
                    // Map +2 Vertical
                    if ((nDefectPix[i, 1] + 2 < imgHeight) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] + 2))
                        wDefectVector[i].nVectorMap[4, 0] = true;

                    // 45 degree Vectors
                    // Map -2 x +2 Diagonal
                    if ((nDefectPix[i, 0] + 2 < imgWidth) &&
                         (nDefectPix[i, 1] - 2 >= 0) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] + 2 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] - 2))
                        wDefectVector[i].nVectorMap[0, 1] = true;
                    // Map -1 x +1 Diagonal
                    if ((nDefectPix[i, 0] + 1 < imgWidth) &&
                         (nDefectPix[i, 1] - 1 >= 0) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] + 1 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] - 1))
                        wDefectVector[i].nVectorMap[1, 1] = true;
                    // Map +1 x -1 Diagonal
                    if ((nDefectPix[i, 0] - 1 >= 0) &&
                         (nDefectPix[i, 1] + 1 < imgHeight) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] - 1 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] + 1))
                        wDefectVector[i].nVectorMap[3, 1] = true;
                    // Map +2 x -2 Diagonal
                    if ((nDefectPix[i, 0] - 2 >= 0) &&
                         (nDefectPix[i, 1] + 2 < imgHeight) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] - 2 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] + 2))
                        wDefectVector[i].nVectorMap[4, 1] = true;

                    // Horizontal Vectors
                    // Map -2 Horizontal
                    if ((nDefectPix[i, 0] - 2 >= 0) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] - 2 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1]))
                        wDefectVector[i].nVectorMap[0, 2] = true;
                    // Map -1 Horizontal
                    if ((nDefectPix[i, 0] - 1 >= 0) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] - 1 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1]))
                        wDefectVector[i].nVectorMap[1, 2] = true;
                    // Map +1 Horizontal
                    if ((nDefectPix[i, 0] + 1 < imgWidth) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] + 1 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1]))
                        wDefectVector[i].nVectorMap[3, 2] = true;
                    // Map +2 Horizontal
                    if ((nDefectPix[i, 0] + 2 < imgWidth) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] + 2 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1]))
                        wDefectVector[i].nVectorMap[4, 2] = true;


                    // 135 degree Vectors
                    // Map -2 x -2 Diagonal
                    if ((nDefectPix[i, 0] - 2 >= 0) &&
                         (nDefectPix[i, 1] - 2 >= 0) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] - 2 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] - 2))
                        wDefectVector[i].nVectorMap[0, 3] = true;
                    // Map -1 x -1 Diagonal
                    if ((nDefectPix[i, 0] - 1 >= 0) &&
                         (nDefectPix[i, 1] - 1 >= 0) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] - 1 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] - 1))
                        wDefectVector[i].nVectorMap[1, 3] = true;
                    // Map +1 x +1 Diagonal
                    if ((nDefectPix[i, 0] + 1 < imgWidth) &&
                         (nDefectPix[i, 1] + 1 < imgHeight) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] + 1 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] + 1))
                        wDefectVector[i].nVectorMap[3, 3] = true;
                    // Map +2 x +2 Diagonal
                    if ((nDefectPix[i, 0] + 2 < imgWidth) &&
                         (nDefectPix[i, 1] + 2 < imgHeight) &&
                         (nDefectPix[j, 0] == nDefectPix[i, 0] + 2 &&
                          nDefectPix[j, 1] == nDefectPix[i, 1] + 2))
                        wDefectVector[i].nVectorMap[4, 3] = true;
                }

                // Both calls run only once defect i has been compared with every other defect and
                // its map is complete.
                wDefectVector[i].FillNumDefects();
                wDefectVector[i].FillErrorQualifier();
            }
        }

        /// <summary>
        /// MemoryFullBlock holds iBufCount frames placed back to back, nSingleBufSize bytes apart.
        /// Each frame is imgWidth by imgHeight ushort pixels in row-major order. Pixels are
        /// corrected in place, and the method returns 0 on every path. nVectorMap and
        /// nErrorQualifier must already be filled by FillDefectVectors.
        /// </summary>
        public unsafe int FillDeltaQualifier(ushort* MemoryFullBlock, int iBufCount, int nSingleBufSize)
        {
            int nFar, nNear, nEstimate;
            int nIncrementI = 0, nIncrementJ = 0;
            int nFarOpposite, nNearOpposite;
            int nEstimateOpposite;
            int i, j, k;

            for (k = 0; k < iBufCount; k++)
            {
                // Go through defects, calculate N-S and E-W gradient components
                unsafe
                {
                    // The frame offset is counted in bytes and the pixel index in ushort units;
                    // for example, k = 2 with 2,000,000-byte frames starts 4,000,000 bytes in.
                    ushort* fptrCurrentBuffer = (ushort*)((byte*)MemoryFullBlock + nSingleBufSize * k);

                    for (i = 0; i < this.numDefects; i++)
                    {
                        int nCurrentDefectX = nDefectPix[i, 0];
                        int nCurrentDefectY = nDefectPix[i, 1];

                        // Each direction j has a unit step (nIncrementI, nIncrementJ) that points
                        // to rows 1 and 0 of nVectorMap; the negated step reaches rows 3 and 4.
                        for (j = 0; j < 4; j++)
                        {
                            wDefectVector[i].nDelta[j] = 0;
                            switch (j)
                            {
                                case 0:
                                    nIncrementI = 0;
                                    nIncrementJ = -1;
                                    break;
                                case 1:
                                    nIncrementI = 1;
                                    nIncrementJ = -1;
                                    break;
                                case 2:
                                    nIncrementI = -1;
                                    nIncrementJ = 0;
                                    break;
                                case 3:
                                    nIncrementI = -1;
                                    nIncrementJ = -1;
                                    break;
                            }

                            // Directions at 32 or above are not sampled and keep the delta of 0
                            // set just above.
                            if (wDefectVector[i].nErrorQualifier[j] < 32)
                            {
                                // Check that Defect 2 pixels away in unit vector direction is inside the boundaries of the image 
                                if ((nCurrentDefectX - Math.Abs(nIncrementI * 2)) < 0 || (nCurrentDefectX + Math.Abs(nIncrementI * 2)) >= imgWidth ||
                                    (nCurrentDefectY - Math.Abs(nIncrementJ * 2)) < 0 || (nCurrentDefectY + Math.Abs(nIncrementJ * 2)) >= imgHeight)
                                {
                                    // Recording 32 means this direction is skipped for the
                                    // remaining buffers of this call, and in any later call,
                                    // because nothing here resets nErrorQualifier. Example: x = 1
                                    // in direction 1 gives 1 - 2 < 0.
                                    wDefectVector[i].nDelta[j] = 0;
                                    wDefectVector[i].nErrorQualifier[j] = 32;
                                    continue;
                                }

                                for (int l = 0; l < 5; l++)
                                {
                                    // Forward samples are read as they are, even if those pixels
                                    // are defects themselves.
                                    nFar = *(fptrCurrentBuffer + ((nCurrentDefectY + nIncrementJ * 2) * imgWidth + (nCurrentDefectX + nIncrementI * 2)));
                                    nNear = *(fptrCurrentBuffer + ((nCurrentDefectY + nIncrementJ) * imgWidth + (nCurrentDefectX + nIncrementI)));

                                    // When the opposite far pixel is a defect, the forward far
                                    // value stands in for it. When the opposite near pixel is a
                                    // defect, the opposite far value, possibly already
                                    // substituted, stands in.
                                    nFarOpposite = wDefectVector[i].nVectorMap[4, j] == true ? nFar : *(fptrCurrentBuffer + ((nCurrentDefectY - nIncrementJ * 2) * imgWidth + (nCurrentDefectX - nIncrementI * 2)));
                                    nNearOpposite = wDefectVector[i].nVectorMap[3, j] == true ? nFarOpposite : *(fptrCurrentBuffer + ((nCurrentDefectY - nIncrementJ) * imgWidth + (nCurrentDefectX - nIncrementI)));

                                    // Each side is extrapolated from its near and far pixel.
                                    // Example: far 100 and near 120 give 120 + 20/2 = 130; far 110
                                    // and near 116 give 116 + 3 = 119. Delta is then 11 and
                                    // gradient (130 + 119) / 2 = 124, with integer division. A
                                    // falling side falls on: far 120 and near 100 give 100 - 10 = 90.
                                    nEstimate = nNear + (nNear - nFar) / 2; // current +1
                                    nEstimateOpposite = nNearOpposite + (nNearOpposite - nFarOpposite) / 2;  // current +2

                                    // A small delta means the two sides agree, and their averaged
                                    // gradient becomes the candidate replacement value.
                                    wDefectVector[i].nDelta[j] = Math.Abs(nEstimate - nEstimateOpposite);
                                    // kept within the range of a 16-bit pixel
                                    wDefectVector[i].nGradient[j] = Math.Max(0, Math.Min((nEstimate + nEstimateOpposite) / 2, ushort.MaxValue));
                                }
                            }
                        } // End direction loop

                        // Packing delta * 10 + direction sorts by delta, with ties going to the
                        // lower direction, and item % 10 recovers the direction because every
                        // delta is nonnegative. Example: deltas 11, 0, 5, 11 give 110, 1, 52, 113,
                        // so direction 1 ranks 0, direction 2 ranks 1, direction 0 ranks 2 and
                        // direction 3 ranks 3.
                        List<int> ordList = new List<int>();
                        ordList.Add(wDefectVector[i].nDelta[0] * 10 + 0);
                        ordList.Add(wDefectVector[i].nDelta[1] * 10 + 1);
                        ordList.Add(wDefectVector[i].nDelta[2] * 10 + 2);
                        ordList.Add(wDefectVector[i].nDelta[3] * 10 + 3);
                        ordList.Sort();

                        int ord = 0;
                        foreach (var item in ordList)
                        {
                            // Ranks start at 0 for the smallest delta; every direction gets one.
                            wDefectVector[i].nDeltaQualifier[item % 10] = ord++;
                        }

                        // Picks the direction with the smallest sum of error qualifier and delta
                        // rank, and the strict comparison keeps the lower index on ties. Example:
                        // qualifiers 0, 4, 0, 32 with ranks 2, 0, 1, 3 give sums 2, 4, 1, 35, so
                        // direction 2 is picked.
                        int index = 0;
                        for (int l = 1; l < 4; l++)
                        {
                            if (wDefectVector[i].nErrorQualifier[l] + wDefectVector[i].nDeltaQualifier[l] < wDefectVector[i].nErrorQualifier[index] + wDefectVector[i].nDeltaQualifier[index])
                                index = l;
                        }

                        // The result goes back into the same buffer, so a later defect that
                        // samples this pixel reads the corrected value, and the order of defects
                        // in the list affects the outcome.
                        if (wDefectVector[i].nGradient[index] >= 0)
                            *(fptrCurrentBuffer + (nCurrentDefectY * imgWidth + nCurrentDefectX)) = Convert.ToUInt16(wDefectVector[i].nGradient[index]);
                    } // End pixel loop
                }
            }

            return 0;
        }

        /// <summary>
        /// Halves coordinates and sizes with integer division: defect (5, 7) in a 1025 by 768 image
        /// becomes (2, 3) in 512 by 384. Defects that land on the same binned pixel stay as
        /// separate entries. wDefectVector is not rebuilt here, so FillDefectVectors has to run
        /// again afterwards.
        /// </summary>
        public void RescaleToBinning2()
        {
            for (int i = 0; i < numDefects; i++)
            {
                nDefectPix[i, 0] /= 2;
                nDefectPix[i, 1] /= 2;
            }

            this.imgHeight /= 2;
            this.imgWidth /= 2;
        }

        /// <summary>
        /// Same as RescaleToBinning2 with a factor of 4: defect (5, 7) becomes (1, 1), and a width
        /// of 1025 becomes 256.
        /// </summary>
        public void RescaleToBinning4()
        {
            for (int i = 0; i < numDefects; i++)
            {
                nDefectPix[i, 0] /= 4;
                nDefectPix[i, 1] /= 4;
            }

            this.imgHeight /= 4;
            this.imgWidth /= 4;
        }

        /// <summary>
        /// Keeps defects whose row lies in [nStartLine, nStartLine + nBufHeight) and shifts each to
        /// a row relative to the buffer. Example: with start 100 and height 50, y = 120 becomes 20,
        /// while y = 150 is dropped as (-1, -1), which FillDefectVectors then skips.
        /// </summary>
        public void RecenterAndCrop(int nBufHeight, int nStartLine)
        {
            for (int i = 0; i < numDefects; i++)
            {
                if (nDefectPix[i, 1] >= nStartLine && nDefectPix[i, 1] < nStartLine + nBufHeight)
                {
                    nDefectPix[i, 1] -= nStartLine;
                }
                else
                {
                    nDefectPix[i, 0] = -1;
                    nDefectPix[i, 1] = -1;
                }
            }

            // Only the height changes; columns and imgWidth are left as they are.
            this.imgHeight = nBufHeight;
        }
    }
}
