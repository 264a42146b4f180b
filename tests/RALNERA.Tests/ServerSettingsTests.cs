/*
 * Checks where the program's server addresses come from. Each read runs a Probe in a new AppDomain
 * whose ConfigurationFile is the file under test, then unloads that domain. The shipped config
 * must point both ApiConfig's base URL and LogReporter's private log upload field at the local
 * port. A config with no appSettings must leave the built-in values in place.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace RALNERA.Tests
{
    public class ServerSettingsTests
    {
        // Runs in a domain of its own, so the server addresses are read from that domain's config file.
        public class Probe : MarshalByRefObject
        {
            public string[] Read()
            {
                return new[]
                {
                    ApiConfig.BaseUrl,
                    (string)typeof(LogReporter).GetField("SERVER_URL", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)
                };
            }
        }

        private static readonly string TestDir = Path.GetDirectoryName(new Uri(typeof(Probe).Assembly.CodeBase).LocalPath);

        private static string[] ReadWith(string configFile)
        {
            // A separate domain is needed because static fields and config reads belong to a
            // domain; reusing one would keep the values from the first file read.
            AppDomain domain = AppDomain.CreateDomain("settings", null, new AppDomainSetup { ApplicationBase = TestDir, ConfigurationFile = configFile });
            try
            {
                return ((Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName)).Read();
            }
            finally
            {
                // Unloading in finally frees the domain even when Read throws.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ShippedConfigPointsServersAtLocalStandInAndMissingKeysKeepConstants()
        {
            Assert.Equal(
                new[] { "http://127.0.0.1:5080/api/", "http://127.0.0.1:5080/vx/log/upload_log.php" },
                ReadWith(Path.Combine(TestDir, "RALNERA.exe.config")));

            string emptyConfig = Path.GetTempFileName();
            try
            {
                File.WriteAllText(emptyConfig, "<configuration />");
                Assert.Equal(
                    new[] { "https://sync.example/api/", "https://server.example/vx/log/upload_log.php" },
                    ReadWith(emptyConfig));
            }
            finally
            {
                File.Delete(emptyConfig);
            }
        }
    }
}
