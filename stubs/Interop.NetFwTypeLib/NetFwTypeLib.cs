// Stand-in for the Windows Firewall COM type library's interop assembly (NetFwTypeLib), which no
// registry serves. It declares the interfaces and enums RALNERA calls with their COM identity from
// the Windows SDK's netfw.h: each interface is [ComImport] with its IID and is called through
// IDispatch by DISPID, so only the members FireWallManage uses are declared. On Windows the casts
// and calls reach the real firewall objects; elsewhere the ProgIDs do not resolve.
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.CustomMarshalers;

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
    [ComImport, Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwMgr
    {
        [DispId(1)]
        INetFwPolicy LocalPolicy { get; }
    }

    [ComImport, Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwPolicy
    {
        [DispId(1)]
        INetFwProfile CurrentProfile { get; }
    }

    [ComImport, Guid("174A0DDA-E9F9-449D-993B-21AB667CA456"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwProfile
    {
        [DispId(8)]
        INetFwOpenPorts GloballyOpenPorts { get; }

        [DispId(10)]
        INetFwAuthorizedApplications AuthorizedApplications { get; }
    }

    /// <summary>A port exception.</summary>
    [ComImport, Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwOpenPort
    {
        [DispId(1)]
        string Name { get; set; }

        [DispId(4)]
        int Port { get; set; }

        [DispId(3)]
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }

        [DispId(5)]
        NET_FW_SCOPE_ Scope { get; set; }

        [DispId(7)]
        bool Enabled { get; set; }
    }

    /// <summary>The port exceptions of a profile; enumerates INetFwOpenPort.</summary>
    [ComImport, Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwOpenPorts : IEnumerable
    {
        [DispId(2)]
        void Add(INetFwOpenPort port);

        [DispId(3)]
        void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);

        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
        new IEnumerator GetEnumerator();
    }

    /// <summary>An application exception.</summary>
    [ComImport, Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwAuthorizedApplication
    {
        [DispId(1)]
        string Name { get; set; }

        [DispId(2)]
        string ProcessImageFileName { get; set; }

        [DispId(6)]
        bool Enabled { get; set; }
    }

    /// <summary>The application exceptions of a profile; enumerates INetFwAuthorizedApplication.</summary>
    [ComImport, Guid("644EFD52-CCF9-486C-97A2-39F352570B30"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetFwAuthorizedApplications : IEnumerable
    {
        [DispId(2)]
        void Add(INetFwAuthorizedApplication app);

        [DispId(3)]
        void Remove(string imageFileName);

        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
        new IEnumerator GetEnumerator();
    }
}
