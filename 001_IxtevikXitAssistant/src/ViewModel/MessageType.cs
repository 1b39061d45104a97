/*
 * Distinguishes assistant messages from user messages, and among them plain text, ranking views
 * and voice input.
 */
namespace Ixtevik.XitAssistant.ViewModel
{
    /// <summary>
    /// メッセージの種類
    /// </summary>
    public enum MessageType
    {
        AssistantText = 0,
        AssistantViewRanking = 1,
        AssistantReservationRanking = 2,
        UserText = 3,
        UserVoice = 4,
    }
}
