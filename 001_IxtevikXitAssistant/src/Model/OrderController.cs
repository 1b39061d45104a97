/*
 * Turns a user's spoken request into a single command or a content choice by sending a Japanese
 * system prompt and the request text to an Azure OpenAI chat deployment. Initialize must run first
 * to build the client. Both request methods then share a one-slot task queue: while a request is
 * pending, another call returns null at once. Each accepted request sets InterpretState to
 * Interpreting and back to Idle, raising InterpretOrderStateChangedEvent on each change.
 * GetCommandAsync splices the channel names into the prompt and wraps the reply in an Order, while
 * GetContentIndexAsyncToRecommend lists ranking programs and returns the chosen index as text.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Azure;
using Azure.AI.OpenAI;
using System.Linq;
using OpenAI.Chat;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Properties;

namespace Ixtevik.XitAssistant.Model
{
    /// <summary>
    /// 指令音声認識と頼れる君からの命令単一コマンド変換
    /// </summary>
    public class OrderController : ModelBase
    {
        // 暗号化キー
        private const string ENC_KEY = ("<ENCRYPTION_KEY>");

        private const int MAX_TOKEN_LENGTH_GPT35_TURBO_16K = 16000; // 16K
        private const int INPUT_TOKEN_LENGTH_GPT35_TURBO_16K = 3700; // 16K 入力
        /// <summary>
        /// Passed as MaxOutputTokenCount in both requests. A reply that hits this 2500-token cap
        /// does not finish with Stop, so the methods treat it as an empty result.
        /// </summary>
        private const int OUTPUT_TOKEN_LENGTH_GPT35_TURBO_16K = 2500; // 16K 出力

        // GPTへの頼れる君からのコマンド命令置き換え時のシステムオーダー文
        private const String SYSTEM_ORDER_FOR_GET_COMMAND_1 =
            "ユーザの自然言語による、TVの操作指示や希望動作を以下に列挙する [TV操作] の 1～10 のどれか1つだけに分類し、[出力形式] に従って コマンド と 引数 に変換して出力してください。\r\n" +
            "コマンドは [コマンド] に列挙したもの以外使用しないでください。\r\n" +
            "[手順] が書かれているものは、その手順を遵守した上で、[出力形式]に従って コマンドと引数 だけを出力してください。\r\n" +
            "出力は必ず1行のみです。\r\n" +
            "\r\n" +
            "[コマンド]\r\n" +
            "・Preview\r\n" +
            "・Standby\r\n" +
            "・Service\r\n" +
            "・EPG\r\n" +
            "・RecList\r\n" +
            "・RsvList\r\n" +
            "・Ranking\r\n" +
            "・ReservationRanking\r\n" +
            "・StartDirectRec\r\n" +
            "・Unclassifiable\r\n" +
            "\r\n" +
            "[TV操作]\r\n" +
            "1. TVをつける\r\n" +
            "    [内容]\r\n" + 
            "　　　・TVをつける\r\n" +
            "　　　・TVをオンする\r\n" +
            "    [出力形式]\r\n" +
            "　　　・ Preview\r\n" +
            "\r\n" +
            "2. TVを消す\r\n" +
            "    [内容]\r\n" + 
            "　　　・TVを消す\r\n" +
            "　　　・TVをオフする\r\n" +
            "    [出力形式]\r\n" +
            "　　　・ Standby\r\n" +
            "\r\n" +
            "3. 指定のチャンネルに切り替える\r\n" +
            "    [内容]\r\n" + 
            "　　　・指定されたチャンネルに切り替える\r\n" +
            "　　　・指定されたチャンネルを選局する\r\n" +
            "　　　・指定されたチャンネルを見る\r\n" +
            "　　[手順]\r\n" +
            "　　　1. 以下に列挙する [チャンネル名リスト] の中から、指定されたチャンネルに該当するものを1つだけ探す\r\n" +
            "　　　2-1. 該当するものが見つかった場合、その要素の文字列を [選局先サービス名] として扱う。全角/半角の変更や文字の削除など、要素の文字列に対して一切の変更を加えないこと\r\n" +
            "　　　2-2. 該当するものが見つからなかった場合、[選局先サービス名] は文字列 NO_SERVICE とする。\r\n" +
            "    [チャンネル名リスト]\r\n";
        // 注) ここで使用している『　　』(全角スペース2つ) は、トークン数節約のため下記リストとは異なる見た目となっている

        private const String SYSTEM_ORDER_FOR_GET_COMMAND_2 =
            "    [出力形式]\r\n" +
            "　　　・Service [選局先サービス名]\r\n" +
            "\r\n" +
            "4. 番組表を表示する\r\n" +
            "　　[内容]\r\n" + 
            "　　　・番組表を表示する\r\n" +
            "　　　・EPGを表示する\r\n" +
            "　　[出力形式]\r\n" +
            "　　　・EPG\r\n" +
            "\r\n" +
            "5. 録画一覧を表示する\r\n" +
            "　　[内容]\r\n" + 
            "　　　・録画した番組の一覧を表示する\r\n" +
            "　　[出力形式]\r\n" +
            "　　　・RecList\r\n" +
            "\r\n" +
            "6. 予約一覧を表示する\r\n" +
            "　　[内容]\r\n" + 
            "　　　・予約の一覧を表示する\r\n" +
            "　　[出力形式]\r\n" +
            "　　　・RsvList\r\n" +
            "\r\n" +
            "7. 人気番組の情報を表示する\r\n" +
            "　　[内容]\r\n" + 
            "　　　・人気番組の情報を表示する\r\n" +
            "　　　・視聴者が多い番組の情報を表示する\r\n" +
            "　　　・おすすめの番組の情報を表示する\r\n" +
            "　　[出力形式]\r\n" +
            "　　　・Ranking\r\n" +
            "\r\n" +
            "8. 録画を開始する\r\n" +
            "\t[内容]\r\n" + 
            "　　　・視聴中の番組の録画を開始する\r\n" +
            "　　　・録画を実行する\r\n" +
            "　　[出力形式]\r\n" +
            "　　　・StartDirectRec\r\n" +
            "\r\n" +
            "9. 人気の予約番組情報を表示する\r\n" +
            "　　[内容]\r\n" + 
            "　　　・予約の数が多い番組の情報を表示する\r\n" +
            "　　　・予約で人気の番組を表示する\r\n" +
            "　　[出力形式]\r\n" +
            "　　　・ReservationRanking\r\n" +
            "\r\n" +
            "10. それ以外\r\n" +
            "　　[内容]\r\n" + 
            "　　　・指示や希望が、上記 1～10 の内容に含まれない\r\n" +
            "　　　・指示の意味がわからない\r\n" +
            "　　[出力形式]\r\n" +
            "　　　・Unclassifiable\r\n" +
            "\r\n"
            ;

        // GPTへの入力文（ユーザー音声の文字起こしテキスト）前に置く文字列
        private const string SYSTEM_ORDER_FOR_SELECT_CONTENT_BASE =
            "次の指示に従って、数字のみを出力してください。\r\n" +
            "ユーザーに提示したコンテンツの選択肢を以下に列挙します。\r\n" +
            "ユーザの自然言語による指示から、どのコンテンツを指定したものかを判断して、該当する選択肢のインデックスを出力してください。\r\n" +
            "インデックスは先頭から順に、0, 1, 2 ... とします。\r\n" +
            "ただし、コンテンツ選択ではない指示であった場合や、該当するコンテンツが明らかに存在しない場合は -1 を出力してください。\r\n" +
            "列挙した選択肢が1つだけの場合に限り、「見る」「予約する」「OK」といった指示は、その選択肢を選んだものとして扱ってください。\r\n" +
            "\r\n" +
            "[コンテンツ選択肢]\r\n";

        // GPT-4 / GPT-3.5 のトークン化に使用するエンコーディング名
        private const string ENCODING_NAME_FOR_GPT4_GPT35 = "cl100k_base";

        /// <summary>
        /// Null until Initialize runs. The request methods dereference it inside their try blocks,
        /// so calling them first yields null rather than an unhandled exception.
        /// </summary>
        private AzureOpenAIClient? mAzureOpenAIClient;

        /// <summary>
        /// Holds the chat task in flight. A non-empty queue makes both request methods refuse new
        /// calls; it is emptied after a reply or cleared on any exception.
        /// </summary>
        private Queue<Task> mTaskQueue;

        /// <summary>
        /// Never read.
        /// </summary>
        private DateTime mLastSummarizeTime = DateTime.MinValue;        // 要約実行時刻
        /// <summary>
        /// Set by Initialize and passed to GetChatClient to pick the deployment that both requests
        /// use.
        /// </summary>
        private string DeploymentName { get; set; }	// デプロイ名

        private InterpretOrderState mInterpretOrderState;
        public event EventHandler<InterpretOrderState>? InterpretOrderStateChangedEvent;

        // サービス名リスト
        private List<string> mServiceNames = new List<string>();
        /// <summary>
        /// Returns the backing list itself, not a copy, so changes made by callers show up here.
        /// </summary>
        public List<string> ServiceNames
        {
            get => mServiceNames;
        }

        public OrderController()
        {
            mTaskQueue = new Queue<Task>();
        }

        /// <summary>
        /// 指示解釈状態
        /// </summary>
        public InterpretOrderState InterpretState
        {
            get => mInterpretOrderState;
            set
            {
                // The event fires only when SetProperty reports a change, so assigning Idle twice
                // in a row raises it once.
                if (SetProperty(ref mInterpretOrderState, value))
                {
                    InterpretOrderStateChangedEvent?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public void Initialize()
        {
            // The endpoint comes from user settings, and the API key is decoded at run time by
            // Utility.GetDecStr before being wrapped in an AzureKeyCredential.
            GPTConfiguration config = new()
            {
                Endpoint = Settings.Default.ChatEndpoint,
                Version = "2024-06-01",
                DeploymentName = "command_assistant_gpt",
                Key = (Utility.GetDecStr("hFA4qBEWkQ6TaWqcqsqZrgx1EGgkgGtgnCSwEsuhR7IBvXdBzqPHVpw6eUUGbz20J9roWvsAf7YDnag0Mm6F9Q=="))
            };

            // new Uri throws on a malformed endpoint setting, and Initialize has no catch, so that
            // exception reaches the caller.
            this.mAzureOpenAIClient = new AzureOpenAIClient(
                new Uri(config.Endpoint),
                new AzureKeyCredential(config.Key),
                new AzureOpenAIClientOptions(AzureOpenAIClientOptions.ServiceVersion.V2024_06_01));

            this.DeploymentName = config.DeploymentName;
        }

        /// <summary>
        /// 後始末
        /// </summary>
        public void UnInitialize()
        {
        }

        /// <summary>
        /// GPT にコマンド出力させて、Order型で返す
        /// </summary>
        /// <param name="cancellationToken">キャンセルトークン</param>
        /// <param name="inputSource">GPT への入力文字列</param>
        /// <param name="serviceInfos">サービス情報（チャンネル切り替え時に使用）</param>
        /// <returns>Order, タスクキャンセルなどあると null</returns>
        public async Task<Order?> GetCommandAsync(CancellationToken cancellationToken, string inputSource, 
            List<ServiceInfo> serviceInfos)
        {
            // Empty input returns null before the state changes, so no event is raised.
            if (string.IsNullOrEmpty(inputSource))
            {
                return null;
            }

            var systemMessageString = string.Empty;

            // タスクが1つでも残っていたら、何もせず終了
            if (mTaskQueue.Count > 0)
            {
                // Another request is pending, so this call is refused without touching
                // InterpretState and the running call keeps its Interpreting state.
                return null;
            }

            // GPTアシスタントの状態を「指示解釈中」に変更
            InterpretState = InterpretOrderState.Interpreting;
               
            //
            // システムメッセージ
            //
            // チャンネル名リストを用意
            string systemMessageService = SYSTEM_ORDER_FOR_GET_COMMAND_1;
            string serviceNames = string.Empty;
            foreach (ServiceInfo serviceInfo in serviceInfos)
            {
                var serviceName = serviceInfo.ServiceName;
                // Null or empty names are left out of the prompt, as are names consisting of a
                // single half-width or full-width space.
                if (!(string.IsNullOrEmpty(serviceName)))
                {
                    // 空チャンネルの場合はスキップ
                    if ((serviceName.Equals(" ")) || (serviceName.Equals("　")))
                    {
                        continue;
                    }
                      
                    serviceNames += "　　　・" + serviceName + "\n";
                }
            }
            // チャンネル名リスト部分を追加
            if (serviceNames.Length > 0)
            {
                // With no usable names, the channel list section is left empty and the prompt runs
                // straight into the output format.
                systemMessageService += serviceNames;
            }
            // The second half follows the list, so the channel names sit under the [チャンネル名リスト]
            // heading that ends the first half.
            systemMessageService += SYSTEM_ORDER_FOR_GET_COMMAND_2;
            systemMessageString = systemMessageService;
            
            //
            // 命令変換部分
            //
            try
            {
                // If Initialize was not called, this throws a NullReferenceException, which the
                // catch below turns into a null result.
                var chatClient = mAzureOpenAIClient!.GetChatClient(this.DeploymentName);
                
                // ユーザー部分を用意
                // 音声認識文字列（GPTへの入力用文字）
                var inputString = "[CMD] " + inputSource;
                var messages = new List<ChatMessage>
                {
                    new SystemChatMessage(systemMessageString),
                    new UserChatMessage(inputString)
                };

                // Temperature 0 asks for the most likely tokens, which suits a reply that must be
                // one fixed command line.
                ChatCompletionOptions chatCompletionOptions = new()
                {
                    Temperature = 0,
                    MaxOutputTokenCount = OUTPUT_TOKEN_LENGTH_GPT35_TURBO_16K,
                    FrequencyPenalty = 0,
                    PresencePenalty = 0,
                };

                // ここが遅い
                var getCommandTask = chatClient.CompleteChatAsync(
                    messages,
                    chatCompletionOptions,
                    cancellationToken: cancellationToken);

                // Enqueued before the first await, so the Count check at the top refuses any call
                // made until this one finishes.
                mTaskQueue.Enqueue(getCommandTask);
                // Cancellation through the token or a service error surfaces here as an exception
                // and is handled by the catch.
                var chatCompletion = (await getCommandTask).Value;

                string resultString = string.Empty;
                // Only a normal stop is accepted, with the text of all content parts joined. A
                // reply cut off by the token limit, or ended for any other reason, leaves
                // resultString empty.
                if (chatCompletion.FinishReason == ChatFinishReason.Stop)
                {
                    foreach (var contentPart in chatCompletion.Content)
                    {
                        resultString += contentPart.Text;
                    }
                }
                // タスクがキューに残っていたら、取り出して捨てる
                if (mTaskQueue.Contains(getCommandTask))
                {
                    // Dequeue removes the head of the queue, which is this task while it is the
                    // only entry. Awaiting it returns at once because it has already completed.
                    await mTaskQueue.Dequeue();
                }

                // 指示解釈状態変更を通知
                InterpretState = InterpretOrderState.Idle;

                // 結果を返す
                return new Order(resultString, serviceInfos);
            }
            catch (Exception)
            {
                // タスクキューをクリアして終了
                mTaskQueue.Clear();
                // 指示解釈状態変更を通知
                InterpretState = InterpretOrderState.Idle;
                // Any failure, including cancellation and a missing client, clears the queue and
                // reports Idle so the next call is not refused.
                return null;
            }
        }

        /// <summary>
        /// GPT に、推薦する番組を選ばせる
        /// </summary>
        /// <param name="cancellationToken">キャンセルトークン</param>
        /// <param name="inputSource">GPT への入力文字列</param>
        /// <param name="rankingProgramInfos">選択肢の番組情報</param>
        /// <returns>選ばれた番組情報のインデックス文字列, タスクキャンセルなどあると null</returns>
        public async Task<string?> GetContentIndexAsyncToRecommend(CancellationToken cancellationToken, string inputSource, 
            IEnumerable<RankingProgramInfo> rankingProgramInfos)
        {
            if (string.IsNullOrEmpty(inputSource))
            {
                return null;
            }

            var systemMessageString = string.Empty;

            // タスクが1つでも残っていたら、何もせず終了
            if (mTaskQueue.Count > 0)
            {
                return null;
            }

            // GPTアシスタントの状態を「指示解釈中」に変更
            InterpretState = InterpretOrderState.Interpreting;

            //
            // システムメッセージを用意
            //
            string programListStr = string.Empty;
            // Enumeration order fixes the indices the model counts from 0, so the caller must
            // index into the same sequence in the same order; for example, with entries A then B,
            // a reply of 1 means B.
            foreach (var info in rankingProgramInfos)
            {
                // 番組名 開始時刻 ～ 終了時刻 サービス名
                programListStr += $"\r\n・{info.ProgramName} {info.StartTime} ～ {info.EndTime} {info.ServiceName}";
            }
            // Each entry begins with a CRLF, so one blank line separates the [コンテンツ選択肢] heading
            // from the first program.
            systemMessageString = SYSTEM_ORDER_FOR_SELECT_CONTENT_BASE + programListStr;

            //
            // 命令変換部分
            //
            try
            {
                var chatClient = mAzureOpenAIClient!.GetChatClient(this.DeploymentName);

                // ユーザー部分を用意
                // 音声認識文字列（GPTへの入力用文字）
                var inputString = "[CMD] " + inputSource;
                var messages = new List<ChatMessage>
                {
                    new SystemChatMessage(systemMessageString),
                    new UserChatMessage(inputString)
                };

                ChatCompletionOptions chatCompletionOptions = new()
                {
                    Temperature = 0,
                    MaxOutputTokenCount = OUTPUT_TOKEN_LENGTH_GPT35_TURBO_16K,
                    FrequencyPenalty = 0,
                    PresencePenalty = 0,
                };

                // ここが遅い
                var getCommandTask = chatClient.CompleteChatAsync(
                    messages,
                    chatCompletionOptions,
                    cancellationToken: cancellationToken);

                mTaskQueue.Enqueue(getCommandTask);
                var chatCompletion = (await getCommandTask).Value;

                string resultString = string.Empty;
                if (chatCompletion.FinishReason == ChatFinishReason.Stop)
                {
                    foreach (var contentPart in chatCompletion.Content)
                    {
                        resultString += contentPart.Text;
                    }
                }
                // タスクがキューに残っていたら、取り出して捨てる
                if (mTaskQueue.Contains(getCommandTask))
                {
                    await mTaskQueue.Dequeue();
                }

                // 指示解釈状態変更を通知
                InterpretState = InterpretOrderState.Idle;

                int contentIndex = -1;
                // int.TryParse accepts -1 and surrounding whitespace, so the no-match answer comes
                // back as the string "-1" rather than null, and the text is returned untrimmed. A
                // wordy reply such as "答えは2" gives null, as does the empty result of a cut-off
                // reply.
                if (int.TryParse(resultString, out contentIndex))
                {
                    // インデックスが数値に変換できた場合は、インデックス文字列をそのまま返す
                    return resultString;
                }
                else
                {
                    // 数値に変換できない場合は、例外が起きたものとして返す
                    return null;
                }
            }
            catch (Exception)
            {
                // タスクキューをクリアして終了
                mTaskQueue.Clear();
                // 指示解釈状態変更を通知
                InterpretState = InterpretOrderState.Idle;
                return null;
            }
        }
    }
}
