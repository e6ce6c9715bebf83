// Replacement for the maker's library Agilent.SA.InternalRPC: registration of the .NET Remoting
// server channels that the xSA processes connect to, and free port lookup.
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Agilent.SA.InternalRPC
{
    public static class xSAChannel
    {
        /// <summary>
        /// Registers a TCP server channel on the port for IPv4 and one for IPv6. Throws when the IPv4
        /// channel cannot be bound; an IPv6 failure alone is only traced.
        /// </summary>
        public static void RegisterIpv4Ipv6ServerChannels(string name, int port)
        {
            RegisterServerChannel(name, port, IPAddress.Any);
            try
            {
                RegisterServerChannel(name + "-IPv6", port, IPAddress.IPv6Any);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("IPv6 channel '{0}' on port {1} not registered: {2}", name, port, ex.Message));
            }
        }

        private static void RegisterServerChannel(string name, int port, IPAddress bindTo)
        {
            var properties = new Hashtable();
            properties["name"] = name;
            properties["port"] = port;
            properties["bindTo"] = bindTo.ToString();
            ChannelServices.RegisterChannel(new TcpServerChannel(properties, null), false);
        }
    }

    public static class PortUtil
    {
        /// <summary>
        /// First free TCP port from startPort on; for 0, a free port the system chooses.
        /// </summary>
        public static int GetNextAvailablePort(int startPort)
        {
            for (int port = startPort; port <= IPEndPoint.MaxPort; port++)
            {
                var listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    listener.Start();
                    return ((IPEndPoint)listener.LocalEndpoint).Port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    listener.Stop();
                }
            }
            throw new InvalidOperationException("No free TCP port from " + startPort);
        }
    }
}
