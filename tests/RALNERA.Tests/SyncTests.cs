/*
 * Drives NetworkService and SyncManager against a local HTTP server started by StandIn. The
 * program code runs inside that helper's AppDomain, so ApiConfig picks up the server's addresses.
 * Probe wraps each call and blocks on .Result, returning plain values that can cross the domain
 * boundary. The tests cover an upload and download round trip with an MD5 check, what each call
 * returns when the server is unreachable, and a photo-size config job. That job is saved to the
 * queue file, sent by a later SyncManager, and removed by a project reset.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RALNERA.Tests
{
    public class SyncTests
    {
        public class Probe : MarshalByRefObject
        {
            public bool Online() => NetworkService.IsOnlineAsync().Result;

            public bool Post(string project, string uuid) =>
                NetworkService.PostJsonAsync(ApiConfig.SaveInfo, new ServerDto { project_uuid = project, uuid = uuid, student_name = "张三", class_name = "一班" }).Result.Success;

            public bool Upload(string project, string uuid, string file) =>
                NetworkService.UploadFileAsync(ApiConfig.UploadStudent, file, new ServerDto { project_uuid = project, uuid = uuid, student_name = "张三", class_name = "一班", status = 1 }).Result.Success;

            public string Status(string project) => NetworkService.GetStringAsync(ApiConfig.GetProjectStatus + "?uuid=" + project).Result;

            public object[] Download(string project, string uuid)
            {
                DownloadResult result = NetworkService.DownloadBytesResultAsync(ApiConfig.GetPhotoUrl(project, uuid)).Result;
                // The three values go back in an object array so they cross the domain boundary as
                // plain data.
                return new object[] { result.Success, result.NotFound, result.Data };
            }

            /// <summary>Queues a photo-size config as the program does, stops, and returns the saved queue.</summary>
            public string QueueConfig(string project)
            {
                // Deleting any old queue file first keeps jobs from earlier runs out of the
                // single-job check the test makes.
                if (File.Exists(ApiConfig.QueueFile)) File.Delete(ApiConfig.QueueFile);
                var sync = new SyncManager(project);
                // The manager is never started, and the test then finds no config on the server,
                // so the job was only written to the queue file.
                sync.UpdateProjectPhotoSetting(project, 358, 441, 0).Wait();
                sync.Stop();
                return File.ReadAllText(ApiConfig.QueueFile);
            }

            /// <summary>Runs the saved queue until it is empty; false when it never empties.</summary>
            public bool RunQueue(string project)
            {
                // A new SyncManager for the same project must load the queue the previous one
                // saved, or the config would never reach the server.
                var sync = new SyncManager(project);
                sync.Start();
                // Polls at most 100 times at 100 ms each, about ten seconds, before giving up.
                for (int i = 0; i < 100 && sync.PendingJobCount > 0; i++) Thread.Sleep(100);
                sync.Stop();
                return sync.PendingJobCount == 0;
            }

            public bool Reset(string project) => new SyncManager(project).ClearCloudProjectData().Result;
        }

        [Fact]
        public void PhotoRoundTripsThroughSyncServer()
        {
            using (var standIn = new StandIn())
            {
                var probe = standIn.Create<Probe>();
                string project = Guid.NewGuid().ToString("N");
                byte[] photo = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
                string file = Path.GetTempFileName();
                File.WriteAllBytes(file, photo);

                Assert.True(probe.Online());
                Assert.True(probe.Post(project, "u1"));
                Assert.True(probe.Upload(project, "u1", file));
                // Lowercase hex MD5 with two digits per byte, compared with the photo_md5 the
                // server reports for the row.
                string md5 = string.Concat(MD5.Create().ComputeHash(photo).Select(b => b.ToString("x2")));
                var row = JArray.Parse(probe.Status(project)).Single();
                Assert.Equal("u1", (string)row["uuid"]);
                Assert.Equal(md5, (string)row["photo_md5"]);

                object[] found = probe.Download(project, "u1");
                Assert.Equal(new object[] { true, false, photo }, found);
                object[] missing = probe.Download(project, "nobody");
                // Only Success and NotFound are compared; the Data of a missing photo is not
                // checked.
                Assert.Equal(new object[] { false, true }, missing.Take(2));
                File.Delete(file);
            }
        }

        [Fact]
        public void UnreachableServerReadsAsUnavailable()
        {
            using (var standIn = new StandIn(serverRunning: false))
            {
                var probe = standIn.Create<Probe>();
                Assert.False(probe.Online());
                // With the server down, GetStringAsync gives an empty string rather than throwing.
                Assert.Equal("", probe.Status("p"));
                Assert.False(probe.Post("p", "u1"));
                // NotFound stays false: a failed connection is kept apart from the server
                // reporting that no photo exists.
                Assert.Equal(new object[] { false, false }, probe.Download("p", "u1").Take(2));
            }
        }

        [Fact]
        public void ConfigJobIsSavedByTypeNumberThenSentAndProjectReset()
        {
            using (var standIn = new StandIn())
            {
                var probe = standIn.Create<Probe>();
                string project = Guid.NewGuid().ToString("N");

                var job = JArray.Parse(probe.QueueConfig(project)).Single();
                // The job's Type is read as an integer, so the queue file stores the job type as a
                // number.
                Assert.Equal(6, (int)job["Type"]);
                Assert.Null(standIn.Server.GetSyncConfig(project));

                Assert.True(probe.RunQueue(project));
                // 358 is the width passed in QueueConfig; the server's stored JSON gives it back
                // as a double.
                Assert.Equal(358.0, (double)standIn.Server.GetSyncConfig(project)["config_width"]);

                // A row is posted before the reset, so the reset is shown to clear both the rows
                // and the saved config.
                Assert.True(probe.Post(project, "u1"));
                Assert.True(probe.Reset(project));
                Assert.Empty(standIn.Server.GetSyncRows(project));
                Assert.Null(standIn.Server.GetSyncConfig(project));
            }
        }
    }
}
