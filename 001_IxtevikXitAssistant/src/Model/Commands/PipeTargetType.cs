/*
 * Selects which pipe Command<T>.PipeName returns; CollaborationApp, the zero value, is the
 * default.
 */
namespace Ixtevik.XitAssistant.Model.Commands
{
    /// <summary>
    /// コマンドの送信先
    /// </summary>
    public enum PipeTargetType
    {
        CollaborationApp = 0,
        CollaborationService = 1,
    }
}
