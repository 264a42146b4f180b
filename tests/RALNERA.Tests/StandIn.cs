using System;
using System.IO;
using RALNERA.StandIn;

namespace RALNERA.Tests
{
    /// <summary>
    /// Starts the stand-in server on a free port and makes an AppDomain whose config file points
    /// the program's server settings at it, so the program reads them as it does at start.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public static readonly string TestDir = Path.GetDirectoryName(new Uri(typeof(StandIn).Assembly.CodeBase).LocalPath);

        public readonly StandInServer Server = new StandInServer("9.9.9");
        private readonly string _configFile = Path.GetTempFileName();
        private readonly AppDomain _domain;

        public StandIn(bool serverRunning = true)
        {
            Server.Start(0);
            File.WriteAllText(_configFile,
                "<configuration><appSettings>" +
                $"<add key=\"SyncBaseUrl\" value=\"{Server.SyncBaseUrl}\" />" +
                $"<add key=\"PhotoServiceBaseUrl\" value=\"{Server.PhotoServiceBaseUrl}\" />" +
                $"<add key=\"LogUploadUrl\" value=\"{Server.LogUploadUrl}\" />" +
                "</appSettings></configuration>");
            if (!serverRunning) Server.Stop();
            _domain = AppDomain.CreateDomain("standin", null, new AppDomainSetup { ApplicationBase = TestDir, ConfigurationFile = _configFile });
        }

        /// <summary>Makes a T inside the domain; its methods run there.</summary>
        public T Create<T>() where T : MarshalByRefObject
        {
            return (T)_domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        public void Dispose()
        {
            AppDomain.Unload(_domain);
            Server.Stop();
            File.Delete(_configFile);
        }
    }
}
