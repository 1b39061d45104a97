/*
 * Drives OrderController, which turns free text into an Order. Most tests run it against the chat
 * and ranking server that StandIns.UseServices starts on this machine; two use an HttpListener
 * that hands out one written reply or none. Each test builds a fresh controller through
 * NewOrderController and first points Settings.Default's ChatEndpoint at its server. The last test
 * parses Order straight from an answer string, with no server involved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model;
using Ixtevik.XitAssistant.Properties;
using Xunit;

namespace Ixtevik.XitAssistant.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// Every test goes through here, so each controller is initialized before its first
        /// request.
        /// </summary>
        private static OrderController NewOrderController()
        {
            var controller = new OrderController();
            controller.Initialize();
            return controller;
        }

        [Fact]
        public async Task ASentenceNamingAChannelGivesAServiceOrder()
        {
            StandIns.UseServices();
            // The sentence names a channel in the local list passed in, so the order is expected
            // to be for that service and to carry the matching command text for the launcher.
            var order = await NewOrderController().GetCommandAsync(CancellationToken.None, "ひかりテレビが見たいな", StandIns.LocalServices());

            Assert.Equal(OrderType.Service, order.OrderType);
            Assert.Equal("ひかりテレビ", order.ServiceInfo.ServiceName);
            Assert.Equal("Preview TD 1032", order.CommandForLauncher);
        }

        /// <summary>
        /// "EPG" is read as a command, while the weather question names neither a channel nor a
        /// command and so cannot be classified.
        /// </summary>
        [Theory]
        [InlineData("EPG", OrderType.EPG)]
        [InlineData("今日の天気は？", OrderType.Unclassifiable)]
        public async Task CommandsAndSentencesNamingNothingAreClassified(string input, OrderType expected)
        {
            StandIns.UseServices();
            var order = await NewOrderController().GetCommandAsync(CancellationToken.None, input, StandIns.LocalServices());
            Assert.Equal(expected, order.OrderType);
        }

        [Fact]
        public async Task EmptyInputSendsNothing()
        {
            var services = StandIns.UseServices();
            // Counting requests before and after the call shows that empty input returns null
            // without reaching the server.
            int before = services.RequestCount;
            Assert.Null(await NewOrderController().GetCommandAsync(CancellationToken.None, "", StandIns.LocalServices()));
            Assert.Equal(before, services.RequestCount);
        }

        [Fact]
        public async Task TheNamedProgrammeOfARecommendationIsChosen()
        {
            StandIns.UseServices();
            var shown = new[]
            {
                new RankingProgramInfo { ProgramName = "時代劇スペシャル", ServiceName = "BSひかり" },
                new RankingProgramInfo { ProgramName = "大自然紀行", ServiceName = "ＢＳあおば" },
            };
            // The result is the zero-based position, as text, of the shown programme the sentence
            // names; 大自然紀行 sits at index 1, so "1" is expected.
            Assert.Equal("1", await NewOrderController().GetContentIndexAsyncToRecommend(CancellationToken.None, "大自然紀行を予約して", shown));
        }

        [Fact]
        public async Task AnAnswerThatIsNotANumberChoosesNothing()
        {
            string address = StandIns.FreeAddress();
            using var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            // Serves one request with a chat completion whose content is "1.", which is not a bare
            // number.
            var answered = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    id = "1", @object = "chat.completion", created = 0, model = "m",
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = "1." }, finish_reason = "stop" } },
                }));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            // Set only after the listener has started, so the controller's request reaches it.
            Settings.Default["ChatEndpoint"] = address;

            Assert.Null(await NewOrderController().GetContentIndexAsyncToRecommend(CancellationToken.None, "一番目",
                new[] { new RankingProgramInfo { ProgramName = "大自然紀行" } }));
            // Awaiting the listener task raises any error it hit while answering.
            await answered;
        }

        [Fact]
        public async Task CancellingWhileTheServiceThinksReturnsNullAndFreesTheController()
        {
            string address = StandIns.FreeAddress();
            using var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Settings.Default["ChatEndpoint"] = address;
            // One controller serves both calls, so the second call shows that the first
            // cancellation left it usable.
            var controller = NewOrderController();
            var shown = new[] { new RankingProgramInfo { ProgramName = "大自然紀行" } };

            // The service takes each request and never answers; the caller gives up on each.
            foreach (var call in new System.Func<CancellationToken, Task<object>>[]
            {
                async token => await controller.GetCommandAsync(token, "EPG", StandIns.LocalServices()),
                async token => await controller.GetContentIndexAsyncToRecommend(token, "一番目", shown),
            })
            {
                using var cancel = new CancellationTokenSource();
                var result = call(cancel.Token);
                // Waiting for the request to arrive makes the cancellation below happen while the
                // request is in flight. The 10-second delay bounds each wait, so a hang fails the
                // test instead of blocking it.
                var asked = listener.GetContextAsync();
                Assert.Same(asked, await Task.WhenAny(asked, Task.Delay(10000)));
                cancel.Cancel();
                Assert.Same(result, await Task.WhenAny(result, Task.Delay(10000)));
                // A cancelled call ends with null, not with an exception.
                Assert.Null(await result);
            }
        }

        [Theory]
        [InlineData("Broadcast TD", OrderType.Broadcast, BroadcastType.TD, 0u)]
        [InlineData("Broadcast BS", OrderType.Broadcast, BroadcastType.BS, 0u)]
        [InlineData("Broadcast CS", OrderType.Broadcast, BroadcastType.CS, 0u)]
        [InlineData("Service あおばテレビ", OrderType.Service, BroadcastType.TD, 1024u)]
        [InlineData("Service mxテレビ", OrderType.Service, BroadcastType.TD, 1040u)]
        [InlineData("Service NO_SERVICE", OrderType.Service, BroadcastType.None, 0u)]
        [InlineData("Volume up", OrderType.Unclassifiable, BroadcastType.None, 0u)]
        [InlineData("", OrderType.Unclassifiable, BroadcastType.None, 0u)]
        public void OrdersAreParsedFromTheAnswer(string answer, OrderType type, BroadcastType broadcast, uint serviceId)
        {
            // The longer name comes first, so only an exact match finds あおばテレビ itself;
            // ＭＸテレビ is found by its name written in other width and case.
            var services = new List<ServiceInfo>
            {
                new ServiceInfo { BroadcastType = BroadcastType.TD, ServiceID = 1025, ServiceName = "あおばテレビ2" },
                new ServiceInfo { BroadcastType = BroadcastType.TD, ServiceID = 1024, ServiceName = "あおばテレビ" },
                new ServiceInfo { BroadcastType = BroadcastType.TD, ServiceID = 1040, ServiceName = "ＭＸテレビ" },
            };
            // The answer is "Broadcast" or "Service" followed by a value. "Service NO_SERVICE"
            // still gives a Service order, but with no broadcast and id 0; any other word, or
            // empty text, is unclassifiable.
            var order = new Order(answer, services);
            Assert.Equal((type, broadcast, serviceId), (order.OrderType, order.BroadcastType, order.ServiceId));
        }
    }
}
