/*
 * Holds the user's typed order box: SendOrderCommand is enabled while the text is non-empty, and
 * running it locks the box, stops the input timer and hands the text to
 * ModelManager.ProcessUserInput, then unlocks and clears the box. A DispatcherTimer using the
 * configured UserTextInputTimeout clears the text and raises UserInputTimeoutEvent when it fires,
 * once per start. ReStartInputTimer resets the countdown and StopInputTimer halts it.
 */
using Ixtevik.Common;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Properties = Ixtevik.XitAssistant.Properties;


namespace Ixtevik.XitAssistant.ViewModel
{
    public class UserTextMessageViewModel : MessageViewModel
    {
        #region Variables
        private string mInputText = string.Empty;
        private string mPlaceholderText = string.Empty;
        private bool mIsInputFixed = false;
        private bool mIsAnalyzingOrder = false;
        private bool mIsExecutingOrder = false;
        /// <summary>
        /// Starts enabled, so the box accepts text as soon as it is shown.
        /// </summary>
        private bool mIsInputEnabled = true;

        private DispatcherTimer mInputTimer;
        /// <summary>
        /// Read from settings once, when the instance is created.
        /// </summary>
        private readonly TimeSpan InputTimeoutTimeSpan = Properties.Settings.Default.UserTextInputTimeout;

        private CancellationTokenSource? mCancellationTokenSource = null;
        public event EventHandler<EventArgs>? UserInputTimeoutEvent;
        #endregion

        #region Properties
        public string InputText
        {
            get
            {
                return mInputText;
            }
            set
            {
                // Only a real change re-queries the command, and the re-query is queued on the
                // application dispatcher so it runs on the UI thread.
                if(SetProperty(ref mInputText, value))
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SendOrderCommand.NotifyCanExecuteChanged();
                    }));
                }
            }
        }

        public string PlaceholderText
        {
            get => mPlaceholderText;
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

        public bool IsExecutingOrder
        {
            get => mIsExecutingOrder;
            set => SetProperty(ref mIsExecutingOrder, value);
        }

        public bool IsInputEnabled
        {
            get => mIsInputEnabled;
            set => SetProperty(ref mIsInputEnabled, value);
        }
        #endregion

        public UserTextMessageViewModel() : base(MessageType.UserText)
        {
            mPlaceholderText = Properties.Resources.TEXT_PLACEHOLDER_SEND_ORDER;
            mInputTimer = new DispatcherTimer();
            mInputTimer.Interval = InputTimeoutTimeSpan;
            mInputTimer.Tick += new EventHandler(InputTimerTick);

            SendOrderCommand = new AsyncRelayCommand(ExecuteSendOrderAsync, CanExecuteSendOrderCommand);

            ModelManager.GetInstance().ModelStateChanged += ModelStateChanged;
        }

        private void InputTimerTick(object? sender, EventArgs e)
        {
            // Stopping here makes the timer one-shot.
            mInputTimer.Stop();

            InputText = string.Empty;

            if (UserInputTimeoutEvent != null)
            {
                UserInputTimeoutEvent(this, e);
            }
        }

        /// <summary>
        /// Does nothing; the subscription is kept so Dispose has a matching removal.
        /// </summary>
        private void ModelStateChanged(object? sender, ModelStateUpdateChangedArg e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            ModelManager.GetInstance().ModelStateChanged -= ModelStateChanged;

            base.Dispose(disposing);
        }

        #region Command
        public AsyncRelayCommand SendOrderCommand { get; }

        public bool CanExecuteSendOrderCommand()
        {
            return string.IsNullOrEmpty(InputText) == false;
        }
        
        private async Task ExecuteSendOrderAsync()
        {
            IsInputEnabled = false;
            IsInputFixed = true;
            StopInputTimer();

            try
            {
                // InputText is read when the call starts; the box is already locked at that point.
                await ModelManager.GetInstance().ProcessUserInput(InputText);
            }
            finally
            {
                // Input is unlocked even when ProcessUserInput throws.
                IsInputEnabled = true;
                // Clearing the text also disables SendOrderCommand until new text is typed.
                InputText = string.Empty;
                IsInputFixed = false;
            }
        }
        #endregion

        #region Method
        /// <summary>
        /// Stopping first resets the countdown to the full timeout.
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

        #endregion
    }
}
