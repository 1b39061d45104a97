/*
 * Checks ProgramInfoController's rankings against the ranking server that StandIns.UseServices
 * starts. NewController points the settings at that server and seeds ServiceInfos with local
 * channels. Those channels supply the service names in each result and decide which ranked
 * services are kept.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model;
using Xunit;

namespace Ixtevik.XitAssistant.Tests
{
    public class RankingTests
    {
        private static ProgramInfoController NewController(params ServiceInfo[] services)
        {
            // Runs before the controller is built, so the address settings are already in place.
            StandIns.UseServices();
            var controller = new ProgramInfoController();
            controller.ServiceInfos.AddRange(services);
            return controller;
        }

        [Fact]
        public async Task RankingOnAirNamesLocalServicesAndDropsOthers()
        {
            // The ranking service adds the secondary service 1025 of 1024, which is not in the list.
            var controller = NewController(
                new ServiceInfo { BroadcastType = BroadcastType.TD, ServiceID = 1024, ServiceName = "あおば" },
                new ServiceInfo { BroadcastType = BroadcastType.TD, ServiceID = 1032, ServiceName = "ひかり" });

            var ranking = await controller.GetRankingAsync(BroadcastType.TD);

            // The result keeps the server's order and keeps only services found in ServiceInfos.
            Assert.Equal(new uint[] { 1032, 1024 }, ranking.Select(p => p.ServiceId));
            Assert.Equal(new[] { "ひかり", "あおば" }, ranking.Select(p => p.ServiceName));
            // Programme name, event id and count come from the server; the service name comes from
            // ServiceInfos.
            Assert.Equal(("あおばニュース", 4097u, 120u), (ranking[1].ProgramName, ranking[1].EventId, ranking[1].Count));
            Assert.Equal(TimeSpan.FromMinutes(60), ranking[1].EndTime - ranking[1].StartTime);
        }

        [Fact]
        public async Task ReservationRankingListsComingProgrammes()
        {
            var controller = NewController(
                new ServiceInfo { BroadcastType = BroadcastType.BS, ServiceID = 101, ServiceName = "ＢＳあおば" },
                new ServiceInfo { BroadcastType = BroadcastType.BS, ServiceID = 141, ServiceName = "BSひかり" });

            var ranking = await controller.GetReservationRanking(BroadcastType.BS);

            Assert.Equal(new[] { "時代劇スペシャル", "大自然紀行" }, ranking.Select(p => p.ProgramName));
            Assert.Equal(BroadcastType.BS, ranking[0].BroadcastType);
            Assert.Equal(TimeSpan.FromMinutes(120), ranking[0].EndTime - ranking[0].StartTime);
            // Compared with the clock at the moment the assert runs, so every entry must still lie
            // ahead.
            Assert.All(ranking, p => Assert.True(p.StartTime > DateTime.Now));
        }

        [Fact]
        public async Task NoBroadcastAsksNothingAndAnErrorGivesAnEmptyList()
        {
            var controller = NewController(new ServiceInfo { BroadcastType = BroadcastType.CS, ServiceID = 999, ServiceName = "未知" });
            // The server is started once, so this returns the same one the controller uses, and
            // its request count can be compared.
            var services = StandIns.UseServices();
            int before = services.RequestCount;

            Assert.Empty(await controller.GetRankingAsync(BroadcastType.None));
            // BroadcastType.None gives an empty list without sending any request.
            Assert.Equal(before, services.RequestCount);
            // The ranking service does not know service 999 and answers 404.
            Assert.Empty(await controller.GetRankingAsync(BroadcastType.CS));
            // Exactly one request was made, and the error reply became an empty list rather than
            // an exception.
            Assert.Equal(before + 1, services.RequestCount);
        }
    }
}
