/*
 * Adds and removes Windows Firewall exceptions through the COM firewall manager, either for a port
 * with its protocol or for an executable. Each of the four static methods creates its own manager
 * object by ProgID and works on whichever firewall profile is current at the time of the call, so
 * they share no state and can be called in any order. The add methods fill in a fresh exception
 * object, enable it and add it to the current profile's collection. The remove methods call that
 * collection's Remove with the key it uses: port and protocol, or the executable path.
 */
using NetFwTypeLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALNERA
{
    class FireWallManage
    {
        /// <summary>
        /// 添加防火墙端口
        /// </summary>
        /// <param name="name"></param>
        /// <param name="port"></param>
        /// <param name="protocol"></param>
        public static void NetFwAddPorts(string name, int port, string protocol)
        {
            string progId = "HNetCfg.FwMgr"; // NetFwMgr class 
            // The ProgID is resolved at run time, so the manager is reached as a COM object and
            // then cast to the NetFwTypeLib interface; the same steps create the open-port object
            // below.
            Type type = Type.GetTypeFromProgID(progId); // get type object
            NetFwTypeLib.INetFwMgr netFwMgr = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(type); // create object & QI INetFwMgr
            string progId1 = "HNetCfg.FwOpenPort"; // NetFwOpenPort class 
            Type type1 = Type.GetTypeFromProgID(progId1); // get type object
            NetFwTypeLib.INetFwOpenPort netFwOpenPort = (NetFwTypeLib.INetFwOpenPort)Activator.CreateInstance(type1);  // create object & QI INetFwOpenPort 
            // The name is only the label the exception is listed under; port and protocol are what
            // NetFwDelPorts later uses to find it.
            netFwOpenPort.Name = name;    // The name of the port in the Firewall Exceptions dialog box
            netFwOpenPort.Port = port;    // The port number to be opened
            // Any protocol other than TCP, in any letter case, falls to UDP, so "icmp" also gives
            // a UDP port; a null protocol throws at ToUpper before anything is added.
            if (protocol.ToUpper() == "TCP")       // tcp protocol
                netFwOpenPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            else                           // udp protocol
                netFwOpenPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
            // ALL scope opens the port to any remote address, not just the local subnet.
            netFwOpenPort.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL; // The scope from which access to this port number is allowed
            netFwOpenPort.Enabled = true;                       // Whether or not the port will be used

            // Determine whether the port is already in the collection
            bool bAdd = false;
            foreach (INetFwOpenPort port1 in netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts)
            {
                if (netFwOpenPort.Port == port1.Port && netFwOpenPort.Protocol == port1.Protocol)
                {
                    bAdd = true;
                    break;
                }
            }
            if (!bAdd)
            {
                // Only the profile that is current at this moment gets the port; other profiles
                // are not touched by this call.
                netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(netFwOpenPort); 	// Adds the port to the collection.
            }

        }

        /// <summary>
        /// 添加防火墙程序 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="executablePath"></param>
        public static void NetFwAddApps(string name, string executablePath)
        {
            string progId = "HNetCfg.FwMgr"; // NetFwMgr class 
            Type type = Type.GetTypeFromProgID(progId); // get type object
            NetFwTypeLib.INetFwMgr netFwMgr = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(type); // create object & QI INetFwMgr
            string progId1 = "HNetCfg.FwAuthorizedApplication"; // NetFwAuthorizedApplication class 
            Type type1 = Type.GetTypeFromProgID(progId1); // get type object
            NetFwTypeLib.INetFwAuthorizedApplication netFwAuthApp = (NetFwTypeLib.INetFwAuthorizedApplication)Activator.CreateInstance(type1); //create object & QI INetFwAuthorizedApplication 
            netFwAuthApp.Name = name;                      // The application name
            // NetFwDelApps removes by this same path, so callers should pass the same path string
            // to both methods.
            netFwAuthApp.ProcessImageFileName = executablePath;// The EXE file path of the application
            netFwAuthApp.Enabled = true;                   // The application will be allowed

            // Determine whether the application is already in the collection
            bool bAdd = false;
            foreach (NetFwTypeLib.INetFwAuthorizedApplication app in netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications)
            {
                if (string.Equals(netFwAuthApp.ProcessImageFileName, app.ProcessImageFileName, StringComparison.OrdinalIgnoreCase))
                {
                    bAdd = true;
                    break;
                }
            }
            if (!bAdd)
            {
                // As with ports, only the current profile receives the application.
                netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(netFwAuthApp); // Adds the application to the collection.
            }
        }

        /// <summary>
        /// 移除端口
        /// </summary>
        /// <param name="port"></param>
        /// <param name="protocol"></param>
        public static void NetFwDelPorts(int port,string protocol)
        {
            //" HNetCfg.FwMgr" 需要添加NetFwTypeLib的引用 
            // NetFwMgr class 
            string progId = "HNetCfg.FwMgr";
            Type type = Type.GetTypeFromProgID(progId);
            NetFwTypeLib.INetFwMgr netFwMgr = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(type);
            // This uses the same mapping as NetFwAddPorts: TCP in any case removes the TCP entry,
            // and anything else, null included, removes the UDP entry.
            if (string.Equals(protocol, "TCP", StringComparison.OrdinalIgnoreCase))
            {
                // The collection is keyed by port and protocol, so no name is needed and the entry
                // is removed whatever it was called.
                netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Remove(port, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
            }
            else
            {
                netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Remove(port, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
            }
        }

        /// <summary>
        /// 移除应用程序
        /// </summary>
        /// <param name="executablePath"></param>
        public static void NetFwDelApps(string executablePath)
        {
            //" HNetCfg.FwMgr" 需要添加NetFwTypeLib的引用 
            // NetFwMgr class 
            string progId = "HNetCfg.FwMgr";
            Type type = Type.GetTypeFromProgID(progId);
            NetFwTypeLib.INetFwMgr netFwMgr = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(type);
            // Only the executable path identifies the entry; the display name given to
            // NetFwAddApps plays no part here.
            netFwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Remove(executablePath);
        }

    }
}
