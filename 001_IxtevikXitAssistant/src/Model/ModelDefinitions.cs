/*
 * Defines state enumerations for order interpretation, the model's overall phase, service list
 * acquisition and speech recognition.
 */
namespace Ixtevik.XitAssistant.Model
{
    /// <summary>
    /// 命令の解釈状態
    /// </summary>
    public enum InterpretOrderState
    {
        Idle = 0,
        Interpreting = 1,
        AnalysisCanceled = 2,
    }

    /// <summary>
    /// モデルの状態
    /// </summary>
    public enum ModelState
    {
        StartingUp = 0,
        Idle = 1,
        WaitingVoiceKeyword = 2,
        WaitingVoiceOrder = 3,
        AnalyzingOrder = 4,
        ExecutingOrder = 5,
    }

    /// <summary>
    /// サービスリストの取得状態
    /// </summary>
    public enum ServiceListState
    {
        /// <summary>
        /// NotAcquired, the zero value, is the default before any attempt; the other states tell a
        /// timeout apart from other failures and from an empty result.
        /// </summary>
        NotAcquired = 0,
        AcquisitionTimedOut = 1,
        AcquisitionFailed = 2,
        NoServices = 3,
        Available = 4,
    }

    /// <summary>
    /// 音声認識の状態
    /// </summary>
    public enum SpeechRecognizeState
    {
        Idle = 0,
        WaitingKeyword = 1,
        WaitingOrder = 2,
    }
}
