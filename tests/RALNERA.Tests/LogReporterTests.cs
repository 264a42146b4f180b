using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RALNERA.Tests
{
    public class LogReporterTests
    {
        public class Probe : MarshalByRefObject
        {
            public void Report(string source) => LogReporter.ReportHandled(source, "导出失败", new InvalidOperationException("磁盘已满"));

            public void Flush() => LogReporter.FlushPendingInBackground();
        }

        /// <summary>
        /// Mono cannot load the settings that record the privacy consent, so the consent reads as
        /// not given here: the report must stay queued on disk and never reach the log server.
        /// </summary>
        [Fact]
        public void ReportWithoutPrivacyConsentStaysQueuedAndIsNotSent()
        {
            using (var standIn = new StandIn())
            {
                var probe = standIn.Create<Probe>();
                string source = "Test_" + Guid.NewGuid().ToString("N");

                probe.Report(source);
                probe.Flush();
                Thread.Sleep(500);

                string pending = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "学籍拍照助手", "pending_logs");
                string queued = Directory.GetFiles(pending, "*.json").Single(f => File.ReadAllText(f).Contains(source));
                Assert.Contains("System.InvalidOperationException", File.ReadAllText(queued));
                Assert.DoesNotContain(standIn.Server.LogReports, r => (string)r["Source"] == source);
                File.Delete(queued);
            }
        }
    }
}
