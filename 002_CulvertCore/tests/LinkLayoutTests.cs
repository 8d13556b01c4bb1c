/*
 * Pins down link layout text and how the designer uses it. It covers parsing and formatting, and
 * the errors or warnings for manual layouts that can't be grouped, use a length the catalogue
 * lacks, or fall short. It also checks that the automatic layout reaches the needed length with no
 * spare link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Culvert.Core;
using Xunit;

namespace Culvert.Core.Tests
{
    public class LinkLayoutTests
    {
        [Fact]
        public void ParseAndFormat_RoundTrip()
        {
            var links = LinkLayout.Parse("2,0×4 + 1,5 + 1,0");
            // ×4 repeats a length, and "2,0" with a comma gives 2000, so lengths come back in
            // millimetres.
            Assert.Equal(new[] { 2000, 2000, 2000, 2000, 1500, 1000 }, links);
            Assert.Equal("2,0×4 + 1,5 + 1,0", LinkLayout.Format(links));
            // Other spellings give the same list: "x" repeats, ';' separates, and 2, 150 and 1000
            // read as 2000, 1500 and 1000.
            Assert.Equal(links, LinkLayout.Parse("2x4; 150 + 1000"));
            // Text with no lengths gives null, not an empty list.
            Assert.Null(LinkLayout.Parse(" + "));
            var ex = Assert.Throws<ArgumentException>(() => LinkLayout.Parse("2,0 ab"));
            Assert.Contains("непонятная запись «ab»", ex.Message);
        }

        [Fact]
        public void ManualLayout_ThatCannotBeGrouped_GivesGroupErrorWithSuggestion()
        {
            var inp = new CulvertInput { LinkLayout = new List<int> { 2000, 2000, 1500, 2000, 2000, 2000, 2000, 2000 } };
            var ex = Assert.Throws<ArgumentException>(() => Designer.Design(inp));
            // The first two 2,0 links can be grouped, but the lone 1,5 link can't, so the message
            // quotes everything from there on.
            Assert.StartsWith("Решение не найдено: после 2-го звена остаётся 1,5 + 2,0×5", ex.Message);
            Assert.Contains("Звенья 1,5 м ставятся парами (1,5 + 1,5 = 3,0 м), а их 1.", ex.Message);
            Assert.Contains("Например: 2,0×8 или 2,0×7 или 2,0×2 + 1,5×2 + 2,0×5.", ex.Message);
        }

        [Fact]
        public void ManualLayout_WithLengthTheAlbumLacks_IsRefused()
        {
            var inp = new CulvertInput { LinkLayout = new List<int> { 2000, 2500 } };
            var ex = Assert.Throws<ArgumentException>(() => Designer.Design(inp));
            Assert.Equal("Звена ЗК3 длиной 2,5 м в альбоме нет — допустимы 1,0, 1,5, 2,0 м.", ex.Message);
        }

        [Fact]
        public void ManualLayout_TooShort_IsBuiltWithWarning()
        {
            var d = Designer.Design(new CulvertInput { LinkLayout = new List<int> { 2000, 2000, 2000 } });
            Assert.True(d.LinkLayoutManual);
            Assert.Equal(3, d.LinkCount);
            // Three 2,0 m links fall 9,56 m short of the default input's needed length. The layout
            // is still built and flagged as manual.
            Assert.Contains(d.Warnings, w => w.StartsWith("Компоновка звеньев короче необходимой на 9,56 м"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Auto_CoversNeededLengthWithNoSpareSet(bool sections)
        {
            var link = Catalog.Links["ЗК3"];
            const double need = 12345;
            var links = LinkLayout.Auto(link, sections, true, need);
            Assert.True(LinkLayout.MiddleLength(links, sections, true) >= need);
            // Dropping the shortest link (or the last section) falls short of the need.
            var shorter = sections ? LinkLayout.Group(links).Skip(1).SelectMany(g => g).ToList()
                                   : links.Skip(1).ToList();
            Assert.True(LinkLayout.MiddleLength(shorter, sections, true) < need);
        }

        [Fact]
        public void Design_AutoLayout_FillsSpanBetweenFeet()
        {
            var d = Designer.Design(new CulvertInput());
            Assert.False(d.LinkLayoutManual);
            // The pipe reaches past each embankment foot by at least the berm.
            Assert.True(d.XIn <= d.XFootL - 350 - Designer.MinBerm + 1e-6);
            Assert.True(d.XOut >= d.XFootR + 350 + Designer.MinBerm - 1e-6);
        }
    }
}
