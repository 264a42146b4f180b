using System;
using System.IO;
using Xunit;

namespace RALNERA.Tests
{
    public class StartTests
    {
        public class Probe : MarshalByRefObject
        {
            public string[] Start(string[] args)
            {
                GuideRuntime.Initialize(args);
                return new[] { GuideRuntime.IsGuideMode.ToString(), GuideRuntime.LaunchProjectPath ?? "", GuideRuntime.FlowPath ?? "" };
            }
        }

        /// <summary>
        /// App.OnStartup hands the arguments to GuideRuntime and opens LaunchProjectPath: the first
        /// token that is not an option or an option's value. (Guide mode itself needs WPF types
        /// that Mono lacks, so it is not started here.)
        /// </summary>
        [Fact]
        public void ProjectPathFromCommandLineSkipsOptionValues()
        {
            string docs = Path.Combine(Path.GetTempPath(), "guide_" + Guid.NewGuid().ToString("N"));
            using (var domain = new StandIn(serverRunning: false))
            {
                string[] state = domain.Create<Probe>().Start(new[] { "--guide-flow", "flow.json", "--guide-docs-root=" + docs, @"D:\班级\一班.vxp", "other.vxp" });
                Assert.Equal(new[] { "False", @"D:\班级\一班.vxp", "flow.json" }, state);
                Assert.False(Directory.Exists(docs));
            }
        }
    }
}
