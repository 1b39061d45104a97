/*
 * Runs voice input in two stages. A System.Speech SpeechRecognitionEngine listens continuously for
 * trigger words chosen in settings. When it hears one, a Windows.Media SpeechRecognizer runs a
 * continuous session to capture the spoken order. The IsWaitingKeyword and IsWaitingOrder flags
 * keep the two stages apart, and UpdateRecognizeState turns them into RecognizeState. When an
 * order session completes it raises either ResultGenerated or VoiceOrderTimeoutEvent, then goes
 * back to keyword listening. A 15-second timer cancels any capture that runs longer than that.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Threading;
using System.Threading.Tasks;
using Ixtevik.XitAssistant.Common;
using Prop = Ixtevik.XitAssistant.Properties.Settings;

#pragma warning disable CA1416 // プラットフォームの互換性を検証
namespace Ixtevik.XitAssistant.Model
{
    /// <summary>
    /// SpeechRecognizer (WindowsSDK) ラッパー
    /// </summary>
    /// <remarks>
    /// <para>英語でウェイクワーズを認識できないため、</para>
    /// <para>SpeechRecognitionEngine (.NET) をウェイクワーズ認識に、</para>
    /// <para>SpeechRecognizer (WindowsSDK) を発話認識に使用する。</para>
    /// </remarks>
    public class SpeechRecognizerController : ModelBase
    {
        public event EventHandler<SpeechRecognizeState>? SpeechRecognizeStateChangedEvent;
        /// <summary>
        /// Carries the final text of an order; ContinuousRecognitionSessionResultGenerated raises
        /// it only after the session has been stopped.
        /// </summary>
        public event EventHandler<string>? ResultGenerated;
        public event EventHandler<string>? HypothesisGeneratedEvent;
        /// <summary>
        /// Raised by ContinuousRecognitionSessionCompleted when a session ends with
        /// TimeoutExceeded, or with UserCanceled or Success but no order text.
        /// </summary>
        public event EventHandler VoiceOrderTimeoutEvent;
        /// <summary>
        /// Raised when starting the order session fails with the privacy-statement HResult defined
        /// below.
        /// </summary>
        public event EventHandler PrivacyStatementDeclinedEvent;
        /// <summary>
        /// Raised when a trigger word is heard while BlockOrderRecognitionStart is true, in place
        /// of starting order recognition.
        /// </summary>
        public event EventHandler OrderRecognitionStartBlocked;

        // 下記参照にまとめてある
        // https://stackoverflow.com/questions/48459619/uwp-throws-an-exception-cannot-resolve-reference-to-a-user-permission-that-w
        // HResult=0x80045509の場合はプライバシーステートメントに
        // 同意していない場合に発生する。
        const uint H_RESULT_PRIVACY_STATEMENT_DECLINED = 0x80045509;

        /// <summary>
        /// Created by InitializeKeywordRecognizer and disposed and set to null by
        /// UnInitializeKeywordRecognizer; StartWaitingKeyword throws if it is null past its other
        /// guards.
        /// </summary>
        SpeechRecognitionEngine? mKeywordRecognition;
        /// <summary>
        /// Null until InitializeOrderRecognizerAsync runs and again after release;
        /// StartOrderRecognitionCore re-creates it on demand.
        /// </summary>
        Windows.Media.SpeechRecognition.SpeechRecognizer? mOrderRecognizer;
        SpeechRecognizeState mRecognizeState = SpeechRecognizeState.Idle;

        /// <summary>
        /// デフォルトデバイスが使用可能かを返す
        /// </summary>
        /// <remarks>
        /// <para>現在の処理では、ウェイクワード認識がデバイスを見つけた状態をデバイスオープン成功と判定し</para>
        /// <para>マイクの開閉制御でMicWatcherからデフォルトデバイスオープンまたはクローズを通知され</para>
        /// <para>その通知からSpeechRecognitionEngineに対して</para>
        /// <para>SetInputToNull()やSetInputToDefaultAudioDevice()を呼び出すと</para>
        /// <para>SpeechRecognitionEngine内部の状態が破壊しており、復旧不可能になる状態がある。</para>
        /// <para>mHasDefaultDeviceはそのための回避策</para>
        /// <para>=======================</para>
        /// <para>SetInputTo***を使用すれば、文法構築が行われたときにデバイス状態でリトライ可能なスタイル</para>
        /// <para>を選択できるが、</para>
        /// <para>文法構築がオーダー認識開始ごとに行われるため、使用感が非常に悪い。</para>
        /// </remarks>
        bool mHasDefaultDevice = false;
        /// <summary>
        /// Last state reported by OrderRecognizerStateChanged; the code here only writes it.
        /// </summary>
        Windows.Media.SpeechRecognition.SpeechRecognizerState mMediaSpeechRecognizerState;

        /// <summary>
        /// The same list the keyword grammar is built from, used again to filter recognized text.
        /// </summary>
        List<string> mTriggerWords = new List<string>();
        /// <summary>
        /// Exists only while the order recognizer reports Capturing; cancelling it stops the
        /// pending 15-second forced cancel.
        /// </summary>
        CancellationTokenSource? mRecognizeCancelTaskTokenSource = null;

        public SpeechRecognizerController()
        {
        }

        /// <summary>
        /// 認識状態
        /// </summary>
        /// <remarks>
        /// バインディングできるようプロパティとしてアクセスさせる
        /// </remarks>
        public SpeechRecognizeState RecognizeState
        {
            get { return mRecognizeState; }
            set
            {
                // The change event fires only when SetProperty returns true, and it carries the
                // new state as its argument.
                if (SetProperty(ref mRecognizeState, value))
                {
                    if (null != SpeechRecognizeStateChangedEvent)
                    {
                        SpeechRecognizeStateChangedEvent.Invoke(this, value);
                    }

                }
            }
        }

        /// <summary>
        /// The controller's own record of which stage is listening; UpdateRecognizeState derives
        /// RecognizeState from these two flags.
        /// </summary>
        bool IsWaitingKeyword { get; set; } = false;
        bool IsWaitingOrder { get; set; } = false;

        /// <summary>
        /// オーダー認識が開始できないときのイベントを受け取る
        /// </summary>
        /// <remarks>
        /// 現在はレベル０を選択中のときにofrtでイベントを受け取っている</remarks>
        public bool BlockOrderRecognitionStart { get; set; } = true;

        /// <summary>
        /// オーダー認識で生成したオーダー本文
        /// </summary>
        /// <remarks>
        /// OrderRecognizerStateChangeEventで発生するタイミングによっては
        /// SpeechRecognizer.Stateの参照でアクセス違反例外が発生するため、現在はこの値で完了状態を判断している。
        /// </remarks>
        string? GeneratedOrderInput { get; set; } = null;

        /// <summary>
        /// ウェイクワード認識器とオーダー認識器を初期化する
        /// </summary>
        /// <remarks>
        /// ＵＷＰのSpeechRecognizerは初期化が終わってから問い合わせる必要があるので
        /// IntializeOrderRecognizerまたはStartOrderRecognitionを呼び出した後に
        /// 使用可能かをチェックすること。
        /// 
        /// SpeechRecognitionEngineは初期化の前に開いているマイクデバイスのウォッチャーで
        /// マイクの利用開始と終了を監視しており、
        /// マイクのデバイスを外したりするとウェイクワード認識にも影響を及ぼす。
        /// (しばらく放置しても回復しない) ⇒  mHasDefaultDevice=true/false
        /// </remarks>
        public async Task InitializeAsync()
        {
            // Grammar loading is asynchronous, so the default device may not be bound when this
            // returns; StartWaitingKeyword does nothing until
            // KeywordRecognitionLoadGrammarCompleted sets mHasDefaultDevice.
            InitializeKeywordRecognizer();
            await InitializeOrderRecognizerAsync();
        }

        public async Task UnInitializeAsync()
        {
            UnInitializeKeywordRecognizer();
            await UnInitializeOrderRecognizerAsync();
            // Publishes the state left by both release steps to RecognizeState listeners.
            UpdateRecognizeState();
        }

        #region ウェイクワード認識の初期化／解放
        /// <summary>
        /// ウェイクワード認識器を初期化する
        /// </summary>
        public void InitializeKeywordRecognizer()
        {
            if (mKeywordRecognition == null)
            {
                mKeywordRecognition = new SpeechRecognitionEngine();
            }
            // Subscribing before LoadGrammarAsync starts ensures the completion that binds the
            // audio device is not missed.
            mKeywordRecognition.LoadGrammarCompleted += KeywordRecognitionLoadGrammarCompleted;
            // 文法を作成
            mTriggerWords = GetTriggerWords();
            // The grammar is a Choices of the trigger words, so the engine only matches those
            // phrases; for example, two selected flags give a grammar with two alternatives.
            mKeywordRecognition.LoadGrammarAsync(new Grammar(new Choices(mTriggerWords.ToArray())));
            // 音声認識時のイベントハンドラを登録
            mKeywordRecognition.SpeechRecognized += KeywordRecognitionSpeechRecognized;
        }

        /// <summary>
        /// ウェイクワード認識器を解放する
        /// </summary>
        public void UnInitializeKeywordRecognizer()
        {
            if (mKeywordRecognition == null)
            {
                return;
            }
            // Recognition is cancelled only when it was started; the flag is cleared either way.
            if (this.IsWaitingKeyword)
            {
                mKeywordRecognition.RecognizeAsyncCancel();
            }
            this.IsWaitingKeyword = false;
            // Handlers are removed before Dispose and the field is set to null, so a later
            // InitializeKeywordRecognizer builds a fresh engine.
            mKeywordRecognition.SpeechRecognized -= KeywordRecognitionSpeechRecognized;
            mKeywordRecognition.LoadGrammarCompleted -= KeywordRecognitionLoadGrammarCompleted;
            mKeywordRecognition.Dispose();
            mKeywordRecognition = null;
            // The device is bound again when a new engine loads its grammar; until then keyword
            // listening does not start.
            mHasDefaultDevice = false;
        }
        #endregion

        #region オーダー認識の初期化／解放
        /// <summary>
        /// オーダー認識器を初期化
        /// </summary>
        public async Task InitializeOrderRecognizerAsync()
        {
            // Calling this again is a no-op while a recognizer exists.
            if (mOrderRecognizer != null)
            {
                return;
            }
            mOrderRecognizer = new Windows.Media.SpeechRecognition.SpeechRecognizer();
            // All four timeouts come from application settings and must be set before the session
            // is started.
            mOrderRecognizer.Timeouts.InitialSilenceTimeout = Prop.Default.SpeechRecognizerInitialSilenceTimeout;
            mOrderRecognizer.Timeouts.EndSilenceTimeout = Prop.Default.SpeechRecognizerEndSilenceTimeout;
            mOrderRecognizer.Timeouts.BabbleTimeout = Prop.Default.SpeechRecognizerBabbleTimeout;
            mOrderRecognizer.ContinuousRecognitionSession.AutoStopSilenceTimeout = Prop.Default.SpeechRecognizerAutoStopSilenceTimeout;
            mOrderRecognizer.StateChanged += OrderRecognizerStateChanged;
            // Constraints must be compiled before the continuous session can start; none are added
            // here.
            await mOrderRecognizer.CompileConstraintsAsync();
            mOrderRecognizer.ContinuousRecognitionSession.ResultGenerated += ContinuousRecognitionSessionResultGenerated;
            mOrderRecognizer.ContinuousRecognitionSession.Completed += ContinuousRecognitionSessionCompleted;
            mOrderRecognizer.HypothesisGenerated += HypothesisGenerated;
        }

        /// <summary>
        /// オーダー認識器を解放
        /// </summary>
        public async Task UnInitializeOrderRecognizerAsync()
        {
            if (mOrderRecognizer == null)
            {
                return;
            }

            // A running session is cancelled first, while the handlers are still attached.
            await StopOrderRecognizerAsync();

            try
            {
                this.IsWaitingOrder = false;
                mOrderRecognizer.ContinuousRecognitionSession.ResultGenerated -= ContinuousRecognitionSessionResultGenerated;
                mOrderRecognizer.ContinuousRecognitionSession.Completed -= ContinuousRecognitionSessionCompleted;
                mOrderRecognizer.StateChanged -= OrderRecognizerStateChanged;
                mOrderRecognizer.HypothesisGenerated -= HypothesisGenerated;
                // A pending forced cancel must not reach the released recognizer.
                mRecognizeCancelTaskTokenSource?.Cancel();
                mRecognizeCancelTaskTokenSource?.Dispose();
                mRecognizeCancelTaskTokenSource = null;
                mOrderRecognizer.Dispose();
                mOrderRecognizer = null;
                UpdateRecognizeState();
            }
            catch (Exception)
            {
                // 解放時のエラーは無視
            }
        }
        #endregion

        #region ウェイクワード認識操作
        /// <summary>
        /// ウェイクワードの認識を開始する
        /// </summary>
        public void StartWaitingKeyword(bool doNotify = false)
        {
            // Each guard returns quietly and leaves the flags unchanged: mic disabled in settings,
            // device not yet bound, an order being captured, or keyword listening already running.
            // Only after these does a null engine count as an error.
            if (!ModelManager.GetInstance().SettingController.IsMicEnabled)
            {
                return;
            }
            if (mHasDefaultDevice == false)
            {
                return;
            }

            if (IsWaitingOrder)
            {
                return;
            }
            if (IsWaitingKeyword)
            {
                return;
            }
            if (mKeywordRecognition == null)
            {
                throw new InvalidOperationException($"mKeywordRecognition is null");
            }
            // Multiple mode keeps the engine listening after each match, so SpeechRecognized can
            // fire repeatedly until RecognizeAsyncCancel.
            mKeywordRecognition.RecognizeAsync(RecognizeMode.Multiple);
            this.IsWaitingKeyword = true;
            // Callers that publish the state themselves, such as StartOrderRecognition, pass false
            // and call UpdateRecognizeState afterwards.
            if (doNotify)
            {
                UpdateRecognizeState();
            }
        }
        #endregion

        #region ウェイクワード認識操作
        /// <summary>
        /// ウェイクワードの認識を終了する
        /// </summary>
        /// <remarks>
        /// doNotifyを設定してイベント通知させると、
        /// 不定期なタイミングで認識終了コールバックが実行されて、
        /// AudioPlayDeviceStateChangedが発生してしまうので、
        /// 発生しないプライベート用処理を用意した。
        /// </remarks>
        public void StopWaitingKeyword(bool doNotify = false)
        {
            // With no engine there is nothing to cancel, so only the flag is reset.
            if (mKeywordRecognition == null)
            {
                IsWaitingKeyword = false;
                return;
            }
            // mHasDefaultDevice is cleared only together with IsWaitingKeyword, so without a bound
            // device keyword listening cannot be running.
            if (mHasDefaultDevice == false)
            {
                return;
            }

            mKeywordRecognition.RecognizeAsyncCancel();
            this.IsWaitingKeyword = false;
            if (doNotify)
            {
                UpdateRecognizeState();
            }

        }
        #endregion

        #region オーダー認識操作
        /// <summary>
        /// オーダー認識を開始する
        /// </summary>
        public async Task StartOrderRecognition()
        {
            if (!ModelManager.GetInstance().SettingController.IsMicEnabled)
            {
                return;
            }
            // ブロックしている場合は動かない
            if (this.BlockOrderRecognitionStart)
            {
                return;
            }

            // ウェイク待機が残ると、レベル０のキャンセル処理が通らないので確実にオフにする必要がある
            // この制約は解除する場合は良く考慮してください。
            this.StopWaitingKeyword();
            // Cleared so that ContinuousRecognitionSessionCompleted can tell whether this session
            // produced any order text.
            this.GeneratedOrderInput = null;
            // If the session cannot start, keyword listening resumes so the wake word still works.
            // The call below then publishes WaitingOrder, WaitingKeyword or Idle.
            if (await this.StartOrderRecognitionCore() == ReturnCode.Failed)
            {
                this.StartWaitingKeyword();
            }
            UpdateRecognizeState();
        }

        /// <summary>
        /// オーダー認識をキャンセルしてウェイク認識を開始する
        /// </summary>
        public async Task StopOrderRecognitionAndStartWaitingKeyword()
        {
            // Cancelling can end the session through ContinuousRecognitionSessionCompleted, which
            // also calls StartWaitingKeyword; the IsWaitingKeyword guard makes the second call do
            // nothing.
            await this.StopOrderRecognizerAsync();
            this.StartWaitingKeyword(true);
        }
        #endregion

        /// <summary>
        /// ウェイクワード認識文法のロードが完了した
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベント種別</param>
        /// <remarks>
        /// <para>! たまにInvalidOperation例外が発生し、問題は不明</para>
        /// <para>処理時間が足りないのか ?</para>
        /// <para>SetInputToNull/SetInputToDefaultAudioDeviceが</para>
        /// <para>マイクスタンバイActive/非Activeに適応されてすでに解放済みなのか ?</para>
        /// </remarks>
        void KeywordRecognitionLoadGrammarCompleted(object? sender, LoadGrammarCompletedEventArgs e)
        {
            // The engine may have been released before its grammar finished loading.
            if (null == mKeywordRecognition)
            {
                return;
            }

            try
            {
                mKeywordRecognition.SetInputToDefaultAudioDevice();
                // Set only after the device is bound; if binding throws, keyword listening stays
                // disabled until a new engine loads its grammar.
                mHasDefaultDevice = true;
            }
            catch (Exception)
            {
            }
        }

        async Task<ReturnCode> StartOrderRecognitionCore()
        {
            // An order session is already active, so it reports OK and the caller does not fall
            // back to keyword listening.
            if (this.IsWaitingOrder)
            {
                return ReturnCode.OK;

            }
            if (this.mOrderRecognizer == null)
            {
                await this.InitializeOrderRecognizerAsync();
            }

            // 2回呼ばれるので対策を入れたが、それでも２回呼ばれる
            // マイクのグラフを再構築しているさなかに
            // mOrderRecognizer.State で参照外しの例外が発生したので、
            // キャンセル処理に移る前にウェブカメラを利用中なのか？を確認したが
            // ウェブカメラは未使用だった。
            if (mOrderRecognizer.State != Windows.Media.SpeechRecognition.SpeechRecognizerState.Idle)
            {
                return ReturnCode.OK;
            }
            try
            {

                // Set before StartAsync so that a wake word arriving meanwhile is dropped by the
                // IsWaitingOrder guard above. It is cleared again when StartAsync fails.
                IsWaitingOrder = true;
                UpdateRecognizeState();
                await mOrderRecognizer.ContinuousRecognitionSession.StartAsync();
            }
            catch (Exception e)
            {
                IsWaitingOrder = false;
                // HResult is an int, and the constant exceeds int range, so it is reinterpreted
                // bit for bit with unchecked before comparing.
                if (e.HResult == unchecked((int)H_RESULT_PRIVACY_STATEMENT_DECLINED))
                {
                    this.PrivacyStatementDeclinedEvent?.Invoke(this, new EventArgs());
                }
                // Failed makes StartOrderRecognition resume keyword listening.
                return ReturnCode.Failed;
            }
            return ReturnCode.OK;
        }

        // キーワードを検出した
        async void KeywordRecognitionSpeechRecognized(object? sender, SpeechRecognizedEventArgs e)
        {
            // 認識候補外なら戻る
            if (!this.mTriggerWords.Contains(e.Result.Text))
            {
                // The engine can report text outside the trigger list, which must not start an
                // order.
                return;
            }

            if (this.BlockOrderRecognitionStart)
            {
                // レベル０禁止中
                this.OrderRecognitionStartBlocked?.Invoke(this, new EventArgs());
                return;
            }

            // Runs StartOrderRecognition's own guards, including the mic setting and the block
            // flag.
            await this.StartOrderRecognition();
        }

        async Task StopOrderRecognizerAsync()
        {
            // 初期化されていなければ戻る
            if (mOrderRecognizer == null)
            {
                return;
            }

            // 認識していなければ戻る
            if ((!this.IsWaitingOrder) || (mOrderRecognizer.State == Windows.Media.SpeechRecognition.SpeechRecognizerState.Idle))
            {
                return;
            }
            try
            {
                await mOrderRecognizer.ContinuousRecognitionSession.CancelAsync();
            }
            catch (Exception)
            {
                // 外向き通信拒否していると音声認識としては送信要求自体が拒否され
                // キャンセルに失敗することがあるが、握りつぶしても良いと思われる。
            }
            // Cleared even if CancelAsync threw, so the next start is not refused as already
            // waiting.
            this.IsWaitingOrder = false;
        }

        void OrderRecognizerStateChanged(Windows.Media.SpeechRecognition.SpeechRecognizer sender, Windows.Media.SpeechRecognition.SpeechRecognizerStateChangedEventArgs args)
        {
            mMediaSpeechRecognizerState = args.State; // 更新する
            if (args.State == Windows.Media.SpeechRecognition.SpeechRecognizerState.Capturing)
            {
                // A source that already exists is reused, so repeated Capturing reports share one
                // token.
                if (mRecognizeCancelTaskTokenSource == null)
                {
                    mRecognizeCancelTaskTokenSource = new CancellationTokenSource();
                }

                var token = mRecognizeCancelTaskTokenSource.Token;
                // キャプチャ中になったので、一定時間経ったらいったん切る
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(new TimeSpan(0, 0, 15), token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    await mOrderRecognizer.ContinuousRecognitionSession.CancelAsync();
                });
            }
            else
            {
                // キャプチャ中でなくなったときの処理
                if (mRecognizeCancelTaskTokenSource != null)
                {
                    mRecognizeCancelTaskTokenSource.Cancel();
                    mRecognizeCancelTaskTokenSource.Dispose();
                    mRecognizeCancelTaskTokenSource = null;
                }
            }
        }

        async void ContinuousRecognitionSessionCompleted(Windows.Media.SpeechRecognition.SpeechContinuousRecognitionSession sender, Windows.Media.SpeechRecognition.SpeechContinuousRecognitionCompletedEventArgs args)
        {
            Windows.Media.SpeechRecognition.SpeechRecognitionResultStatus status = args.Status;

            // The session is over, so the order flag is cleared and published before deciding on
            // the timeout event.
            this.IsWaitingOrder = false;
            UpdateRecognizeState();

            bool notifyTimeout = false;
            // 発声が初期収音のタイムアウトを超えると落ちてくる
            if (
                status == Windows.Media.SpeechRecognition.SpeechRecognitionResultStatus.TimeoutExceeded
                ||
                (status == Windows.Media.SpeechRecognition.SpeechRecognitionResultStatus.UserCanceled
                && string.IsNullOrEmpty(this.GeneratedOrderInput))
            )
            {
                notifyTimeout = true;
            }
            // 発声が完了しなかったとき
            else if (
                status == Windows.Media.SpeechRecognition.SpeechRecognitionResultStatus.Success
                &&
                (string.IsNullOrEmpty(this.GeneratedOrderInput))
            )
            {
                notifyTimeout = true;
            }

            if (notifyTimeout && VoiceOrderTimeoutEvent != null)
            {
                VoiceOrderTimeoutEvent(this, new EventArgs());
            }
            // Returns to keyword listening with notification; the guards in StartWaitingKeyword
            // make this a no-op when the mic is disabled or listening already runs.
            this.StartWaitingKeyword(true);
        }

        async void ContinuousRecognitionSessionResultGenerated(Windows.Media.SpeechRecognition.SpeechContinuousRecognitionSession sender, Windows.Media.SpeechRecognition.SpeechContinuousRecognitionResultGeneratedEventArgs args)
        {
            // 変数を作成しておく
            this.GeneratedOrderInput = args.Result.Text;
            string inputText = args.Result.Text;
            // こっちを先にやらないと次の認識処理が動かない
            await StopOrderRecognizerAsync();
            if (null != ResultGenerated)
            {
                // Raised only after the session has been stopped, with a local copy of the text.
                ResultGenerated(this, inputText);
            }
        }

        void HypothesisGenerated(Windows.Media.SpeechRecognition.SpeechRecognizer sender, Windows.Media.SpeechRecognition.SpeechRecognitionHypothesisGeneratedEventArgs args)
        {
            // The early return skips reading the hypothesis when no one has subscribed.
            if (null == HypothesisGeneratedEvent)
            {
                return;
            }

            string hypo = args.Hypothesis.Text;
            // 0文字ヒポシスが降ってくることがあるので落とす
            if (!string.IsNullOrEmpty(hypo))
            {
                HypothesisGeneratedEvent(this, hypo);
            }
        }

        void UpdateRecognizeState()
        {
            // Order takes priority over keyword: when both flags are true the state is
            // WaitingOrder, and when both are false it is Idle.
            SpeechRecognizeState newState = SpeechRecognizeState.Idle;

            if (IsWaitingOrder)
            {
                newState = SpeechRecognizeState.WaitingOrder;
            }
            else if (IsWaitingKeyword)
            {
                newState = SpeechRecognizeState.WaitingKeyword;
            }
            RecognizeState = newState;
        }

        List<string> GetTriggerWords()
        {
            // The stored setting is read as a TriggerWords flag set; each enum member whose flag
            // is present adds its name from GetEnumToName.
            TriggerWords triggerWords = (TriggerWords)Prop.Default.TriggerWords;
            List<string> triggerWordStrings = new List<string>();

            foreach (TriggerWords triggerWord in Enum.GetValues(typeof(TriggerWords)))
            {
                if (triggerWords.HasFlag(triggerWord))
                {
                    triggerWordStrings.Add(triggerWord.GetEnumToName());
                }
            }

            // もしトリガーワードが１つもなかったらXitを追加する
            if (triggerWordStrings.Count == 0)
            {
                triggerWordStrings.Add(TriggerWords.Xit.GetEnumToName());
            }
            return triggerWordStrings;
        }

    }
}
