/*
 * Fetches program popularity and reservation rankings from a ranking server over HTTP and turns
 * them into RankingProgramInfo entries tied to known services. ServiceInfos must be filled first:
 * each per-broadcast-type method builds its service_ids query from that list and drops results for
 * services not found in it. The combined methods query terrestrial, BS and CS in turn through the
 * ModelManager singleton, then merge and sort the lists. A single static HttpClient, created by
 * the first instance, carries the base address, API key header and JSON accept headers for every
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Properties;

namespace Ixtevik.XitAssistant.Model
{
    /// <summary>
    /// The lower-case property names match the JSON field names requested in the fields query.
    /// start_time and duration stay strings until they are parsed into RankingProgramInfo.
    /// </summary>
    public class ProgramInfo
    {
        public string broadcast_type { get; set; }
        public int service_id { get; set; }
        public string name { get; set; }
        public uint event_id { get; set; }
        public string start_time { get; set; }
        public string duration { get; set; }
    }
    /// <summary>
    /// One element of the ranking response array: the program plus its rank and count.
    /// </summary>
    public class RankingInfo
    {
        public ProgramInfo program { get; set; }
        public uint rank { get; set; }
        public uint count { get; set; }
    }
    /// <summary>
    /// Flattened result that combines a ranking entry with the service name from ServiceInfos, with
    /// start and end times already parsed.
    /// </summary>
    public class RankingProgramInfo
    {
        public BroadcastType BroadcastType { get; set; }            // 放送種別
        public uint ServiceId { get; set; }                         // サービスID
        public string ServiceName { get; set; }                     // サービス名
        public uint EventId { get; set; }                           // 番組ID
        public string ProgramName { get; set; }                     // 番組タイトル
        public uint Rank { get; set; }                              // ランキング順位
        public uint Count { get; set; }                             // 予約数
        /// <summary>
        /// Shifts ServiceId left 16 bits in uint arithmetic, ORs in EventId, then widens the result
        /// to ulong; for example, ServiceId 1 and EventId 5 give 65541.
        /// </summary>
        public ulong ID {
            get {
                return ServiceId << 16 | EventId;
            }
        }
        public DateTime StartTime { get; set; }                     // 開始時刻
        public DateTime EndTime { get; set; }                       // 終了時刻
    }

    public class GetRankingEventArgs : EventArgs
    {
        public RankingType RankingType { get; set; }                // ランキングタイプ
        public List<RankingProgramInfo> ProgramInfos { get; set; }  // 該当番組情報リスト 
        public GetRankingEventArgs(RankingType rankingType, IEnumerable<RankingProgramInfo> rankingPrograms)
        {
            this.RankingType = rankingType;
            // ToList copies the sequence, so later changes to the source do not alter
            // ProgramInfos.
            this.ProgramInfos = rankingPrograms.ToList();
        }
    }

    public class ProgramInfoController
    {
        /// <summary>
        /// Static, so every instance shares one client and its default headers.
        /// </summary>
        private static HttpClient? sHttpClient;

        private const string ACCEPT_HEADER = "application/json";
        // API-KEY
        private const string API_KEY = ("xq1xnT+EC+BFVTCVIoqzswRvn2Esw3zisp5poWrAq1eCaBe5kcksOVV1pR1pXAJfNOhrHnmGT0jTwvqYBJ01LV==");


        // サービス情報
        private ThreadSafeList<ServiceInfo> mServiceInfos = new ThreadSafeList<ServiceInfo>();
        public ThreadSafeList<ServiceInfo> ServiceInfos
        {
            get => mServiceInfos;
        }


        public ProgramInfoController()
        {
            // HTTP通信クライアントのインスタンスを作成
            InitHttpClient();
        }

        public void Initialize()
        {
        }

        public void UnInitialize()
        {
        }

        /// <summary>
        /// Combines the TD, BS and CS results, sorted by Count descending; ties are ordered by
        /// broadcast type. Each part calls the singleton controller rather than this instance, so
        /// both must be the same object to use the same service list. A part that throws, such as
        /// on a transport failure, gives null, the callers' sign of failure.
        /// </summary>
        public async Task<List<RankingProgramInfo>> GetRankingAsync()
        {
            List<RankingProgramInfo> ranking;

            try
            {
                // 地上波、BS、CS別に取得して、結合し、降順で返す
                ranking = await ModelManager.GetInstance().ProgramInfoController.GetRankingAsync(BroadcastType.TD);
                var ranking2 = await ModelManager.GetInstance().ProgramInfoController.GetRankingAsync(BroadcastType.BS);
                ranking.AddRange(ranking2);
                var ranking3 = await ModelManager.GetInstance().ProgramInfoController.GetRankingAsync(BroadcastType.CS);
                ranking.AddRange(ranking3);
            }
            catch (Exception)
            {
                return null;
            }
            return ranking.OrderByDescending(prg => prg.Count).ThenBy(prg => prg.BroadcastType).ToList();
        }

        // ランキングを非同期で取得する
        public async Task<List<RankingProgramInfo>> GetRankingAsync(BroadcastType broadcastType)
        {
            // Returned empty, not null, for an unknown broadcast type, for no matching services or
            // for an unsuccessful status. Exceptions from the request or from parsing propagate to
            // the caller.
            List<RankingProgramInfo> programInfo = new List<RankingProgramInfo>();
            var broad = string.Empty;
            var ids = new System.Text.StringBuilder();
            // Maps the enum to the API's broadcast_type value; TD is sent as tr.
            switch (broadcastType)
            {
                case BroadcastType.TD:
                    broad = "tr";
                    break;
                case BroadcastType.BS:
                    broad = "bs";
                    break;
                case BroadcastType.CS:
                    broad = "cs";
                    break;
                default:
                    return programInfo;
            }
            foreach (var item in mServiceInfos.GetList())
            {
                if (item.BroadcastType == broadcastType)
                {
                    // Each ID is written in plain decimal followed by %2C, an encoded comma, so
                    // the server receives a comma-separated list.
                    ids.Append($"{item.ServiceID.ToString("d")}%2C");
                }
            }
            if (ids.Length == 0)
            {
                return programInfo;
            }
            // Drops the trailing three-character %2C; for example, IDs 1024 and 1032 build
            // 1024%2C1032%2C, which is trimmed to 1024%2C1032.
            ids.Remove(ids.Length - 3, 3);
            // コマンドを実行
            var url = $"api/v2/PresentPrograms/Ranking?broadcast_type={broad}&service_ids={ids.ToString()}&includes_secondaries=true&fields=program/broadcast_type,program/service_id,program/name,program/event_id,program/start_time,program/duration,rank,count";

            // The relative path is resolved against the client's BaseAddress.
            var response = await sHttpClient!.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return programInfo;
            }

            // ボディ取得
            RankingInfo[] rank = await response.Content.ReadAsAsync<RankingInfo[]>();
            for (int i = 0; i < rank.Length; i++)
            {
                // Matches each result back to a service of the same broadcast type by ID; entries
                // whose service is not in ServiceInfos are skipped.
                var serviceInfo = mServiceInfos.GetList().Where(service => service.BroadcastType == broadcastType).Where(service => service.ServiceID == rank[i].program.service_id).FirstOrDefault();
                if (serviceInfo != null)
                {
                    // RoundtripKind keeps any offset or UTC marker in start_time. EndTime is start
                    // plus duration; for example, 20:00 with duration 01:30:00 ends at 21:30.
                    var time = DateTime.Parse(rank[i].program.start_time, null, System.Globalization.DateTimeStyles.RoundtripKind);
                    var duration = TimeSpan.Parse(rank[i].program.duration);
                    var rankingProgramInfo = new RankingProgramInfo() { BroadcastType = broadcastType, ServiceId = serviceInfo.ServiceID, Rank = rank[i].rank, Count = rank[i].count, ProgramName = rank[i].program.name, EventId = rank[i].program.event_id, ServiceName = serviceInfo.ServiceName, StartTime = time, EndTime = time.Add(duration) };
                    programInfo.Add(rankingProgramInfo);
                }
            }
            return programInfo;
        }

        /// <summary>
        /// Same merge, order and null on failure as GetRankingAsync, but for reservation counts.
        /// </summary>
        public async Task<List<RankingProgramInfo>> GetReservationRankingAsync()
        {
            List<RankingProgramInfo> ranking;

            try
            {
                // 地上波、BS、CS別に取得して、結合し、降順で返す
                ranking = await ModelManager.GetInstance().ProgramInfoController.GetReservationRanking(BroadcastType.TD);
                var ranking2 = await ModelManager.GetInstance().ProgramInfoController.GetReservationRanking(BroadcastType.BS);
                ranking.AddRange(ranking2);
                var ranking3 = await ModelManager.GetInstance().ProgramInfoController.GetReservationRanking(BroadcastType.CS);
                ranking.AddRange(ranking3);
            }
            catch (Exception)
            {
                return null;
            }
            return ranking.OrderByDescending(prg => prg.Count).ThenBy(prg => prg.BroadcastType).ToList();

        }

        /// <summary>
        /// Same steps, empty-result cases and propagated exceptions as
        /// GetRankingAsync(BroadcastType), but against the reservation ranking endpoint.
        /// </summary>
        public async Task<List<RankingProgramInfo>> GetReservationRanking(BroadcastType broadcastType)
        {
            List<RankingProgramInfo> programInfo = new List<RankingProgramInfo>();
            var broad = string.Empty;
            var ids = new System.Text.StringBuilder();
            switch (broadcastType)
            {
                case BroadcastType.TD:
                    broad = "tr";
                    break;
                case BroadcastType.BS:
                    broad = "bs";
                    break;
                case BroadcastType.CS:
                    broad = "cs";
                    break;
                default:
                    return programInfo;
            }
            foreach (var item in mServiceInfos.GetList())
            {
                if (item.BroadcastType == broadcastType)
                {
                    ids.Append($"{item.ServiceID.ToString("d")}%2C");
                }
            }
            if (ids.Length == 0)
            {
                return programInfo;
            }
            ids.Remove(ids.Length - 3, 3);
            // コマンドを実行
            var url = $"api/v2/Reservations/Ranking?broadcast_type={broad}&service_ids={ids.ToString()}&includes_secondaries=true&fields=program/broadcast_type,program/service_id,program/name,program/start_time,program/duration,rank,count,program/event_id";

            var response = await sHttpClient!.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return programInfo;
            }

            // ボディ取得
            RankingInfo[] rank = await response.Content.ReadAsAsync<RankingInfo[]>();
            for (int i = 0; i < rank.Length; i++)
            {
                var serviceInfo = mServiceInfos.GetList().Where(service => service.BroadcastType == broadcastType).Where(service => service.ServiceID == rank[i].program.service_id).FirstOrDefault();
                if (serviceInfo != null)
                {
                    var time = DateTime.Parse(rank[i].program.start_time, null, System.Globalization.DateTimeStyles.RoundtripKind);
                    var duration = TimeSpan.Parse(rank[i].program.duration);
                    var rankingProgramInfo = new RankingProgramInfo() { BroadcastType = broadcastType, ServiceId = serviceInfo.ServiceID, Rank = rank[i].rank, Count = rank[i].count, ProgramName = rank[i].program.name, EventId = rank[i].program.event_id, ServiceName = serviceInfo.ServiceName, StartTime = time, EndTime = time.Add(duration) };
                    programInfo.Add(rankingProgramInfo);
                }
            }
            return programInfo;
        }

        #region privateメソッド
        // HTTP通信クライアントの初期化
        private void InitHttpClient()
        {
            // Only the first instance creates the client; later instances reuse it along with its
            // headers.
            if (sHttpClient == null)
            {
                // HttpClientHandler クラスのインスタンスを作成
                sHttpClient = new HttpClient(new HttpClientHandler()
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                });

                // サーバURLの設定
                sHttpClient.BaseAddress = new Uri(Settings.Default.RankingServerAddress);	// 頼れる君

                // HTTPリクエストデフォルトヘッダの設定
                sHttpClient.DefaultRequestHeaders.Add("X-Api-Key", Utility.GetDecStr(API_KEY));
                // Replaces any existing Accept entries so that only JSON is requested.
                sHttpClient.DefaultRequestHeaders.Accept.Clear();
                sHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(ACCEPT_HEADER));
                sHttpClient.DefaultRequestHeaders.AcceptCharset.Add(new StringWithQualityHeaderValue("UTF-8"));
            }
        }
        #endregion
    }
}
