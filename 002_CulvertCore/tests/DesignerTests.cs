/*
 * Tests the culvert designer that works on `CulvertInput`. It checks the default layout, spec and
 * quantities of works, and checks that bad inputs are rejected with a message. It also covers the
 * warning given when the fill is higher than the tallest catalog row, and shows that camber
 * follows the subsoil type. `Quantities.Fill` is run again on a design whose head has been
 * removed, to show that the channel works do not depend on the head.
 */
using System;
using System.Linq;
using Culvert.Core;
using Xunit;

namespace Culvert.Core.Tests
{
    public class DesignerTests
    {
        [Fact]
        public void Design_DefaultInput_LaysOutPipeWithSpecAndWorks()
        {
            var d = Designer.Design(new CulvertInput());

            // 8 sections of 2010 mm with 7 joints of 30 mm, two cones and portals of 1680 mm each.
            Assert.Equal(19710, d.Length, 6);
            Assert.Equal(8, d.LinkCount);
            Assert.Equal("ЗК3.200", d.LinkMarks);
            Assert.Equal("2,0×8", LinkLayout.Format(d.LinkLayout));
            // The fill height is 103.5 minus the invert elevation at station 0, which gives about
            // 3.55 here.
            Assert.Equal(103.5 - d.Invert(0), d.FillHeight, 9);
            Assert.Equal(3.55, d.FillHeight, 2);
            // The slope is a 0.1 drop over the 19.71 m length, the length asserted above converted
            // to metres.
            Assert.Equal(0.1 / 19.71, d.Slope, 9);

            var spec = d.Spec.ToDictionary(s => s.Mark, s => s.Count);
            Assert.Equal(2, spec["ЗК14.132"]);   // cones
            Assert.Equal(8, spec["ЗК3.200"]);    // links
            Assert.Equal(2, spec["СТК6"]);       // portals
            Assert.Equal(4, spec["СТК11"]);      // wings
            Assert.Equal(2, spec["БЛ9"]);        // lekal blocks under the cones
            Assert.Equal(8, spec["БЛ1.201"]);    // lekal blocks under the sections
            // Exactly six spec marks are expected, so no extra item may appear in the spec.
            Assert.Equal(6, spec.Count);

            // Works are keyed as "name|material", so the same operation done with two materials
            // stays as two separate entries.
            var works = d.Works.ToDictionary(w => w.Name + "|" + w.Material, w => w.Quantity);
            // Precast concrete: 2·0.50 + 8·0.70 + 2·1.20 + 4·1.24 + 2·0.58 + 8·0.76 = 21.2 m³.
            Assert.Equal(21.2, works["Сборный железобетон|Бетон B30"], 6);
            // Waterproofing by hand: pipe radius 1.2/2 = 0.6 m, sections 8·2.01 + 7·0.03 = 16.29 m,
            // with cones 18.93 m; coating 2π·0.6·18.93·0.75 = 53.52; each head
            // 1.42·(1.71 + 1.22)·1.2 + 2·2.2·(1.26/2 + 1.22) = 13.13, two heads 26.27;
            // under the foundation 0.6·16.29 = 9.77. Total 89.56 → 90 m².
            Assert.Equal(90, works["Обмазочная гидроизоляция|Мастика БМ-3"]);
            Assert.True(works["Рытьё котлована|–"] > 0);
            Assert.True(works.ContainsKey("Итого кладки|–"));
            Assert.True(works.ContainsKey("Устройство рисбермы|Камень"));
        }

        [Fact]
        public void Quantities_DesignWithoutHead_StillStrengthensTheChannel()
        {
            var d = Designer.Design(new CulvertInput());
            // Removing the head and calling `Quantities.Fill` again rebuilds `Works` for a design
            // that has no head.
            d.Head = null;
            Quantities.Fill(d);
            Assert.Contains(d.Works, w => w.Name == "Укрепление русла и откосов насыпи" && w.Quantity > 0);
        }

        [Theory]
        [InlineData("Diameter", "Отверстие должно быть")]
        [InlineData("Barrels", "Число очков")]
        [InlineData("Foundation", "нет такого типа основания")]
        [InlineData("SkewAngle", "Угол пересечения")]
        [InlineData("LeftEdgeOffset", "Расстояния от оси до бровок")]
        [InlineData("RightSlope", "Заложение откосов")]
        [InlineData("RightEdgeElevation", "Отметки бровок")]
        public void Design_RefusesBadInput(string field, string message)
        {
            // Each case changes one field of otherwise default input, so only that field can be
            // the cause of the `ArgumentException`.
            var inp = new CulvertInput();
            switch (field)
            {
                case "Diameter": inp.Diameter = 900; break;
                case "Barrels": inp.Barrels = 3; break;
                case "Foundation": inp.Diameter = 750; break;   // 750 has cushion rows only
                case "SkewAngle": inp.SkewAngle = 30; break;
                case "LeftEdgeOffset": inp.LeftEdgeOffset = 0; break;
                case "RightSlope": inp.RightSlope = 0.4; break;
                case "RightEdgeElevation": inp.RightEdgeElevation = 99.9; break;
            }
            var ex = Assert.Throws<ArgumentException>(() => Designer.Design(inp));
            // Only a fragment of the message is checked, so the wording around it may change.
            Assert.Contains(message, ex.Message);
        }

        [Fact]
        public void Design_FillAboveHighestRow_WarnsOverLimit()
        {
            // Raising both edges to 110 makes the fill higher than the largest `MaxFill` of 7.0;
            // the designer still picks `ЗК4` but adds a warning.
            var inp = new CulvertInput { LeftEdgeElevation = 110, RightEdgeElevation = 110 };
            var d = Designer.Design(inp);
            Assert.Equal("ЗК4", d.Link.Mark);
            Assert.Equal(7.0, d.Middle.MaxFill);
            Assert.Contains(d.Warnings, w => w.StartsWith("Высота насыпи") && w.Contains("больше предельной"));

            // A fill of 6.0 is below the 7.0 limit for diameter 1000 on `Type1`, so the same
            // selection reports that the limit is not exceeded.
            Catalog.SelectMiddle(1000, FoundationType.Type1, 6.0, out bool exceeded);
            Assert.False(exceeded);
        }

        [Theory]
        [InlineData(SubsoilType.Sand, 80)]
        [InlineData(SubsoilType.Clay, 50)]
        [InlineData(SubsoilType.Rock, 0)]
        public void Camber_FollowsSubsoil(SubsoilType subsoil, int ratio)
        {
            var d = Designer.Design(new CulvertInput { Subsoil = subsoil });
            Assert.Equal(ratio, d.CamberRatio);
            // A ratio of 0 means no camber at all, which avoids a division by zero; for example, a
            // fill of 3.55 with ratio 50 gives a camber of 0.071.
            Assert.Equal(ratio == 0 ? 0 : d.FillHeight / ratio, d.Camber, 9);
        }
    }
}
