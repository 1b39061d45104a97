using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Ixtevik.StandIn;
using Ixtevik.XitAssistant.Model;
using Ixtevik.XitAssistant.Properties;
using Xunit;
using XmlChannelInfo = Ixtevik.XitAssistant.Model.Commands.XML.ChannelInfo;

// The tests share Settings.Default and the viewer's pipe names, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtevik.XitAssistant.Tests
{
    /// <summary>
    /// The stand-ins of stubs/ViewerStandIn, run in this process on this machine.
    /// </summary>
    internal static class StandIns
    {
        public static readonly List<Channel> Channels = Channel.Load();

        private static readonly Lazy<(ServiceServer Server, string Address)> sServices = new(() =>
        {
            string address = FreeAddress();
            var server = new ServiceServer(Channels, new Uri(address).Port);
            server.Start();
            return (server, address);
        });

        /// <summary>
        /// Starts the chat and ranking stand-in once and points both service settings at it.
        /// </summary>
        public static ServiceServer UseServices()
        {
            var (server, address) = sServices.Value;
            Settings.Default["ChatEndpoint"] = address;
            Settings.Default["RankingServerAddress"] = address;
            return server;
        }

        public static string FreeAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// The data file's channels as the viewer's channel list gives them to the assistant.
        /// </summary>
        public static List<ServiceInfo> LocalServices() => Channels
            .Select(c => new XmlChannelInfo { BroadcastType = c.Broadcast, ServiceID = c.ServiceID.ToString(), ServiceName = c.ServiceName }
                .ConvertToServiceInfo())
            .ToList();
    }
}
