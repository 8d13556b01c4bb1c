/*
 * Builds drawing sheets from designed culverts and checks their text. Every view, table and notes
 * title must be present, along with the camber note and the portal top marks, and every item must
 * sit on a known layer.
 */
using System.Globalization;
using System.Linq;
using Culvert.Core;
using Culvert.Core.Drawing;
using Xunit;

namespace Culvert.Core.Tests
{
    public class SheetBuilderTests
    {
        /// <summary>
        /// Only PText items count as texts; other sheet items are ignored here.
        /// </summary>
        static string[] Texts(Sheet s) => s.Items.OfType<PText>().Select(t => t.Text).ToArray();

        [Fact]
        public void Build_DefaultDesign_HoldsAllViewsTablesAndNotes()
        {
            var d = Designer.Design(new CulvertInput());
            var sheet = SheetBuilder.Build(d);
            var texts = Texts(sheet);

            foreach (var title in new[] { "1-1", "2-2", "План", "Б-Б. Фасад входного оголовка", "В-В. Фасад выходного оголовка",
                         "Спецификация блоков на трубу", "Ведомость объёмов сборных элементов",
                         "Ведомость объёмов строительных и монтажных работ", "Примечания" })
                Assert.Contains(title, texts);
            Assert.Contains(texts, t => t.StartsWith("6. Строительный подъём лотка по оси полотна f = H/80") && t.Contains("пески, галечник, гравий"));

            var layers = Layers.All.Select(l => l.Name).ToList();
            Assert.All(sheet.Items, i => Assert.Contains(i.Layer, layers));

            // Portal top marks: the inverts plus PortalTop 1710 mm, with the fraction kept.
            Assert.Contains("101.71", texts);
            // The other portal mark sits 0,10 m lower, following its invert.
            Assert.Contains("101.61", texts);
        }

        [Theory]
        [InlineData(750, FoundationType.Cushion, 1)]
        [InlineData(1000, FoundationType.Type1, 2)]
        [InlineData(1500, FoundationType.Type3, 1)]
        public void Build_OtherPipes(int diameter, FoundationType foundation, int barrels)
        {
            var d = Designer.Design(new CulvertInput { Diameter = diameter, Foundation = foundation, Barrels = barrels });
            var texts = Texts(SheetBuilder.Build(d));
            Assert.Contains("1-1", texts);
            Assert.Contains("2-2", texts);
            // The expected mark is 100 plus PortalTop in metres, with two decimals and a dot in
            // any culture: PortalTop 1710 gives "101.71".
            var mark = (100 + d.Head.PortalTop / 1000).ToString("0.00", CultureInfo.InvariantCulture);
            Assert.Contains(mark, texts);
        }
    }
}
