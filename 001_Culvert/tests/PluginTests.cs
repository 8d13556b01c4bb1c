/*
 * Checks the plugin from the outside: loading prints the greeting and reports the ribbon failure.
 * Without a stored licence, commands are refused with the licence reason. Bad link layouts reach
 * the user as UserException.
 */
using Culvert.Acad.Model;
using Culvert.Acad.Services;
using Culvert.Acad.Storage;
using PrilaRel.Shared.Licensing;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Culvert.Acad.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Initialize_PrintsGreeting_AndReportsRibbonFailure()
        {
            // Add makes this drawing the active one before Initialize runs.
            App.DocumentManager.Add("Load.dwg");
            var output = ConsoleOutput.Capture(() => new PluginApp().Initialize());

            // ToString(3) keeps major.minor.build, the form the greeting is expected to print.
            var version = typeof(PluginApp).Assembly.GetName().Version.ToString(3);
            Assert.StartsWith($"\nВодопропускные ж/б трубы (шифр 1484) {version} загружены. Команда: TR, вкладка PrilaRel", output);
            // WPF is not there under Mono, so the ribbon buttons can't be made: that is reported.
            Assert.Contains("\nPrilaRel: кнопки на ленте недоступны — ", output);
        }

        [Fact]
        public void WithoutLicence_RebuildPrintsOnlyTheReason_AndBuildAndDeleteRefuse()
        {
            var doc = App.DocumentManager.Add("Licence.dwg");
            var stored = new CulvertSettings { HasDrawing = true };
            CulvertService.Save(doc, stored);
            // This relies on the user's application data holding no licence file for the product.
            Assert.Equal(LicenseState.NotActivated, CulvertService.License.State);
            string reason = CulvertService.License.DenyReason();
            Assert.Equal("Лицензия не активирована. Активируйте лицензию в палитре «Водопропускные трубы» (команда TR).", reason);

            var output = ConsoleOutput.Capture(() => new Commands().RebuildAll());
            // RebuildAll writes nothing but the reason, after a newline, and builds none of the
            // stored pipes.
            Assert.Equal("\n" + reason, output);

            Assert.Equal(reason, Assert.Throws<UserException>(() => CulvertService.Build(doc, stored)).Message);
            Assert.Equal(reason, Assert.Throws<UserException>(() => CulvertService.Delete(doc, stored, true)).Message);
            // The refused Delete leaves the saved definition in the drawing.
            Assert.Single(CulvertStore.LoadAll(doc.Database));
        }

        [Fact]
        public void Calculate_TurnsBadInputIntoUserException()
        {
            // This layout has a single 1,5 link, which can't be paired, so the error names where
            // grouping stops.
            var layout = new CulvertSettings { LinkAuto = false, LinkLayoutText = "2,0×2 + 1,5 + 2,0×5" };
            Assert.StartsWith("Решение не найдено: после 2-го звена остаётся 1,5 + 2,0×5",
                Assert.Throws<UserException>(() => CulvertService.Calculate(layout)).Message);

            var text = new CulvertSettings { LinkAuto = false, LinkLayoutText = "2,0 и 1,0" };
            Assert.StartsWith("Компоновка звеньев: непонятная запись «и».",
                Assert.Throws<UserException>(() => CulvertService.Calculate(text)).Message);

            // Default settings give an automatic layout of 8 links.
            Assert.Equal(8, CulvertService.Calculate(new CulvertSettings()).LinkCount);
        }
    }
}
