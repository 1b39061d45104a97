// Part of the stand-in for the outside web services that can't be reached here: a plain HTTP server
// on 127.0.0.1 that answers the Azure OpenAI chat completions the assistant sends, by the rules
// below, and the ranking service's present-programme and reservation rankings from channels.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtevik.StandIn
{
    public sealed class ServiceServer : IDisposable
    {
        private const string CHAT_KEY_HEADER = "api-key";
        private const string RANKING_KEY_HEADER = "X-Api-Key";
        private const CompareOptions ROUGH = CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth;
        private static readonly CompareInfo sCompare = CultureInfo.InvariantCulture.CompareInfo;
        /// <summary>Leaves Japanese text readable in the answers and in what is printed.</summary>
        private static readonly JsonSerializerOptions sJson = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly List<Channel> mChannels;
        private readonly HttpListener mListener = new HttpListener();
        private int mRequestCount;

        /// <summary>Every request received, refused ones included.</summary>
        public int RequestCount => mRequestCount;

        public ServiceServer(List<Channel> channels, int port)
        {
            mChannels = channels;
            mListener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            mListener.Start();
            Task.Run(async () =>
            {
                while (mListener.IsListening)
                {
                    var context = await mListener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            Interlocked.Increment(ref mRequestCount);
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            int status = 200;
            string body = "";
            if (request.HttpMethod == "POST" && path.StartsWith("/openai/deployments/") && path.EndsWith("/chat/completions"))
            {
                status = request.Headers[CHAT_KEY_HEADER] == null ? 401 : 200;
                body = status == 200 ? ChatCompletion(new StreamReader(request.InputStream).ReadToEnd()) : "";
            }
            else if (request.HttpMethod == "GET" && (path == "/api/v2/PresentPrograms/Ranking" || path == "/api/v2/Reservations/Ranking"))
            {
                status = request.Headers[RANKING_KEY_HEADER] == null ? 401 : 200;
                body = status == 200 ? Ranking(path.Contains("Reservations"), request.QueryString, ref status) : "";
            }
            else
            {
                status = 404;
            }
            Console.WriteLine($"[http] {request.HttpMethod} {request.Url.PathAndQuery} -> {status} {body}");
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// A content-selection request (its system message lists [コンテンツ選択肢]) gets the 0-based
        /// index of the listed programme whose name is in the user's text, else -1. A command request
        /// gets the user's text when it starts with a listed command, else "Service NAME" for the
        /// longest listed channel name found in the text (width and case aside), else
        /// "Unclassifiable".
        /// </summary>
        private static string ChatCompletion(string requestJson)
        {
            using var request = JsonDocument.Parse(requestJson);
            string system = "", user = "";
            foreach (var message in request.RootElement.GetProperty("messages").EnumerateArray())
            {
                var content = message.GetProperty("content");
                string text = content.ValueKind == JsonValueKind.String ? content.GetString()
                    : string.Concat(content.EnumerateArray().Select(part => part.GetProperty("text").GetString()));
                if (message.GetProperty("role").GetString() == "system") system = text; else user = text;
            }
            if (user.StartsWith("[CMD] "))
            {
                user = user.Substring("[CMD] ".Length);
            }

            string answer;
            if (system.Contains("[コンテンツ選択肢]"))
            {
                var names = ListAfter(system, "[コンテンツ選択肢]").Select(ProgramName).ToList();
                answer = names.FindIndex(name => sCompare.IndexOf(user, name, ROUGH) >= 0).ToString();
            }
            else if (ListAfter(system, "[コマンド]").Any(command => user.StartsWith(command)))
            {
                answer = user;
            }
            else
            {
                var channel = ListAfter(system, "[チャンネル名リスト]").OrderByDescending(name => name.Length)
                    .FirstOrDefault(name => sCompare.IndexOf(user, name, ROUGH) >= 0);
                answer = channel == null ? "Unclassifiable" : $"Service {channel}";
            }
            return JsonSerializer.Serialize(new
            {
                id = "chatcmpl-standin",
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = "stand-in",
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
                usage = new { prompt_tokens = 0, completion_tokens = 0, total_tokens = 0 },
            }, sJson);
        }

        /// <summary>
        /// The "・" items listed under a heading line, without the mark.
        /// </summary>
        private static IEnumerable<string> ListAfter(string text, string heading) => text.Split('\n')
            .Select(line => line.Trim())
            .SkipWhile(line => line != heading).Skip(1)
            .SkipWhile(line => line == "")
            .TakeWhile(line => line.StartsWith("・"))
            .Select(line => line.Substring(1));

        /// <summary>
        /// An item is "NAME START ～ END SERVICE"; the name is what stands before the start time.
        /// </summary>
        private static string ProgramName(string item)
        {
            var words = item.Split(" ～ ")[0].Split(' ');
            for (int count = words.Length - 1; count > 0; count--)
            {
                if (DateTime.TryParse(string.Join(' ', words.Skip(words.Length - count)), out _))
                {
                    return string.Join(' ', words.Take(words.Length - count));
                }
            }
            return item;
        }

        /// <summary>
        /// Viewers of the programmes on air, or reservations of the coming ones, of the services
        /// asked for (with their secondary services when includes_secondaries=true), highest count
        /// first. A service id that channels.json lacks gives 404.
        /// </summary>
        private string Ranking(bool reservations, System.Collections.Specialized.NameValueCollection query, ref int status)
        {
            string broadcast = query["broadcast_type"];
            var ids = (query["service_ids"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToList();
            var channels = mChannels.Where(c => c.Broadcast.Equals(broadcast, StringComparison.OrdinalIgnoreCase)).ToList();
            if (ids.Any(id => !channels.Any(c => c.ServiceID == id)))
            {
                status = 404;
                return "";
            }
            bool secondaries = query["includes_secondaries"] == "true";
            var entries = channels
                .Where(c => ids.Contains(c.ServiceID) || (secondaries && c.PrimaryServiceID is uint primary && ids.Contains(primary)))
                .SelectMany(c => c.Schedule(DateTimeOffset.Now).Skip(reservations ? 1 : 0).Take(reservations ? int.MaxValue : 1)
                    .Select(s => (Channel: c, s.Program, s.Start, Count: reservations ? s.Program.Reservations : s.Program.Viewers)))
                .OrderByDescending(e => e.Count)
                .Select((e, i) => new
                {
                    program = new
                    {
                        broadcast_type = broadcast,
                        service_id = e.Channel.ServiceID,
                        name = e.Program.EventName,
                        event_id = e.Program.EventID,
                        start_time = e.Start.ToString("o"),
                        duration = TimeSpan.FromMinutes(e.Program.Minutes).ToString("c"),
                    },
                    rank = i + 1,
                    count = e.Count,
                });
            return JsonSerializer.Serialize(entries, sJson);
        }

        public void Dispose() => mListener.Close();
    }
}
