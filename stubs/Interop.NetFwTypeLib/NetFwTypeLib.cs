// Stand-in for the Windows Firewall COM type library (NetFwTypeLib interop). This is not the
// interop assembly: it declares only the interfaces and enums RALNERA calls, as plain .NET
// interfaces without COM identity, so it compiles anywhere but reaches no firewall.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
    }

    public enum NET_FW_SCOPE_
    {
        NET_FW_SCOPE_ALL = 0,
    }

    /// <summary>The firewall manager.</summary>
    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwProfile
    {
        INetFwOpenPorts GloballyOpenPorts { get; }

        INetFwAuthorizedApplications AuthorizedApplications { get; }
    }

    /// <summary>A port exception.</summary>
    public interface INetFwOpenPort
    {
        string Name { get; set; }

        int Port { get; set; }

        NET_FW_IP_PROTOCOL_ Protocol { get; set; }

        NET_FW_SCOPE_ Scope { get; set; }

        bool Enabled { get; set; }
    }

    /// <summary>The port exceptions of a profile; enumerates INetFwOpenPort.</summary>
    public interface INetFwOpenPorts : IEnumerable
    {
        void Add(INetFwOpenPort port);

        void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
    }

    /// <summary>An application exception.</summary>
    public interface INetFwAuthorizedApplication
    {
        string Name { get; set; }

        string ProcessImageFileName { get; set; }

        bool Enabled { get; set; }
    }

    /// <summary>The application exceptions of a profile; enumerates INetFwAuthorizedApplication.</summary>
    public interface INetFwAuthorizedApplications : IEnumerable
    {
        void Add(INetFwAuthorizedApplication app);

        void Remove(string imageFileName);
    }
}
