/*
 * Covers helpers used to build render jobs: the API's tile splitter, its MDL importer's
 * description of material files, and file-dialog filter strings built from extensions and from the
 * known image formats.
 */
using System.Linq;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.System;
using LANLETRA.ProRender.CADKit.Utilities;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Visualize.Api;
using Xunit;

namespace ProRender.Visualize.Tests
{
    public class BuildJobsTests
    {
        [Fact]
        public void SplitTilesCutsAnImageIntoOverlappingTilesOfTheStrategysSize()
        {
            var splitter = new RprVizApi().CreateTileSplitter();

            // Under the HD strategy, a 3840 × 2160 image becomes a 4 × 2 grid of nominal 960 ×
            // 1080 cells.
            var tiles = splitter.SplitTiles(TilingStrategy.HD, new Int2(3840, 2160));

            Assert.Equal(8, tiles.Count);
            Assert.Equal(4, tiles.Select(t => t.bl.x).Distinct().Count());
            Assert.Equal(2, tiles.Select(t => t.bl.y).Distinct().Count());
            // Corners are inclusive pixel indices. The first tile spans rows 1078–2159, 2 rows
            // past its 1080-row cell, and is 962 wide because it reaches 2 pixels into its
            // neighbour on one side.
            Assert.Equal(new[] { 0, 1078, 961, 2159 }, new[] { tiles[0].bl.x, tiles[0].bl.y, tiles[0].tr.x, tiles[0].tr.y });
            var inner = tiles.First(t => t.bl.x > 0 && t.tr.x < 3839);
            // A tile with neighbours on both sides overlaps 2 pixels on each side, hence 960 + 4.
            Assert.Equal(960 + 4, inner.tr.x - inner.bl.x + 1);

            // Auto yields a single tile covering the whole image.
            var whole = splitter.SplitTiles(TilingStrategy.Auto, new Int2(3840, 2160)).Single();
            Assert.Equal(new[] { 0, 0, 3839, 2159 }, new[] { whole.bl.x, whole.bl.y, whole.tr.x, whole.tr.y });
        }

        [Fact]
        public void MdlImporterDescribesAnAxfFileAsAModuleWithOneMaterial()
        {
            var importer = new RprVizApi().MdlImporter;

            // The flag marks the file as AxF. Only with it is one material reported, named after
            // the file.
            var axf = importer.ImportMdlModuleInfo("paint.axf", true);
            var mdl = importer.ImportMdlModuleInfo("paint.mdl", false);

            Assert.Equal("paint.axf", axf.ModuleName);
            Assert.Equal("paint.axf", axf.MaterialDefinitionList.Single().MaterialDefinitionName);
            Assert.Equal("paint.axf", axf.MaterialDefinitionList.Single().DisplayName);
            Assert.Equal("paint.mdl", mdl.ModuleName);
            Assert.Empty(mdl.MaterialDefinitionList);
        }

        [Fact]
        public void ImageFileFiltersListTheExtensionsAndEveryFormat()
        {
            Assert.Equal("Images (*.png;*.jpg)|*.png;*.jpg", ImageFileUtilities.GenerateFilterByExtArray("Images", new[] { ".png", ".jpg" }));
            // With no extensions the filter falls back to all files, with no space before the
            // parenthesis.
            Assert.Equal("Images(*.*)|*.*", ImageFileUtilities.GenerateFilterByExtArray("Images", new string[0]));

            // Each format contributes "LongName (*.ext)|*.ext", and the pairs are joined with "|".
            var expected = string.Join("|", new ImageFormatsInfo().Formats.Select(f => f.LongName + " (*." + f.Extension + ")|*." + f.Extension));
            Assert.Equal(expected, new ImageFileUtilities().DialogFilter);
            // Each format adds a label and a pattern, so half the part count is the number of
            // formats.
            Assert.Equal(4, new ImageFileUtilities().DialogFilter.Split('|').Length / 2);
        }
    }
}
