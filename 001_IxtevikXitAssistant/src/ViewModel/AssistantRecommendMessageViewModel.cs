/*
 * Drives one assistant message that lists up to three ranked programs, for preview or for
 * reservation depending on the MessageType given to the constructor, and then waits for the user
 * to pick one or give an order by text or voice. Rankings arrive through the ModelManager's
 * GetRankingEvent and are kept only when their RankingType matches this message. UpdateRankingInfo
 * then fills RankMsgs and, after a configured delay, enables input, starts the ten-second input
 * timer and starts voice recognition. A pick by index, from RankSelectCommand or from the model's
 * NotifyRecommendContentSelected, either previews the channel or adds a reservation. A typed or
 * recognized order goes through SendOrderAsync with the shown entries, and EndVoiceInput undoes
 * what StartVoiceInput sets up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixtevik.XitAssistant.Model;
using Ixtevik.XitAssistant.Common;
using System.Windows;
using Ixtevik.XitAssistant.Properties;
using System.Windows.Threading;
using Ixtevik.Common;
using CommunityToolkit.Mvvm.Input;

namespace Ixtevik.XitAssistant.ViewModel
{
    public class AssistantRecommendMessageViewModel : MessageViewModel
    {
        #region variable
        /// <summary>
        /// Full list from the last ranking update, which may hold more than MAX_MESSAGES entries;
        /// only the first three are shown, selectable and passed on with an order.
        /// </summary>
        private List<RankingProgramInfo> mRankingProgramInfo = new List<RankingProgramInfo>();
        private string mUserOrderMessage = string.Empty;
        private string mInputText = string.Empty;
        private bool mIsInputFixed = false;
        private bool mIsAnalyzingOrder = false;
        private bool mIsInputEnabled = false;
        /// <summary>
        /// One-shot timer: InputTimerTick stops it, so it fires once per start.
        /// </summary>
        private DispatcherTimer mInputTimer;
        private readonly TimeSpan InputTimeoutTimeSpan = new TimeSpan(0, 0, 10);
        private string mUserVoiceText = string.Empty;
        private bool mIsInputCompleted = false;

        /// <summary>
        /// Shared by the delayed input task in UpdateRankingInfo and by CancelShowUserInputTimer;
        /// null means no pending delay. A second UpdateRankingInfo call reuses the same source, so
        /// one cancel stops both delays.
        /// </summary>
        private CancellationTokenSource? mCancellationTokenSource = null;
        /// <summary>
        /// Becomes true only after StartOrderRecognition has completed; EndVoiceInput checks it
        /// before stopping recognition.
        /// </summary>
        private bool VoiceInputStarted { get; set; } = false;

        /// <summary>
        /// Caps the shown ranks and sizes RankMsgs; Rank1Msg to Rank3Msg read slots 0 to 2.
        /// </summary>
        private const int MAX_MESSAGES = 3;
        public event EventHandler<SelectRankingEventArgs>? ProgramSelectedEvent;
        public event EventHandler SelectFailedEvent;
        public event EventHandler<EventArgs>? UserInputTimeoutEvent;
        #endregion

        #region Properties
        public string UserOrderMessage
        {
            get
            {
                return mUserOrderMessage;
            }
            set
            {
                SetProperty(ref mUserOrderMessage, value);
            }
        }

        public string ConstMsg { get; }
        public string[] RankMsgs { get; } = new string[MAX_MESSAGES];

        public string Rank1Msg
        {
            get
            {
                return RankMsgs[0];
            }
        }
        public string Rank2Msg
        {
            get
            {
                return RankMsgs[1];
            }
        }
        public string Rank3Msg
        {
            get
            {
                return RankMsgs[2];
            }
        }

        public string InputText
        {
            get
            {
                return mInputText;
            }
            set
            {
                // SetProperty returns true only on a real change; the re-query of SendOrderCommand
                // is queued on the application dispatcher so it runs on the UI thread whichever
                // thread set the text.
                if (SetProperty(ref mInputText, value))
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SendOrderCommand.NotifyCanExecuteChanged();
                    }));
                }
            }
        }

        public bool IsInputFixed
        {
            get => mIsInputFixed;
            set => SetProperty(ref mIsInputFixed, value);
        }

        public bool IsAnalyzingOrder
        {
            get => mIsAnalyzingOrder;
            set => SetProperty(ref mIsAnalyzingOrder, value);
        }

        public bool IsInputEnabled
        {
            get => mIsInputEnabled;
            set => SetProperty(ref mIsInputEnabled, value);
        }

        /// <summary>
        /// ExecuteRankSelectCommand ignores every pick while this is false, and ClearInfo sets it
        /// back to false.
        /// </summary>
        public bool IsActivated { get; set; } = false;

        public string UserVoiceText
        {
            get
            {
                return mUserVoiceText;
            }
            set
            {
                SetProperty(ref mUserVoiceText, value);
            }
        }
        public bool IsInputCompleted
        {
            get
            {
                return mIsInputCompleted;
            }
            set
            {
                SetProperty(ref mIsInputCompleted, value);
            }
        }

        #endregion
        /// <summary>
        /// Only the two ranking message types are accepted; any other type throws before the timer,
        /// commands or subscriptions are created.
        /// </summary>
        public AssistantRecommendMessageViewModel(MessageType type) : base(type)
        {
            if (type == MessageType.AssistantViewRanking)
            {
                ConstMsg = Properties.Resources.MSG_PREVIEW_RECOMMEND;
            }
            else if (type == MessageType.AssistantReservationRanking)
            {
                ConstMsg = Properties.Resources.MSG_RESERVE_RECOMMEND;
            }
            else
            {
                throw new ArgumentException("type is wrong");
            }

            mInputTimer = new DispatcherTimer();
            mInputTimer.Interval = InputTimeoutTimeSpan;
            mInputTimer.Tick += new EventHandler(InputTimerTick);

            SendOrderCommand = new AsyncRelayCommand(ExecuteSendOrderAsync, CanExecuteSendOrderCommand);
            RankSelectCommand = new AsyncRelayCommand<string>(ExecuteRankSelectCommand, CanExecuteRankSelectCommand);

            ModelManager.GetInstance().GetRankingEvent += GetRankingEvent;
            ModelManager.GetInstance().NotifyUserOrderAnalyzed += NotifyUserOrderAnalyzed;
            ModelManager.GetInstance().NotifyRecommendContentSelected += RecommendContentSelected;
        }

        private void GetRankingEvent(object? sender, GetRankingEventArgs args)
        {
            // A preview message takes only Preview rankings and a reservation message only
            // Reservation ones, so instances of both types can listen to the same singleton event.
            if (
                (MessageType == MessageType.AssistantViewRanking && args.RankingType == RankingType.Preview)
                || (MessageType == MessageType.AssistantReservationRanking && args.RankingType == RankingType.Reservation)
                )
            {
                UpdateRankingInfo(args.ProgramInfos);
                // Re-queries the rank buttons so indexes past the new list become disabled.
                RankSelectCommand.NotifyCanExecuteChanged();
            }
        }

        private void NotifyUserOrderAnalyzed(object? sender, OrderAnalyzeResultEventArgs args)
        {
            UserOrderMessage = args.UserOrderText;
        }

        /// <summary>
        /// A null index is ignored; any other value goes through the same activation and range
        /// checks as a button press.
        /// </summary>
        private async void RecommendContentSelected(object? sender, string indexStr)
        {
            if (indexStr != null)
            {
                await ExecuteRankSelectCommand(indexStr);
            }
        }

        #region Command
        public AsyncRelayCommand<string> RankSelectCommand { get; }

        /// <summary>
        /// Enables a rank button only for a number below the list size: with 2 programs "1" is
        /// allowed, "5" and "x" are not. Negative numbers are not rejected here, but
        /// ExecuteRankSelectCommand refuses them.
        /// </summary>
        public bool CanExecuteRankSelectCommand(string rankIndexStr)
        {
            int index = 0;
            if (!int.TryParse(rankIndexStr, out index))
            {
                return false;
            }
            if (index >= mRankingProgramInfo.Count)
            {
                return false;
            }
            return true;
        }

        private async Task ExecuteRankSelectCommand(string rankIndexStr)
        {
            // Returns before any check, so an inactive message raises neither SelectFailedEvent
            // nor ProgramSelectedEvent.
            if (!IsActivated)
            {
                return;
            }

            int index = 0;
            // With 5 programs, "3" fails because only indexes 0 to 2 are shown; "-1" and "x" fail
            // as well, and each failure raises SelectFailedEvent.
            if (!int.TryParse(rankIndexStr, out index)
                || index >= mRankingProgramInfo.Count
                || index >= MAX_MESSAGES
                || index < 0)
            {
                if (SelectFailedEvent != null)
                {
                    SelectFailedEvent(this, new EventArgs());
                }
                return;
            }

            // Listeners learn the program name and whether this is a reservation before the
            // controller acts.
            if (ProgramSelectedEvent != null)
            {
                var rankingInfo = mRankingProgramInfo[index];
                ProgramSelectedEvent.Invoke(this, new SelectRankingEventArgs()
                {
                    ProgramName = rankingInfo.ProgramName,
                    IsReservation = MessageType == MessageType.AssistantReservationRanking,
                });
            }

            var selectRankingInfo = mRankingProgramInfo[index];
            var order = string.Empty;
            if (MessageType == MessageType.AssistantViewRanking)
            {
                // The preview order is "Preview", the name GetEnumToName gives for the broadcast
                // type, and the service id, separated by spaces.
                order = $"Preview {selectRankingInfo.BroadcastType.GetEnumToName()} {selectRankingInfo.ServiceId}";
                ModelManager.GetInstance().XitController.Preview(order);
            }
            else if (MessageType == MessageType.AssistantReservationRanking)
            {
                // A reservation is identified by broadcast type, service id and event id; the
                // reservation list window is shown after it is added.
                var reservationInfo = new ReservationInfo()
                {
                    BroadcastType = selectRankingInfo.BroadcastType,
                    ServiceID = selectRankingInfo.ServiceId,
                    EventID = selectRankingInfo.EventId,
                };
                var ctrl = ModelManager.GetInstance().XitController;
                ctrl.AddReservation(reservationInfo);
                ctrl.ShowWindow(WindowType.ReservationList);
            }
        }
        #endregion

        #region Command
        public AsyncRelayCommand SendOrderCommand { get; }
        /// <summary>
        /// Any non-empty text enables sending; a single space counts.
        /// </summary>
        public bool CanExecuteSendOrderCommand()
        {
            return string.IsNullOrEmpty(InputText) == false;
        }

        private async Task ExecuteSendOrderAsync()
        {
            await SendOrderAsync(InputText);
        }
        #endregion
        /// <summary>
        /// Shared by the typed send and by a final voice result: input is locked and the timer
        /// stopped while ModelManager handles the order, then input is reopened with an empty box.
        /// </summary>
        private async Task SendOrderAsync(string order)
        {
            IsInputEnabled = false;
            IsInputFixed = true;
            StopInputTimer();
            
            // Only the shown entries are passed on; e.g. 5 programs give 3 shown, 2 programs give
            // 2 shown.
            int shownCount = Math.Min(mRankingProgramInfo.Count, MAX_MESSAGES);
            var shownRankingProgramInfos = mRankingProgramInfo.GetRange(0, shownCount);
            await ModelManager.GetInstance().ProcessUserInputToRecommend(order, shownRankingProgramInfos);

            IsInputEnabled = true;
            InputText = string.Empty;
            IsInputFixed = false;
        }

        public void UpdateRankingInfo(IEnumerable<RankingProgramInfo> rankingProgramInfos, bool enableUserInput = true)
        {
            mRankingProgramInfo.Clear();
            
            // ToList makes a new list, so later changes to the caller's sequence do not reach this
            // message.
            mRankingProgramInfo = rankingProgramInfos.ToList();
            // All three slots are cleared first so a shorter list leaves blanks: 2 programs fill
            // slots 0 and 1 and leave slot 2 empty.
            for (int i = 0; i < MAX_MESSAGES; i++)
            {
                RankMsgs[i] = String.Empty;
            }
            for (int i = 0; i < mRankingProgramInfo.Count && i < MAX_MESSAGES; i++)
            {
                RankMsgs[i] = "・" + GetRankingProgramString(mRankingProgramInfo[i]);
            }

            // With enableUserInput false, only the ranks are shown; no timer, input or voice
            // recognition is started.
            if (enableUserInput)
            {
                if (mCancellationTokenSource == null)
                {
                    mCancellationTokenSource = new CancellationTokenSource();
                }
                var token = mCancellationTokenSource.Token;

                // The token goes to Task.Run and to Task.Delay: a cancel before the task starts
                // keeps it from running, and a cancel during the delay returns without enabling
                // input, starting the timer or starting voice input.
                Task.Run(async () =>
                {
                    RequestActivateWindow();
                    try
                    {
                        await Task.Delay(Settings.Default.RecommendInputDelay, token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    IsInputEnabled = true;
                    ReStartInputTimer();
                    UserOrderMessage = string.Empty;
                    RequestActivateWindow();

                    StartVoiceInput();
                }, token);
            }
        }

        /// <summary>
        /// Cancels any pending delayed input start and drops the source, so the next
        /// UpdateRankingInfo creates a fresh one; a second call does nothing.
        /// </summary>
        public void CancelShowUserInputTimer()
        {
            if (mCancellationTokenSource != null)
            {
                mCancellationTokenSource.Cancel();
                mCancellationTokenSource.Dispose();
                mCancellationTokenSource = null;
            }
        }

        private string GetRankingProgramString(RankingProgramInfo rankingProgramInfo)
        {
            if (rankingProgramInfo == null)
            {
                throw new ArgumentNullException(nameof(rankingProgramInfo));
            }

            // Joins service name and program name with an ideographic space (U+3000);
            // UpdateRankingInfo prefixes the result with "・".
            return rankingProgramInfo.ServiceName + "\u3000" + rankingProgramInfo.ProgramName;
        }

        /// <summary>
        /// Stopping first resets the countdown, so each call gives the full interval again.
        /// </summary>
        public void ReStartInputTimer()
        {
            if (mInputTimer.IsEnabled)
            {
                mInputTimer.Stop();
            }

            mInputTimer.Start();
        }

        public void StopInputTimer()
        {
            if (mInputTimer.IsEnabled)
            {
                mInputTimer.Stop();
            }
        }

        /// <summary>
        /// Resets the shown texts and input flags only; the ranking list, timer, voice
        /// subscriptions and cancellation source are left as they are, and picks are blocked
        /// through IsActivated.
        /// </summary>
        public void ClearInfo()
        {
            UserOrderMessage = string.Empty;
            for (int i = 0; i < MAX_MESSAGES; i++)
            {
                RankMsgs[i] = String.Empty;
            }
            InputText = string.Empty;
            UserVoiceText = string.Empty;
            IsInputFixed = false;
            IsAnalyzingOrder = false;
            IsInputEnabled = false;
            IsActivated = false;
        }

        #region 音声認識関連
        /// <summary>
        /// Does nothing when the microphone is disabled. Handlers are attached before recognition
        /// starts, and normal voice orders are paused only after StartOrderRecognition completes.
        /// </summary>
        public async void StartVoiceInput()
        {
            var mng = ModelManager.GetInstance();

            // マイク使用不可の場合は音声入力を行わない
            if (mng.SettingController.IsMicEnabled == false)
            {
                return;
            }

            // 意図を推定する音声認識を開始する
            var speechRecognition = ModelManager.GetInstance().SpeechRecognizerController;
            speechRecognition.SpeechRecognizeStateChangedEvent += SpeechRecognizerControllerSpeechRecognizeStateChangedEvent;
            speechRecognition.HypothesisGeneratedEvent += SpeechRecognizerControllerHypothesisGeneratedEvent;
            speechRecognition.ResultGenerated += SpeechRecognizerControllerResultGenerated;

            await speechRecognition.StartOrderRecognition();
            VoiceInputStarted = true;

            mng.PauseNormalVoiceOrder = true;
        }

        /// <summary>
        /// Always resumes normal voice orders and detaches the handlers; recognition is stopped,
        /// and keyword waiting resumed, only if it was started here and stopVoiceOrder is true.
        /// </summary>
        public async void EndVoiceInput(bool stopVoiceOrder = true)
        {
            ModelManager.GetInstance().PauseNormalVoiceOrder = false;

            var speechRecognition = ModelManager.GetInstance().SpeechRecognizerController;
            speechRecognition.SpeechRecognizeStateChangedEvent -= SpeechRecognizerControllerSpeechRecognizeStateChangedEvent;
            speechRecognition.HypothesisGeneratedEvent -= SpeechRecognizerControllerHypothesisGeneratedEvent;
            speechRecognition.ResultGenerated -= SpeechRecognizerControllerResultGenerated;

            if (VoiceInputStarted == true && stopVoiceOrder == true)
            {
                await speechRecognition.StopOrderRecognitionAndStartWaitingKeyword();
            }
            VoiceInputStarted = false;
        }

        /// <summary>
        /// Clears the typed text and tells listeners the input window has expired.
        /// </summary>
        private void InputTimerTick(object? sender, EventArgs e)
        {
            mInputTimer.Stop();
            InputText = string.Empty;

            if (UserInputTimeoutEvent != null )
            {
                UserInputTimeoutEvent(this, e);
            }
        }

        /// <summary>
        /// A final result is shown as completed and then sent as an order together with the shown
        /// ranking.
        /// </summary>
        private async void SpeechRecognizerControllerResultGenerated(object? sender, string str)
        {
            UserVoiceText = str;
            IsInputCompleted = true;

            await SendOrderAsync(str);
        }

        private void SpeechRecognizerControllerHypothesisGeneratedEvent(object? sender, string str)
        {
            UserVoiceText = str;
        }

        private void SpeechRecognizerControllerSpeechRecognizeStateChangedEvent(object? sender, SpeechRecognizeState state)
        {
            // Returning to Idle or WaitingKeyword ends the utterance, so the voice text is emptied
            // and marked incomplete.
            if (state == SpeechRecognizeState.Idle || state == SpeechRecognizeState.WaitingKeyword)
            {
                UserVoiceText = String.Empty;
                IsInputCompleted = false;
            }
        }
        #endregion
    }
}
