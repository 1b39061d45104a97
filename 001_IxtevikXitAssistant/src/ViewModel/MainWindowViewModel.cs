/*
 * Coordinates the main assistant window by keeping one message view model per MessageType,
 * exposing the active one, and switching between them in response to commands, timers and
 * ModelManager singleton events. The ModelState handler is subscribed before the model's async
 * Initialize, and the display handlers after it; UnInitialize removes the display handlers.
 * Assigning ActiveMessageType and IsCompactMode drives most side effects: the type setter cancels
 * the compact timer, starts or stops the text-input idle timer, and clears any ranking view being
 * left. A cancellable compact timer collapses the window some time after a message is shown. While
 * Settings.Default.IsFirstShow is set, compact requests are refused and the input idle timer is
 * not started.
 */
using CommunityToolkit.Mvvm.Input;
using Ixtevik.XitAssistant.Model;
using Ixtevik.XitAssistant.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtevik.XitAssistant.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Fallback delay in milliseconds for StartToCompactTimer when it gets no timeout.
        /// </summary>
        private const int TO_COMPACT_TIMER_MS = 10000;
        private bool mIsVisible = false;
        private bool mIsMicEnabled = true;
        private bool mIsNotificationEnabled = true;
        /// <summary>
        /// The window starts compact; the constructor clears this on the first show.
        /// </summary>
        private bool mIsCompactMode = true;
        /// <summary>
        /// Key into mMessageViewModels; ActiveMessageViewModel looks up the view model for this
        /// value.
        /// </summary>
        private MessageType mActiveMessageType = MessageType.AssistantText;
        /// <summary>
        /// The constructor fills this with one entry per message type. The typed accessors below
        /// cast each entry to a fixed class, so replacing an entry with another class would throw
        /// InvalidCastException on the next access.
        /// </summary>
        private Dictionary<MessageType, MessageViewModel> mMessageViewModels = new Dictionary<MessageType, MessageViewModel>();
        private HelpWindowViewModel mHelpWindowViewModel;
        /// <summary>
        /// Null until the first StartToCompactTimer call, and replaced by a new source on each
        /// restart.
        /// </summary>
        private CancellationTokenSource? mToCompactTimerCancellationTokenSource;

        public event EventHandler? PrivacyStatementDeclinedEvent;
        public event EventHandler? RequireShowHelpWindowEvent;

        private AssistantTextMessageViewModel AssistantTextVM => (AssistantTextMessageViewModel)mMessageViewModels[MessageType.AssistantText];
        private AssistantRecommendMessageViewModel AssistantViewRankingVM => (AssistantRecommendMessageViewModel)mMessageViewModels[MessageType.AssistantViewRanking];
        private AssistantRecommendMessageViewModel AssistantReservationRankingVM => (AssistantRecommendMessageViewModel)mMessageViewModels[MessageType.AssistantReservationRanking];
        private UserTextMessageViewModel UserTextVM => (UserTextMessageViewModel)mMessageViewModels[MessageType.UserText];
        private UserVoiceMessageViewModel UserVoiceVM => (UserVoiceMessageViewModel)mMessageViewModels[MessageType.UserVoice];

        /// <summary>
        /// Only the two ranking view models and the voice view model get their activation request
        /// wired here, so those requests work before Initialize. Their other events are subscribed
        /// in Initialize.
        /// </summary>
        public MainWindowViewModel()
        {
            mMessageViewModels[MessageType.AssistantText] = new AssistantTextMessageViewModel();
            AssistantRecommendMessageViewModel viewModelRanking = new AssistantRecommendMessageViewModel(MessageType.AssistantViewRanking);
            viewModelRanking.RequestActivateWindowEvent += RequestActivateWindowEvent;
            mMessageViewModels[MessageType.AssistantViewRanking] = viewModelRanking;
            AssistantRecommendMessageViewModel viewModelReservation = new AssistantRecommendMessageViewModel(MessageType.AssistantReservationRanking);
            mMessageViewModels[MessageType.AssistantReservationRanking] = viewModelReservation;
            viewModelReservation.RequestActivateWindowEvent += RequestActivateWindowEvent;
            mMessageViewModels[MessageType.UserText] = new UserTextMessageViewModel();
            UserVoiceMessageViewModel userVoiceVM = new UserVoiceMessageViewModel();
            userVoiceVM.RequestActivateWindowEvent += RequestActivateWindowEvent;
            mMessageViewModels[MessageType.UserVoice] = userVoiceVM;
            mHelpWindowViewModel = new HelpWindowViewModel();
            // Items are loaded before SelectedIndex is set, so the index refers to the loaded
            // list.
            mHelpWindowViewModel.SetDefaultItems();
            if (Settings.Default.IsFirstShow)
            {
                // Writes the field directly, because the IsCompactMode setter returns early while
                // IsFirstShow is set and would ignore this change.
                mIsCompactMode = false;
                mHelpWindowViewModel.SelectedIndex = 2;
            }
            ActivateAssistantTextCommand = new AsyncRelayCommand(ExecuteActivateAssistantTextAsync, CanExecuteActivateAssistantTextCommand);
            ActivateTextInputCommand = new AsyncRelayCommand(ExecuteActivateTextInputAsync, CanExecuteActivateTextInputCommand);
            // Both values are read into the fields rather than through the setters. This avoids
            // writing them back to SettingController and avoids starting keyword waiting from the
            // constructor.
            mIsMicEnabled = ModelManager.GetInstance().SettingController.IsMicEnabled;
            mIsNotificationEnabled = ModelManager.GetInstance().SettingController.IsNotificationEnabled;
        }

        /// <summary>
        /// Only real changes act; assigning the current value again neither starts nor stops
        /// anything. This property raises no PropertyChanged.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return mIsVisible;
            }
            set
            {
                if (mIsVisible != value)
                {
                    mIsVisible = value;
                    if(mIsVisible)
                    {
                        // Fire and forget: the setter returns at once, and the three-second wait
                        // plus the first recommendation run off the UI thread before the recurring
                        // timer starts. A window hidden during the wait starts neither.
                        _ = Task.Run(async () =>
                        {
                            // 3秒待つ(起動時などすぐには取れないため)
                            await Task.Delay(3000);
                            // Re-read after the delay, so a show followed quickly by a hide gets
                            // no recommendation request.
                            if (!IsVisible)
                            {
                                return;
                            }
                            // 最初にデータを取りに行く
                            await ModelManager.GetInstance().RecommendCurrentProgram();
                            // 動きだし
                            ModelManager.GetInstance().StartRecommendTimer();
                        });
                    }
                    else
                    {
                        // Only the timer is stopped; a delayed start task already queued by a
                        // recent show sees the window hidden and starts nothing.
                        ModelManager.GetInstance().StopRecommendTimer();
                    }
                }
            }
        }

        /// <summary>
        /// Main State
        /// </summary>
        public MessageViewModel ActiveMessageViewModel
        {
            // Computed from mActiveMessageType; the ActiveMessageType setter raises the change for
            // this property as well.
            get
            {
                return mMessageViewModels[mActiveMessageType];
            }
        }

        /// <summary>
        /// サブステート
        /// </summary>
        public MessageType ActiveMessageType
        {
            get
            {
                return mActiveMessageType;
            }
            set
            {
                // SetProperty returns false when the value is unchanged, so assigning the current
                // type again skips every side effect below, including cancelling the compact
                // timer.
                if(SetProperty<MessageType>(ref mActiveMessageType, value))
                {
                    OnPropertyChanged(nameof(ActiveMessageViewModel));

                    // Any switch cancels a pending collapse. Callers that want the window to
                    // collapse, such as ExecuteActivateAssistantTextAsync, assign the type first
                    // and start the timer afterwards, because the other order would cancel their
                    // own timer.
                    CancelToCompactTimer();
                    if(value == MessageType.UserText)
                    {
                        // The controller is fetched here, before the work moves to a thread-pool
                        // task.
                        SpeechRecognizerController speechCtrl = ModelManager.GetInstance().SpeechRecognizerController;
                        // 入力モードになったらキーワード検出を止める
                        _ = Task.Run(async () =>
                        {
                            await speechCtrl.StopOrderRecognitionAndStartWaitingKeyword();
                        });
                        // By this point SetProperty has already stored UserText, so the
                        // ActiveMessageType check inside StartStopUserInputTimer passes; only the
                        // tutorial check can stop the restart.
                        StartStopUserInputTimer(true);
                    }
                    else
                    {
                        StartStopUserInputTimer(false);
                    }

                    // Runs for any target other than view ranking, even when the previous type was
                    // not a ranking. byTimeout is false only when moving to the other ranking
                    // view. Trace: switching to ReservationRanking runs this block with byTimeout
                    // false, so the show-input timer is left running and EndVoiceInput(false) is
                    // called; the block below is skipped. Switching to UserText runs both blocks
                    // with byTimeout true.
                    if (value != MessageType.AssistantViewRanking)
                    {
                        AssistantViewRankingVM.ClearInfo();
                        // いらなくなったメッセージビューの音声入力はとめる
                        bool byTimeout = value != MessageType.AssistantReservationRanking;
                        if (byTimeout)
                        {
                            AssistantViewRankingVM.CancelShowUserInputTimer();
                        }
                        AssistantViewRankingVM.EndVoiceInput(byTimeout);
                    }
                    // Mirror of the block above for the reservation ranking view.
                    if (value != MessageType.AssistantReservationRanking)
                    {
                        AssistantReservationRankingVM.ClearInfo();
                        bool byTimeout = value != MessageType.AssistantViewRanking;
                        if (byTimeout)
                        {
                            AssistantReservationRankingVM.CancelShowUserInputTimer();
                        }
                        AssistantReservationRankingVM.EndVoiceInput(byTimeout);
                    }
                }
            }
        }

        public bool IsMicEnabled
        {
            get
            {
                return mIsMicEnabled;
            }
            set
            {
                // The new value is persisted to SettingController before keyword waiting is
                // started or stopped.
                if (SetProperty<bool>(ref mIsMicEnabled, value))
                {
                    ModelManager.GetInstance().SettingController.IsMicEnabled = value;
                    if(mIsMicEnabled)
                    {
                        ModelManager.GetInstance().StartWaitKeyword();
                    }
                    else
                    {
                        ModelManager.GetInstance().StopWaitKeyword();
                    }
                }
            }
        }

        /// <summary>
        /// Inverse view of IsMicEnabled; assigning it goes through IsMicEnabled, so it has the same
        /// persistence and keyword side effects.
        /// </summary>
        public bool IsMicOff
        {
            get
            {
                return !IsMicEnabled;
            }
            set
            {
                IsMicEnabled = !value;
            }
        }

        public bool IsNotificationEnabled
        {
            get
            {
                return mIsNotificationEnabled;
            }
            set
            {
                // Only a real change is written through to SettingController.
                if (SetProperty<bool>(ref mIsNotificationEnabled, value))
                {
                    ModelManager.GetInstance().SettingController.IsNotificationEnabled = value;
                }
            }
        }

        /// <summary>
        /// Inverse of IsNotificationEnabled. Writes go through that setter.
        /// </summary>
        public bool IsNotificationOff
        {
            get
            {
                return !IsNotificationEnabled;
            }
            set
            {
                IsNotificationEnabled = !value;
            }
        }

        /// <summary>
        /// ActivateWindow sets this to true and raises PropertyChanged itself; this auto-property's
        /// setter raises nothing.
        /// </summary>
        public bool IsActivated { get; set; } = false;

        public bool IsCompactMode
        {
            get
            {
                return mIsCompactMode;
            }
            set
            {
                // チュートリアル中はcompact要求を受け付けない
                if (Settings.Default.IsFirstShow)
                {
                    return;
                }

                if (SetProperty<bool>(ref mIsCompactMode, value))
                {
                    // コンパクトに切り替わったらメッセージ表示を初期化
                    if(value)
                    {
                        ActiveMessageType = MessageType.AssistantText;
                        ((AssistantTextMessageViewModel)mMessageViewModels[MessageType.AssistantText]).UserOrderMessage = string.Empty;
                    }
                }
            }
        }

        public HelpWindowViewModel HelpWindowViewModel
        {
            get
            {
                return mHelpWindowViewModel;
            }
        }

        /// <summary>
        /// Guards UnInitialize against running before Initialize has finished, or running twice.
        /// </summary>
        public bool IsInitialized { get; set; } = false;

        public AsyncRelayCommand ActivateAssistantTextCommand { get; }

        /// <summary>
        /// 起動直後にアサーションを表示します
        /// </summary>
        public bool CanExecuteActivateAssistantTextCommand()
        {
            // Always true, so this command works during startup, unlike ActivateTextInputCommand.
            return true;
        }
        private async Task ExecuteActivateAssistantTextAsync()
        {
            // The type is assigned before the timer starts, because the type setter cancels any
            // running compact timer.
            ActiveMessageType = MessageType.AssistantText;
            IsCompactMode = false;
            ActivateWindow();
            StartToCompactTimer(timeout: Settings.Default.MessageToCompactTime);
        }

        public AsyncRelayCommand ActivateTextInputCommand { get; }

        /// <summary>
        /// 強制的にキーボード入力プロンプトを表示します
        /// </summary>
        public bool CanExecuteActivateTextInputCommand()
        {
            // False until the model leaves StartingUp and the service list is Available, so
            // typed input stays off during startup.
            if(ModelManager.GetInstance().ModelState == ModelState.StartingUp)
            {
                return false;
            }

            if(ModelManager.GetInstance().ServiceListState == ServiceListState.Available)
            {
                return true;
            }

            return false;
        }
        private async Task ExecuteActivateTextInputAsync()
        {
            // Assigning UserText stops keyword detection and restarts the input idle timer through
            // the ActiveMessageType setter; the window is then expanded.
            ActiveMessageType = MessageType.UserText;
            IsCompactMode = false;
        }

        /// <summary>
        /// The waiting message is shown before the model is initialized. ModelStateChanged is
        /// subscribed before the await so that state changes raised during model initialization
        /// reach this view model. The other handlers are attached only after initialization
        /// completes, and IsInitialized is set last.
        /// </summary>
        public async void Initialize()
        {
            // 初期化が終わるまではCanExecuteActivateTextInputCommand()がfalseになって呼び出せないので、
            // アプリケーション起動時アサーションの表示のみここでメッセージを設定、アサーションコマンド実行
            SetAssistantMessage(Resources.MSG_WAITING_INITIALIZE, doActivate: false);

            // UnInitialize does not remove this subscription; it stays attached after
            // UnInitialize.
            ModelManager.GetInstance().ModelStateChanged += this.ModelStateChanged;

            await ModelManager.GetInstance().Initialize();

            // 表示系モデルのイベントハンドラ設定
            ModelManager.GetInstance().GetRankingEvent += GetRankingEvent;
            ModelManager.GetInstance().VoiceHypothesisGenerated += VoiceHypothesisGenerated;
            ModelManager.GetInstance().VoiceOrderTimeout += VoiceOrderTimeout;
            ModelManager.GetInstance().PrivacyStatementDeclined += PrivacyStatementDeclined;
            ModelManager.GetInstance().NotifyOrderRecognitionStartBlocked += OrderRecognitionStartBlocked;
            ModelManager.GetInstance().NotifyRankingCurrentProgram += NotifyRankingCurrentProgram;
            ModelManager.GetInstance().NotifyServiceListStateChanged += NotifyServiceListStateChanged;
            ModelManager.GetInstance().NotifyUserOrderAnalyzed += NotifyUserOrderAnalyzed;

            AssistantRecommendMessageViewModel viewModelRanking = (AssistantRecommendMessageViewModel)mMessageViewModels[MessageType.AssistantViewRanking];
            AssistantRecommendMessageViewModel viewModelReservation = (AssistantRecommendMessageViewModel)mMessageViewModels[MessageType.AssistantReservationRanking];

            // Both ranking views share the same three handlers. The sender tells them apart,
            // although the handlers here do not use it.
            viewModelRanking.ProgramSelectedEvent += RankProgramSelectedEvent;
            viewModelRanking.SelectFailedEvent += RankProgramSelectFailedEvent;
            viewModelRanking.UserInputTimeoutEvent += UserInputTimeoutEvent;

            viewModelReservation.ProgramSelectedEvent += RankProgramSelectedEvent;
            viewModelReservation.SelectFailedEvent += RankProgramSelectFailedEvent;
            viewModelReservation.UserInputTimeoutEvent += UserInputTimeoutEvent;

            UserTextMessageViewModel userTextVm = (UserTextMessageViewModel)mMessageViewModels[MessageType.UserText];
            userTextVm.UserInputTimeoutEvent += UserInputTimeoutEvent;

            IsInitialized = true;
        }

        public void UnInitialize()
        {
            // Returning early makes UnInitialize harmless when Initialize has not finished or has
            // already been undone.
            if(IsInitialized == false)
            {
                return;
            }
            IsInitialized = false;

            ModelManager.GetInstance().GetRankingEvent -= GetRankingEvent;
            ModelManager.GetInstance().VoiceHypothesisGenerated -= VoiceHypothesisGenerated;
            ModelManager.GetInstance().PrivacyStatementDeclined -= PrivacyStatementDeclined;
            ModelManager.GetInstance().NotifyOrderRecognitionStartBlocked -= OrderRecognitionStartBlocked;
            ModelManager.GetInstance().VoiceOrderTimeout -= VoiceOrderTimeout;
            ModelManager.GetInstance().NotifyRankingCurrentProgram -= NotifyRankingCurrentProgram;
            ModelManager.GetInstance().NotifyServiceListStateChanged -= NotifyServiceListStateChanged;
            ModelManager.GetInstance().NotifyUserOrderAnalyzed -= NotifyUserOrderAnalyzed;

            AssistantRecommendMessageViewModel viewModelRanking = (AssistantRecommendMessageViewModel)mMessageViewModels[MessageType.AssistantViewRanking];
            AssistantRecommendMessageViewModel viewModelReservation = (AssistantRecommendMessageViewModel)mMessageViewModels[MessageType.AssistantReservationRanking];

            viewModelRanking.ProgramSelectedEvent -= RankProgramSelectedEvent;
            viewModelRanking.SelectFailedEvent -= RankProgramSelectFailedEvent;
            viewModelRanking.UserInputTimeoutEvent -= UserInputTimeoutEvent;

            viewModelReservation.ProgramSelectedEvent -= RankProgramSelectedEvent;
            viewModelReservation.SelectFailedEvent -= RankProgramSelectFailedEvent;
            viewModelReservation.UserInputTimeoutEvent -= UserInputTimeoutEvent;

            UserTextMessageViewModel userTextVm = (UserTextMessageViewModel)mMessageViewModels[MessageType.UserText];
            userTextVm.UserInputTimeoutEvent -= UserInputTimeoutEvent;
        }

        /// <summary>
        /// The message is always stored. Only with doActivate is the text panel switched to, the
        /// window expanded and activated, and the message-length compact timer started.
        /// </summary>
        public void SetAssistantMessage(string message, bool doActivate = false)
        {
            ((AssistantTextMessageViewModel)mMessageViewModels[MessageType.AssistantText]).AssistantMessage = message;
            if (doActivate)
            {
                // アサーションにメッセージをセットするときに、アサーションが表示されていない場合は
                // 表示してからメッセージセットすることにする
                ActiveMessageType = MessageType.AssistantText;
                IsCompactMode = false;
                ActivateWindow();
                StartToCompactTimer(timeout: Settings.Default.MessageToCompactTime);
            }
        }

        public async Task UpdateServiceList()
        {
            await ModelManager.GetInstance().UpdateServiceList(false);
        }

        /// <summary>
        /// Called as the user types. It restarts the idle timer of the active view that takes typed
        /// input, so the window stays open while typing. For the other message types it does
        /// nothing.
        /// </summary>
        public void HandleUserTextInputChanged()
        {
            switch (ActiveMessageType)
            {
                case MessageType.AssistantViewRanking:
                    AssistantViewRankingVM.ReStartInputTimer();
                    break;

                case MessageType.AssistantReservationRanking:
                    AssistantReservationRankingVM.ReStartInputTimer();
                    break;

                case MessageType.UserText:
                    UserTextVM.ReStartInputTimer();
                    break;
            }
        }

        private void ActivateWindow()
        {
            // PropertyChanged is raised even when the property is already true, so each request
            // reaches the view again.
            IsActivated = true;
            OnPropertyChanged(nameof(IsActivated));
        }

        private void ShowHelpWindow()
        {
            if (RequireShowHelpWindowEvent != null)
            {
                RequireShowHelpWindowEvent(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Preview rankings go to the view ranking panel, and every other ranking type goes to the
        /// reservation panel; the window is then expanded.
        /// </summary>
        private void GetRankingEvent(Object? sender, GetRankingEventArgs args)
        {
            if(args.RankingType == Common.RankingType.Preview)
            {
                ActiveMessageType = MessageType.AssistantViewRanking;
            }
            else
            {
                ActiveMessageType = MessageType.AssistantReservationRanking;
            }
            IsCompactMode = false;
        }

        /// <summary>
        /// コンパクトモードに移行するタイマーを開始/再開始します。
        /// </summary>
        /// <param name="timeout"></param>
        private void StartToCompactTimer(TimeSpan? timeout = null)
        {
            // Converts the optional TimeSpan to milliseconds; for example a 15 s timeout gives
            // 15000. The int cast drops any fractional millisecond.
            int timeoutMilliSec = TO_COMPACT_TIMER_MS;
            if (timeout != null)
            {
                timeoutMilliSec = (int)(timeout.Value.TotalMilliseconds);
            }

            // A timer started before this one is cancelled, so only the latest timeout collapses
            // the window.
            CancelToCompactTimer();
            // A new source is created for each start, after the previous one has been cancelled.
            mToCompactTimerCancellationTokenSource = new CancellationTokenSource();
            // The task is started and not awaited, so the caller returns at once and the delay
            // runs in the background.
            Task t = new Task(async () =>
            {
                try
                {
                    // Cancelling the source during the delay makes Delay throw
                    // TaskCanceledException, which ends the task without collapsing.
                    await Task.Delay(timeoutMilliSec, mToCompactTimerCancellationTokenSource.Token);
                }
                catch (TaskCanceledException)
                { 
                    return;
                }

                // まだ生きてる場合（タイマーリスタートされてないか)
                if (mToCompactTimerCancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                // Goes through the setter, so the tutorial still blocks the collapse, and a
                // successful collapse resets the panel to the assistant text.
                IsCompactMode = true;
            });
            t.Start();
        }

        /// <summary>
        /// 実行中のコンパクトモード移行タイマーをキャンセルします。
        /// </summary>
        private void CancelToCompactTimer()
        {
            // The source is only cancelled here; StartToCompactTimer creates the next one.
            if (mToCompactTimerCancellationTokenSource != null)
            {
                mToCompactTimerCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// ユーザが入力モードで何も操作しなかった時に一定時間でコンパクトモードに戻る処理を開始/終了します。
        /// </summary>
        /// <param name="start"></param>
        private void StartStopUserInputTimer(bool start)
        {
            // Starting only restarts the timer when UserText is active and the tutorial is over;
            // stopping is unconditional.
            UserTextMessageViewModel userTextVm = (UserTextMessageViewModel)mMessageViewModels[MessageType.UserText];
            if (start)
            {
                // チュートリアル中はタイマー動かさない
                // ユーザが入力モードに切り替わったときにすでに入力モードになっている場合はタイマー再開する
                if (ActiveMessageType == MessageType.UserText && Settings.Default.IsFirstShow == false)
                {
                    userTextVm.ReStartInputTimer();
                }
            }
            else
            {
                userTextVm.StopInputTimer();
            }
        }

        /// <summary>
        /// Voice-order timeouts collapse the window only while the assistant text panel is showing;
        /// input and ranking panels are left open.
        /// </summary>
        private void VoiceOrderTimeout(Object? sender, EventArgs e)
        {
            if(ActiveMessageType == MessageType.AssistantText)
            {
                // 開始を促すテキストで待機している場合に、一定時間経過した場合はコンパクトモードに戻す
                IsCompactMode = true;
            }
        }

        /// <summary>
        /// Shows the decline message and expands the window, then forwards the event to listeners
        /// with the model's original sender and arguments.
        /// </summary>
        private void PrivacyStatementDeclined(Object? sender, EventArgs e)
        {
            SetAssistantMessage(Resources.MSG_PRIVACY_STATEMENT_DECLINED, true);

            if(PrivacyStatementDeclinedEvent != null)
            {
                PrivacyStatementDeclinedEvent(sender, e);
            }
        }

        /// <summary>
        /// Same steps as ExecuteActivateAssistantTextAsync: show the text panel, expand, activate,
        /// and collapse after the message-length delay.
        /// </summary>
        private void OrderRecognitionStartBlocked(Object? sender, EventArgs e)
        {
            ActiveMessageType = MessageType.AssistantText;
            IsCompactMode = false;
            ActivateWindow();
            StartToCompactTimer(timeout: Settings.Default.MessageToCompactTime);
        }

        /// <summary>
        /// Shared by the user text view and both ranking views. A timeout from any of them
        /// collapses the window, but only while one of those three panels is active.
        /// </summary>
        private void UserInputTimeoutEvent(Object? sender, EventArgs e)
        {
            if (ActiveMessageType == MessageType.UserText ||
                ActiveMessageType == MessageType.AssistantViewRanking ||
                ActiveMessageType == MessageType.AssistantReservationRanking)
            {
                // 入力タイムアウトでコンパクトモードに切り替え
                IsCompactMode = true;
            }
        }

        /// <summary>
        /// While a ranking is shown, hypotheses are ignored. An empty or null hypothesis is only
        /// logged. Any other text switches to the voice panel, which also clears both ranking views
        /// through the ActiveMessageType setter.
        /// </summary>
        private void VoiceHypothesisGenerated(Object? sender, string arg)
        {
            // ランキングビュー再生失敗/予約成功失敗時、オーダー解析に時間がかかる場合があり、
            // 失敗時は表示しないようにする
            // ※ランキングビュー再生成功/予約成功時はなにも聞かない
            // NOTE: 解析失敗、はずれのオーダーが出た場合は再度ランキングを出し直せばよく、その時に音声の　
            //       すりあわせができるので、ランキングメッセージ表示時は仮説を拾ってるメッセージは出さないように
            if(ActiveMessageType == MessageType.AssistantViewRanking || ActiveMessageType == MessageType.AssistantReservationRanking)
            {
                return;
            }

            if (string.IsNullOrEmpty(arg))
            {
                Debug.WriteLine($"{nameof(VoiceHypothesisGenerated)} string is empty or null");
            }
            else
            {
                ActiveMessageType = MessageType.UserVoice;
            }
        }

        /// <summary>
        /// Builds the result text as the program name, a space, then the reservation or selection
        /// suffix; for a reservation of "News" it gives "News " followed by
        /// MSG_RES_RESERVE_PROGRAM. The panel then switches to text, and the result-length compact
        /// timer starts.
        /// </summary>
        private void RankProgramSelectedEvent(Object? sender, SelectRankingEventArgs e)
        {
            AssistantTextMessageViewModel assistantTextVm = this.AssistantTextVM;
            assistantTextVm.UserOrderMessage = string.Empty;

            string postMessage = e.IsReservation ? Resources.MSG_RES_RESERVE_PROGRAM : Resources.MSG_RES_SELECT_PROGRAM;

            assistantTextVm.AssistantMessage = e.ProgramName + " " + postMessage;

            ActiveMessageType = MessageType.AssistantText;
            StartToCompactTimer(timeout: Settings.Default.ResultToCompactTime);
        }

        /// <summary>
        /// Shows the generic failure text and collapses after the result-length delay.
        /// </summary>
        private void RankProgramSelectFailedEvent(Object? sender, EventArgs e)
        {
            AssistantTextMessageViewModel assistantTextVm = this.AssistantTextVM;
            assistantTextVm.UserOrderMessage = string.Empty;
            assistantTextVm.AssistantMessage = Resources.MSG_ERR_CAN_NOT_EXECUTE;

            ActiveMessageType = MessageType.AssistantText;
            StartToCompactTimer(timeout: Settings.Default.ResultToCompactTime);
        }

        private void ModelStateChanged(Object? sender, ModelStateUpdateChangedArg arg)
        {
            // The first executed order ends the tutorial and saves the setting. This runs before
            // the UI update is posted, so IsCompactMode and the input timer stop treating the app
            // as in tutorial from then on.
            if (Settings.Default.IsFirstShow && arg.ExecuteOrder)
            {
                Settings.Default.IsFirstShow = false;
                Settings.Default.Save();
            }

            // UI changes are posted to the dispatcher with InvokeAsync and not awaited, so this
            // handler returns before they run.
            App.Current.Dispatcher.InvokeAsync(() => 
            {
                switch (arg.State)
                {
                    case ModelState.Idle:
                        // When the model becomes Idle after a successful ranking order, the
                        // matching ranking panel is expanded and only that view is marked
                        // activated. Any other executed order shows the text panel and starts the
                        // result timer. Idle without an executed order changes nothing.
                        if (arg.HandledOrderType == Common.OrderType.Ranking && arg.OrderResult == Common.ReturnCode.OK)
                        {
                            ActiveMessageType = MessageType.AssistantViewRanking;
                            IsCompactMode = false;
                            AssistantViewRankingVM.IsActivated = true;
                            AssistantReservationRankingVM.IsActivated = false;
                        }
                        else if (arg.HandledOrderType == Common.OrderType.ReservationRanking && arg.OrderResult == Common.ReturnCode.OK)
                        {
                            ActiveMessageType = MessageType.AssistantReservationRanking;
                            IsCompactMode = false;
                            AssistantViewRankingVM.IsActivated = false;
                            AssistantReservationRankingVM.IsActivated = true;
                        }
                        else if (arg.ExecuteOrder)
                        {
                            ActiveMessageType = MessageType.AssistantText;
                            StartToCompactTimer(timeout: Settings.Default.ResultToCompactTime);
                        }
                        break;
                    case ModelState.WaitingVoiceOrder:
                        // A ranking already on screen stays. Otherwise the text panel is shown
                        // with an empty user order, and the window is activated and expanded.
                        if (ActiveMessageType != MessageType.AssistantViewRanking && ActiveMessageType != MessageType.AssistantReservationRanking)
                        {
                            ActiveMessageType = MessageType.AssistantText;
                            ((AssistantTextMessageViewModel)mMessageViewModels[MessageType.AssistantText]).UserOrderMessage = string.Empty;
                            ActivateWindow();
                            IsCompactMode = false;
                        }
                        break;
                    // These states need no UI change here.
                    case ModelState.WaitingVoiceKeyword:
                        break;
                    case ModelState.AnalyzingOrder:
                        break;
                    case ModelState.ExecutingOrder:
                        break;
                }
            });
        }

        private void NotifyRankingCurrentProgram(object? sender, RankingProgramInfo e)
        {
            // A notification is shown only when the window is visible and compact. In every other
            // case e.ID is handed to NotificationController.RemoveFromNotifiedEvent and nothing is
            // shown.
            if(!IsVisible || !IsCompactMode)
            {
                ModelManager.GetInstance().NotificationController.RemoveFromNotifiedEvent(e.ID);
                return;
            }

            // The single program is shown as a one-item ranking with user input enabled. Only the
            // view ranking view is marked activated, and the window is expanded.
            AssistantViewRankingVM.UpdateRankingInfo(new List<RankingProgramInfo>() { e }, enableUserInput: true);
            ActiveMessageType = MessageType.AssistantViewRanking;
            AssistantViewRankingVM.IsActivated = true;
            AssistantReservationRankingVM.IsActivated = false;
            IsCompactMode = false;
        }

        /// <summary>
        /// Intentionally empty. It stays subscribed so that Initialize and UnInitialize stay
        /// symmetric.
        /// </summary>
        private void NotifyServiceListStateChanged(object? sender, ServiceListState e)
        {
            // リスト状況は結局ランキング結果より反映されるので、UIで表示する必要ない
        }

        private void RequestActivateWindowEvent(Object? sender, EventArgs e)
        {
            // 念の為。基本的にウィンドウはすでにアクティブになってるはず。
            // この関数が呼ばれるのは音声入力開始タイミングであり、入力をするタイミング＝ウィンドウが
            // アクティブになってないと入力できない
            ActivateWindow();
        }

        /// <summary>
        /// Only the first analyzed order opens the help window; later orders do nothing here.
        /// </summary>
        private void NotifyUserOrderAnalyzed(object? sender, OrderAnalyzeResultEventArgs e)
        {
            if(e.IsFirstOrder)
            {
                ShowHelpWindow();
            }
        }
    }
}
