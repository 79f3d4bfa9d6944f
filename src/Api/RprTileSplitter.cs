/*
 * Splits an image resolution into a grid of overlapping rectangular tiles whose count grows with
 * how many times the strategy's maximum pixel area fits into the image. SplitTiles works out how
 * many columns and rows to use, sizes each cell by ceiling division, and then asks CreateTile for
 * each cell's padded, clamped corners. MaxSize maps each strategy to its area limit.
 */
using System;
using System.Collections.Generic;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Raytrace;
using Bunkspeed.Common.Interfaces.System;

namespace LANLETRA.ProRender.Visualize.Api
{
    class RprTileSplitter : ITileSplitter
    {
        public List<Tile> SplitTiles(TilingStrategy strategy, Int2 resolution)
        {
            var tiles = new List<Tile>();

            // Both factors are widened to long before multiplying, so a large width times height
            // cannot overflow int.
            long imageArea = (long)resolution.x * resolution.y;
            long maxArea = MaxSize(strategy);

            // tiles = number of times we can divide it by maxArea
            long numTiles = imageArea / maxArea;

            int numHorzTiles = 1;
            int numVertTiles = 1;

            // Each pass adds a split to whichever axis currently has the larger cell extent. For
            // 3840x2160 with HD there are 4 passes, giving 2x1, 2x2, 3x2 and then 4x2, so 8 tiles.
            for (int i = 0; i < numTiles; i++)
            {
                if (resolution.x / numHorzTiles > resolution.y / numVertTiles)
                {
                    numHorzTiles++;
                }
                else
                {
                    numVertTiles++;
                }
            }

            // Ceiling division, so the cells cover the whole image: width 1000 over 3 columns
            // gives 999/3+1 = 334.
            int tileWidth = (resolution.x - 1) / numHorzTiles + 1;
            int tileHeight = (resolution.y - 1) / numVertTiles + 1;

            // Tiles are emitted column by column from left to right, and within each column from
            // the highest row index down to row 0.
            for (int i = 0; i < numHorzTiles; i++)
            for (int j = numVertTiles - 1; j >= 0; j--)
            {
                var tile = CreateTile(i, j, tileWidth, tileHeight, 2, resolution);
                tiles.Add(tile);
            }

            return tiles;
        }

        /// <summary>
        /// Corners are inclusive pixel coordinates, grown by padding on every side and clamped to
        /// the image. For i=2 with width 334 on a 1000-wide image, x runs from 666 to min(1003,
        /// 999) = 999.
        /// </summary>
        private static Tile CreateTile(int i, int j, int tileWidth, int tileHeight, int padding, Int2 resolution)
        {
            var tile = new Tile();

            tile.bl.x = Math.Max((i*tileWidth) - padding, 0);
            tile.bl.y = Math.Max((j*tileHeight) - padding, 0);
            tile.tr.x = Math.Min(((i + 1)*tileWidth - 1) + padding, resolution.x - 1);
            tile.tr.y = Math.Min(((j + 1)*tileHeight - 1) + padding, resolution.y - 1);

            return tile;
        }

        private static long MaxSize(TilingStrategy strategy)
        {
            switch (strategy)
            {
                //--- Auto
                case TilingStrategy.Auto:
                    return long.MaxValue;

                //--- 8K
                case TilingStrategy.UHDTV:
                    return 7680*4320;

                //--- 4K
                case TilingStrategy.UltraHD:
                    return 3840*2160;

                //--- HD
                case TilingStrategy.HD:
                    return 1920*1080;

                default:
                    // Any strategy other than the four listed is rejected.
                    throw new ArgumentOutOfRangeException("strategy");
            }
        }
    }
}
