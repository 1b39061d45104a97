// Part of the stand-in for the TV viewer and its web services: the channels and programmes of
// channels.json, which both the pipe stand-in and the ranking stand-in serve.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Ixtevik.StandIn
{
    public class Channel
    {
        /// <summary>TR, BS or CS, as the viewer's pipe XML writes it.</summary>
        public string Broadcast { get; set; }
        public uint ServiceID { get; set; }
        /// <summary>Set on a secondary service: the service it is broadcast beside.</summary>
        public uint? PrimaryServiceID { get; set; }
        public string ServiceType { get; set; }
        public string ServiceName { get; set; }
        public string DigitalNumber { get; set; }
        public string RemoteControlNumber { get; set; }
        /// <summary>The first is on air; the others follow it.</summary>
        public List<ProgramEntry> Programs { get; set; }

        /// <summary>
        /// Places the programmes around now: the first is half over, each next starts as the one
        /// before ends.
        /// </summary>
        public IEnumerable<(ProgramEntry Program, DateTimeOffset Start)> Schedule(DateTimeOffset now)
        {
            var start = now.AddMinutes(-Programs[0].Minutes / 2);
            start = new DateTimeOffset(start.Year, start.Month, start.Day, start.Hour, start.Minute, 0, start.Offset);
            foreach (var program in Programs)
            {
                yield return (program, start);
                start = start.AddMinutes(program.Minutes);
            }
        }

        public static List<Channel> Load(string path = null)
        {
            path ??= Path.Combine(AppContext.BaseDirectory, "channels.json");
            return JsonSerializer.Deserialize<List<Channel>>(File.ReadAllText(path));
        }
    }

    public class ProgramEntry
    {
        public uint EventID { get; set; }
        public string EventName { get; set; }
        public int Minutes { get; set; }
        /// <summary>Viewers while on air.</summary>
        public uint Viewers { get; set; }
        /// <summary>Reservations of a coming programme.</summary>
        public uint Reservations { get; set; }
    }
}
