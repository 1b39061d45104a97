// Part of the stand-in for the TV viewer application, a host program that is not rebuilt here: it
// serves the viewer's two collaboration pipes with the framing of the pipe client stand-in
// (stubs/DTV_X.Collaboration) and answers each XML request from channels.json.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ixtevik.DTV_X.Collaboration;

namespace Ixtevik.StandIn
{
    public record Reservation(string Arib, uint ServiceId, uint EventId);

    public sealed class ViewerPipeServer : IDisposable
    {
        public const string SERVICE_PIPE_NAME = "STVXServiceCollaborationPipe";
        /// <summary>The app pipe is per session, as the assistant names it.</summary>
        public static readonly string AppPipeName = $"STVXAppCollaborationPipe_{Process.GetCurrentProcess().SessionId}";

        private readonly List<Channel> mChannels;
        private readonly CancellationTokenSource mCancellation = new CancellationTokenSource();
        private Task[] mServers = Array.Empty<Task>();

        public Channel OnAir { get; private set; }
        public Channel Recording { get; private set; }
        public List<Reservation> Reservations { get; } = new List<Reservation>();

        public ViewerPipeServer(List<Channel> channels)
        {
            mChannels = channels;
            OnAir = channels[0];
        }

        public void Start()
        {
            mServers = new[] { SERVICE_PIPE_NAME, AppPipeName }.Select(name => Task.Run(() => Serve(name))).ToArray();
        }

        private async Task Serve(string name)
        {
            while (!mCancellation.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(name, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(mCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    return;
                }
                _ = Task.Run(() => Talk(pipe));
            }
        }

        private void Talk(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                byte[] message;
                while ((message = PipeMessage.Read(pipe)) != null)
                {
                    var answer = Encoding.Unicode.GetBytes(Answer(Encoding.Unicode.GetString(message)));
                    PipeMessage.Write(pipe, answer, answer.Length);
                }
            }
        }

        /// <summary>
        /// Answers with the request's root name and commandId, type="response", Result (0 when
        /// done) and the response's fields.
        /// </summary>
        private string Answer(string requestText)
        {
            var request = XDocument.Parse(requestText).Root;
            var response = new XElement(request.Name,
                new XAttribute("commandId", (string)request.Attribute("commandId") ?? ""),
                new XAttribute("type", "response"));
            int result = 0;
            string done;
            lock (mChannels)
            {
                switch (request.Name.LocalName)
                {
                    case "GetChannelInfoList":
                        var broadcast = (string)request.Element("Broadcast");
                        var channels = mChannels.Where(c => broadcast == null || c.Broadcast == broadcast).ToList();
                        response.Add(channels.Select(ChannelInfo));
                        done = $"sent {channels.Count} channels";
                        break;
                    case "SelectChannel":
                        var channel = mChannels.FirstOrDefault(c => c.Broadcast == (string)request.Element("Broadcast")
                            && c.ServiceID == (uint)request.Element("ServiceID"));
                        result = channel == null ? 1 : 0;
                        OnAir = channel ?? OnAir;
                        done = channel == null ? "no such channel" : $"on air: {OnAir.ServiceName}";
                        break;
                    case "GetProgramInfo":
                        var (program, start) = OnAir.Schedule(DateTimeOffset.Now).First();
                        response.Add(new XElement("ProgramInfo", ChannelInfo(OnAir),
                            new XElement("EventID", program.EventID),
                            new XElement("StartTime", start.ToString("s")),
                            new XElement("EndTime", start.AddMinutes(program.Minutes).ToString("s")),
                            new XElement("EventName", program.EventName)));
                        done = $"on air: {OnAir.ServiceName} {program.EventName}";
                        break;
                    case "StartDirectRec":
                        Recording = OnAir;
                        done = $"recording {Recording.ServiceName}";
                        break;
                    case "StopRec":
                        done = $"stopped recording {Recording?.ServiceName}";
                        Recording = null;
                        break;
                    case "CreateRecordSchedule":
                        var item = request.Element("item");
                        var reservation = new Reservation((string)item.Element("arib"),
                            Convert.ToUInt32((string)item.Element("scheduledServiceID"), 16),
                            Convert.ToUInt32((string)item.Element("scheduledEventID"), 16));
                        Reservations.Add(reservation);
                        done = $"reserved {reservation}";
                        break;
                    default:
                        result = 1;
                        done = "unknown request";
                        break;
                }
            }
            response.AddFirst(new XElement("Result", result));
            Console.WriteLine($"[pipe] {request.Name} #{(string)request.Attribute("commandId")}: {done}");
            return response.ToString(SaveOptions.DisableFormatting);
        }

        private static XElement ChannelInfo(Channel channel) => new XElement("ChannelInfo",
            new XElement("Broadcast", channel.Broadcast),
            new XElement("ServiceID", channel.ServiceID),
            new XElement("ServiceType", channel.ServiceType),
            new XElement("ServiceName", channel.ServiceName),
            new XElement("DigitalNumber", channel.DigitalNumber),
            new XElement("RemoteControlNumber", channel.RemoteControlNumber));

        /// <summary>
        /// Stops listening; returns once neither pipe is served any more.
        /// </summary>
        public void Dispose()
        {
            mCancellation.Cancel();
            Task.WaitAll(mServers);
        }
    }
}
