/*
 * Mirrors speech recognition into a user bubble: hypotheses show as partial text, a final result
 * shows as completed text, and a return to Idle or WaitingKeyword empties it. The constructor
 * subscribes to the recognizer and to ModelStateChanged, and Dispose removes every one of those
 * subscriptions, so an instance keeps receiving recognizer events until it is disposed.
 * IsAnalyzingOrder and IsExecutingOrder are only stored here and are set from outside.
 */
using System.Threading;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model;
using System.Windows;
using Ixtevik.XitAssistant.Properties;
using System.Windows.Controls;

namespace Ixtevik.XitAssistant.ViewModel
{
    public class UserVoiceMessageViewModel : MessageViewModel
    {
        #region Variables

        private string userMessageText = string.Empty;

        private bool mIsInputCompleted = false;
        private bool mIsAnalyzingOrder = false;
        private bool mIsExecutingOrder = false;

        private CancellationTokenSource? mCancellationTokenSource = null;
        #endregion

        #region Properties
        public string UserMessageText
        {
            get { return userMessageText; }
            set { SetProperty(ref userMessageText, value); }
        }

        public bool IsInputCompleted
        {
            get => mIsInputCompleted;
            set => SetProperty(ref mIsInputCompleted, value);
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
        #endregion

        public UserVoiceMessageViewModel() : base(MessageType.UserVoice)
        {
            ModelManager.GetInstance().ModelStateChanged += ModelStateChanged;

            var speechRecognition = ModelManager.GetInstance().SpeechRecognizerController;
            speechRecognition.SpeechRecognizeStateChangedEvent += SpeechRecognizerControllerSpeechRecognizeStateChangedEvent;
            speechRecognition.HypothesisGeneratedEvent += SpeechRecognizerControllerHypothesisGeneratedEvent;
            speechRecognition.ResultGenerated += SpeechRecognizerControllerResultGenerated;
        }

        /// <summary>
        /// Does nothing; kept so Dispose has a matching removal.
        /// </summary>
        private void ModelStateChanged(object? sender, ModelStateUpdateChangedArg e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            ModelManager.GetInstance().ModelStateChanged -= ModelStateChanged;

            var speechRecognition = ModelManager.GetInstance().SpeechRecognizerController;
            speechRecognition.HypothesisGeneratedEvent -= SpeechRecognizerControllerHypothesisGeneratedEvent;
            speechRecognition.ResultGenerated -= SpeechRecognizerControllerResultGenerated;
            speechRecognition.SpeechRecognizeStateChangedEvent -= SpeechRecognizerControllerSpeechRecognizeStateChangedEvent;

            base.Dispose(disposing);
        }

        private void SpeechRecognizerControllerSpeechRecognizeStateChangedEvent(object? sender, SpeechRecognizeState state)
        {
            // Returning to Idle or WaitingKeyword ends the utterance, so the bubble is emptied
            // and marked incomplete.
            if (state == SpeechRecognizeState.Idle || state == SpeechRecognizeState.WaitingKeyword)
            {
                UserMessageText = string.Empty;
                IsInputCompleted = false;
            }
        }

        private void SpeechRecognizerControllerHypothesisGeneratedEvent(object? sender, string str)
        {
            // Each hypothesis marks the text partial again, so a new utterance after a result
            // shows as incomplete.
            IsInputCompleted = false;
            UserMessageText = str;
        }

        private async void SpeechRecognizerControllerResultGenerated(object? sender, string str)
        {
            // The final result replaces the hypothesis and marks the bubble complete.
            UserMessageText = str;
            IsInputCompleted = true;
        }
    }
}
