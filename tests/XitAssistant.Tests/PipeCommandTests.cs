/*
 * Runs the assistant's pipe commands against a ViewerPipeServer loaded with StandIns.Channels.
 * xUnit creates a new PipeCommandTests for each test, so each test starts its own server and
 * disposes of it afterwards. Each command's Execute returns an HTTP status, and its
 * CommandResponse holds the parsed reply. NoViewerTests runs with no server at all.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Ixtevik.StandIn;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model;
using Ixtevik.XitAssistant.Model.Commands;
using Ixtevik.XitAssistant.Model.Commands.XML;
using Xunit;

namespace Ixtevik.XitAssistant.Tests
{
    /// <summary>
    /// The assistant's pipe commands against the viewer stand-in, over real named pipes.
    /// </summary>
    public sealed class PipeCommandTests : IDisposable
    {
        private readonly ViewerPipeServer mViewer = new ViewerPipeServer(StandIns.Channels);

        public PipeCommandTests() => mViewer.Start();

        public void Dispose() => mViewer.Dispose();

        [Fact]
        public void ChannelListBecomesServiceInfosAndABroadcastGetsOnlyItsOwn()
        {
            var all = new CommandGetChannelInfoList();
            Assert.Equal(HttpStatusCode.OK, all.Execute());
            var services = new List<ServiceInfo>();
            // GetServiceList fills the list passed by reference.
            all.CommandResponse.GetServiceList(ref services);
            Assert.Equal(StandIns.Channels.Count, services.Count);
            Assert.Equal((BroadcastType.TD, 1024u, "あおばテレビ"), (services[0].BroadcastType, services[0].ServiceID, services[0].ServiceName));

            var bs = new CommandGetChannelInfoList(BroadcastType.BS);
            Assert.Equal(HttpStatusCode.OK, bs.Execute());
            // The same list comes back holding only the two BS channels, so the call replaces its
            // contents instead of appending to them.
            bs.CommandResponse.GetServiceList(ref services);
            Assert.Equal(new uint[] { 101, 141 }, services.ConvertAll(s => s.ServiceID));
            Assert.All(services, s => Assert.Equal(BroadcastType.BS, s.BroadcastType));
        }

        [Fact]
        public void ProgrammeOnAirFollowsTheSelectedChannel()
        {
            // The channel selected here decides which programme the next query reports.
            Assert.Equal(HttpStatusCode.OK, new CommandSelectChannel(BroadcastType.BS, 141).Execute());
            var command = new CommandGetProgramInfo();
            Assert.Equal(HttpStatusCode.OK, command.Execute());

            var program = command.CommandResponse.ModelProgramInfo;
            Assert.Equal(("BS", 141, 5100u, "名曲アルバム"), (program.broadcast_type, program.service_id, program.event_id, program.name));
        }

        [Fact]
        public void RecordingAndReservationReachTheViewer()
        {
            // Recording starts on the channel just selected; stopping it clears the viewer's
            // record.
            new CommandSelectChannel(BroadcastType.TD, 1032).Execute();
            Assert.Equal(HttpStatusCode.OK, new CommandStartDirectRec().Execute());
            Assert.Equal(1032u, mViewer.Recording.ServiceID);
            Assert.Equal(HttpStatusCode.OK, new CommandStopRec().Execute());
            Assert.Null(mViewer.Recording);

            var reserve = new CommandCreateRecordSchedule(BroadcastType.BS, 141, 5101);
            Assert.Equal(HttpStatusCode.OK, reserve.Execute());
            // A Result of 0 is the reply expected for an accepted reservation.
            Assert.Equal(0, reserve.CommandResponse.Result);
            // The ids travel as hexadecimal text, so a decimal one would arrive as another number.
            Assert.Equal(new Reservation("bs", 141, 5101), Assert.Single(mViewer.Reservations));
        }
    }

    public class NoViewerTests
    {
        private sealed class QuickStopRec : XmlCommand<StopRec>
        {
            /// <summary>
            /// The half-second timeout keeps the test short, and Value is the request that gets
            /// sent.
            /// </summary>
            public QuickStopRec()
            {
                mCommandTimeoutSec = 0.5;
                Value = new StopRec();
            }
        }

        [Fact]
        public void WithNoViewerACommandTimesOut()
        {
            // No pipe server runs in this class, and test parallelization is off, so nothing
            // answers and Execute reports RequestTimeout.
            Assert.Equal(HttpStatusCode.RequestTimeout, new QuickStopRec().Execute());
        }
    }
}
