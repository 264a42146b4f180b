using System;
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
        }

        [Fact]
        public void HandledErrorReachesLogServer()
        {
            using (var standIn = new StandIn())
            {
                string source = "Test_" + Guid.NewGuid().ToString("N");
                standIn.Create<Probe>().Report(source);

                for (int i = 0; i < 100 && !standIn.Server.LogReports.Any(r => (string)r["Source"] == source); i++) Thread.Sleep(100);
                var report = standIn.Server.LogReports.Single(r => (string)r["Source"] == source);
                Assert.True((bool)report["Handled"]);
                Assert.Equal("System.InvalidOperationException", (string)report["ExceptionType"]);
            }
        }
    }
}
