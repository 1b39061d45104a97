// Stand-in for the TV viewer application and for the outside services the assistant talks to, none
// of which can be had here: it serves the viewer's collaboration pipes (ViewerPipeServer) and, when
// a port is given, the chat and ranking services on http://127.0.0.1:PORT/ (ServiceServer), all
// from channels.json. It prints each request and what it did, and runs until Enter or Ctrl+C.
//   dotnet run --project stubs/ViewerStandIn [-- PORT]
using System;
using System.Threading;

namespace Ixtevik.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var channels = Channel.Load();
            using var viewer = new ViewerPipeServer(channels);
            viewer.Start();
            Console.WriteLine($"Viewer pipes: {ViewerPipeServer.SERVICE_PIPE_NAME}, {ViewerPipeServer.AppPipeName}");
            using var services = args.Length > 0 ? new ServiceServer(channels, int.Parse(args[0])) : null;
            if (services != null)
            {
                services.Start();
                Console.WriteLine($"Chat and ranking services: http://127.0.0.1:{args[0]}/");
            }
            if (Console.IsInputRedirected)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            Console.ReadLine();
        }
    }
}
