/*
 * Drives the licence panel through the three refusal paths of the HTTP transport. These are a
 * server that refuses, an address nobody listens on, and no server configured. Each must give
 * exactly one status message and store nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PrilaRel.Shared.Licensing;
using Xunit;

namespace Culvert.Acad.Tests
{
    public class LicenseTests
    {
        private static string FreeAddress()
        {
            // Port 0 lets the system choose a free port. The port is released at once, so that the
            // test server can take it and, once that server stops, nothing answers there.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        [Fact]
        public async Task ActivationAndTrial_AreRefused_AndTheLicenceStaysNotActivated()
        {
            var license = new ProductLicense("culvert-test", "1.0.0", "в палитре «Тест»");
            var messages = new List<string>();
            var panel = new LicensePanel(license, "Тест", messages.Add, null);
            panel.Key = "AAAA-BBBB-CCCC";
            try
            {
                // The server stand-in answers every request with its refusal.
                string server = FreeAddress();
                using (LicenseServer.Program.Start(server))
                {
                    Environment.SetEnvironmentVariable(HttpLicenseTransport.ServerVariable, server);
                    await panel.ActivateAsync();
                }
                // No server answers there any more.
                await panel.StartTrialAsync();
                // With the variable cleared, the next call is refused before any request is sent.
                Environment.SetEnvironmentVariable(HttpLicenseTransport.ServerVariable, null);
                await panel.StartTrialAsync();
            }
            finally
            {
                // The variable is process-wide, so it is reset even when the test fails, to keep
                // it from reaching other tests.
                Environment.SetEnvironmentVariable(HttpLicenseTransport.ServerVariable, null);
            }

            Assert.Equal(3, messages.Count);
            Assert.Equal(LicenseServer.Program.Refusal, messages[0]);
            Assert.StartsWith("Сервер лицензий недоступен: ", messages[1]);
            Assert.Equal("Сервер лицензий не задан (переменная среды PRILAREL_LICENSE_SERVER).", messages[2]);
            panel.Refresh();
            // This holds only while the user's application data has no culvert-test.lic, since
            // refusals never write one.
            Assert.Equal(LicenseState.NotActivated, license.State);
            Assert.False(license.CanUse);
            Assert.False(panel.LicenseOk);
            Assert.Equal("Лицензия не активирована. Активируйте лицензию в палитре «Тест».", license.DenyReason());
        }
    }
}
