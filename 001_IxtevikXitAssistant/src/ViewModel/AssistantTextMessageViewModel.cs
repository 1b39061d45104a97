/*
 * Keeps the assistant's text bubble: a status line derived from the model state and service list
 * state, and the user's last order with the assistant's reply. Each state event reads the other
 * state from the ModelManager singleton, so UpdateAssistantMessage always gets both current
 * values. An analyzed order sets the order text and a reply from GetMessageFromOrder, with a
 * follow-up line added after the first order. Dispose removes the three subscriptions the
 * constructor makes.
 */
using Ixtevik.XitAssistant.Model;
using Ixtevik.Common;
using System;
using System.Windows;

namespace Ixtevik.XitAssistant.ViewModel
{
    public class AssistantTextMessageViewModel : MessageViewModel
    {
        #region Variables
        private string mAssistantMessage = string.Empty;
        private string mUserOrderMessage = string.Empty;
        #endregion

        #region Properties
        public string AssistantMessage
        {
            get
            {
                return mAssistantMessage;
            }
            set
            {
                SetProperty(ref mAssistantMessage, value);
            }
        }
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
        #endregion

        /// <summary>
        /// Starts with the waiting text before any state event has arrived.
        /// </summary>
        public AssistantTextMessageViewModel() : base(MessageType.AssistantText)
        {
            AssistantMessage = Properties.Resources.MSG_WAITING_INITIALIZE;

            ModelManager.GetInstance().ModelStateChanged += ModelStateChanged;
            ModelManager.GetInstance().NotifyServiceListStateChanged += ServiceListStateChanged;
            ModelManager.GetInstance().NotifyUserOrderAnalyzed += NotifyUserOrderAnalyzed;
        }

        private void ModelStateChanged(object? sender, ModelStateUpdateChangedArg arg)
        {
            var modelState = arg.State;
            var serviceListState = ModelManager.GetInstance().ServiceListState;

            UpdateAssistantMessage(modelState, serviceListState);
        }

        private void ServiceListStateChanged(object? sender, ServiceListState arg)
        {
            var modelState = ModelManager.GetInstance().ModelState;
            var serviceListState = arg;

            UpdateAssistantMessage(modelState, serviceListState);
        }

        /// <summary>
        /// Idle and keyword waiting show service-list problems first; Available shows the first-show
        /// text, or clears a startup or service-list message and leaves a reply unchanged.
        /// </summary>
        private void UpdateAssistantMessage(ModelState modelState, ServiceListState serviceListState)
        {
            switch (modelState)
            {
                case ModelState.StartingUp:
                    AssistantMessage = Properties.Resources.MSG_WAITING_INITIALIZE;
                    break;
                // Idle and keyword waiting leave the text to the service list state.
                case ModelState.Idle:
                case ModelState.WaitingVoiceKeyword:
                    {
                        switch (serviceListState)
                        {
                            case ServiceListState.NotAcquired:
                                AssistantMessage = Properties.Resources.MSG_WAITING_INITIALIZE;
                                break;
                            case ServiceListState.AcquisitionTimedOut:
                                AssistantMessage = Properties.Resources.MSG_ERR_NO_XIT;
                                break;
                            case ServiceListState.AcquisitionFailed:
                                AssistantMessage = Properties.Resources.MSG_ERR_GET_SERVICE_LIST_FAILED;
                                break;
                            case ServiceListState.NoServices:
                                AssistantMessage = Properties.Resources.MSG_ERR_SERVICE_LIST_EMPTY;
                                break;
                            case ServiceListState.Available:
                                if (Properties.Settings.Default.IsFirstShow)
                                {
                                    AssistantMessage = Properties.Resources.MSG_FIRST_INFO;
                                }
                                else if (AssistantMessage == Properties.Resources.MSG_WAITING_INITIALIZE
                                    || AssistantMessage == Properties.Resources.MSG_ERR_NO_XIT
                                    || AssistantMessage == Properties.Resources.MSG_ERR_GET_SERVICE_LIST_FAILED
                                    || AssistantMessage == Properties.Resources.MSG_ERR_SERVICE_LIST_EMPTY)
                                {
                                    AssistantMessage = string.Empty;
                                }
                                break;
                            // Any other service list state clears the text.
                            default:
                                AssistantMessage = string.Empty;
                                break;
                        }
                    }
                    break;
                case ModelState.WaitingVoiceOrder:
                    {
                        AssistantMessage = Properties.Resources.MSG_WAITING_VOICE_INPUT;
                    }
                    break;
                // Analyzing and executing keep whatever is shown; any ModelState not listed also
                // leaves the text as is, since this switch has no default.
                case ModelState.AnalyzingOrder:
                case ModelState.ExecutingOrder:
                    break;
            }
        }

        private void NotifyUserOrderAnalyzed(object? sender, OrderAnalyzeResultEventArgs arg)
        {
            UserOrderMessage = arg.UserOrderText;

            string msg = GetMessageFromOrder(arg.AnalyzedOrder);
            // For the first order the reply gets an empty line and then MSG_AFTER_FIRST_ORDER.
            if (arg.IsFirstOrder)
            {
                msg += Environment.NewLine + Environment.NewLine + Properties.Resources.MSG_AFTER_FIRST_ORDER;
            }
            AssistantMessage = msg;
        }

        protected override void Dispose(bool disposing)
        {
            ModelManager.GetInstance().ModelStateChanged -= ModelStateChanged;
            ModelManager.GetInstance().NotifyServiceListStateChanged -= ServiceListStateChanged;
            ModelManager.GetInstance().NotifyUserOrderAnalyzed -= NotifyUserOrderAnalyzed;

            base.Dispose(disposing);
        }
    }   
}
