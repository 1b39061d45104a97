/*
 * Carries out assistant orders in two ways. Window and preview orders start an external launcher
 * with a text argument, while data and recording orders go through pipe commands. The constructor
 * reads the launcher path once from the registry; if it is missing, launcher orders are skipped
 * without notice. The async queries run the blocking Execute on the thread pool, while the
 * recording methods call it on the caller's thread.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model.Commands;

namespace Ixtevik.XitAssistant.Model
{
    public class XitController
    {
        #region 定数

        private string REG_XIT = @"SOFTWARE\Ixtevik\StationTV_X";

        private string REG_APP_PATH = "AppPath";
        private string REG_LAUNCHER_NAME = "STVLauncherName"; // STVLauncher.exe

        private string LAUNCHER_ARG_PREVIEW = "Preview {0} {1}";
        private string LAUNCHER_ARG_STANDBY = "Standby";
        private string LAUNCHER_ARG_RECLIST = "RecList";
        private string LAUNCHER_ARG_RSVLIST = "RsvList";
        private string LAUNCHER_ARG_EPG = "EPG";

        #endregion

        #region メンバ変数

        private string mLauncherPath = string.Empty;

        #endregion

        #region 初期化処理

        public XitController()
        {
            // レジストリから起動アプリパスを取得
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_XIT);
            if (key != null) {
                var path = key.GetValue(REG_APP_PATH) as string;
                var name = key.GetValue(REG_LAUNCHER_NAME) as string;
                if(!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(name)) {
                    // E.g. AppPath "D:\Tv" and name "Launch.exe" give "D:\Tv\Launch.exe"; if the
                    // key or either value is missing or empty, the path stays empty and ShowWindow
                    // and Preview do nothing.
                    mLauncherPath = path + @"\" + name;
                }
            }
        }

        public void Initialize()
        {
        }

        public void UnInitialize()
        {
        }

        #endregion

        #region 公開メソッド

        public async Task<(List<ServiceInfo> serviceList, ReturnCode code)> GetSelectableServicesAsync()
            => await GetSelectableServicesAsync(BroadcastType.None);

        public async Task<(List<ServiceInfo> serviceList, ReturnCode code)> GetSelectableServicesAsync(
            BroadcastType broadcastTypes)
        {
            List<ServiceInfo> serviceList = null;
            // Starts as Failed, so any status other than OK or RequestTimeout, or OK with no
            // parsed reply, reports Failed with a null list.
            ReturnCode ret = ReturnCode.Failed;
            // Execute can block for up to the 240-second timeout per wait, so it runs on the
            // thread pool and the awaiting caller is not blocked.
            await Task.Run(() => {
                // チャンネル情報の取得コマンドを実行
                CommandGetChannelInfoList cmd = new CommandGetChannelInfoList(broadcastTypes);
                System.Net.HttpStatusCode status = cmd.Execute();

                if (status == System.Net.HttpStatusCode.OK) {
                    if (cmd.CommandResponse != null) {
                        // Starts empty, so a reply without channel records still yields an empty
                        // list rather than null.
                        serviceList = new List<ServiceInfo>();

                        cmd.CommandResponse.GetServiceList(ref serviceList);
                        ret = ReturnCode.OK;
                    }
                }
                else if (status == System.Net.HttpStatusCode.RequestTimeout) {
                    ret = ReturnCode.Timeout;
                }
            });

            return (serviceList, ret);
        }

        /// <summary>
        /// プレビュー中の番組情報を取得する
        /// </summary>
        /// <returns></returns>
        public async Task<ProgramInfo> GetPreviewProgramInfoAsync()
        {
            ProgramInfo programInfo = null;
            await Task.Run(() =>
            {
                // 番組情報の取得コマンドを実行
                CommandGetProgramInfo cmd = new CommandGetProgramInfo();
                // Returns null when the command fails, times out or the reply has no programme;
                // parse errors in ModelProgramInfo propagate as exceptions through the await.
                if (cmd.Execute() == System.Net.HttpStatusCode.OK && cmd.CommandResponse != null) {
                    programInfo = cmd.CommandResponse.ModelProgramInfo;
                }
            });

            return programInfo;
        }

        public void ExecuteOrder(string order)
        {
            // Exact order names open windows or control recording; any other text containing
            // "Preview" goes whole to the launcher, e.g. "Preview BS 101". A null order reaches
            // the default branch and throws at Contains.
            switch (order) {
            case @"RsvList":
                ShowWindow(WindowType.ReservationList);
                break;
            case @"EPG":
                ShowWindow(WindowType.EPG);
                break;
            case @"RecList":
                ShowWindow(WindowType.RecordList);
                break;
            case @"Standby":
                ShowWindow(WindowType.Standby);
                break;
            case @"StartDirectRec":
                StartDirectRec();
                break;
            case @"StopRec":
                StopRec();
                break;
            default:
                if (order.Contains("Preview")) {
                    Preview(order);
                }
                break;
            }
        }

        public void ShowWindow(WindowType type)
        {
            if (string.IsNullOrEmpty(mLauncherPath)) {
                return;
            }

            string order = string.Empty;
            switch (type)
            {
                case WindowType.EPG:
                    order = LAUNCHER_ARG_EPG;
                    break;
                case WindowType.RecordList:
                    order = LAUNCHER_ARG_RECLIST;
                    break;
                case WindowType.ReservationList:
                    order = LAUNCHER_ARG_RSVLIST;
                    break;
                case WindowType.Standby:
                    order = LAUNCHER_ARG_STANDBY;
                    break;
                case WindowType.Preview: // Previewは専用のメソッドで処理する
                default:
                    break;
            }

            // Preview and unknown values leave the argument empty, so no process starts; otherwise
            // the launcher is started without waiting for it.
            if (!string.IsNullOrEmpty(order)) {
                System.Diagnostics.ProcessStartInfo pInfo = new System.Diagnostics.ProcessStartInfo(mLauncherPath, order);
                System.Diagnostics.Process.Start(pInfo);
            }
        }

        public void Preview(string order)
        {
            // The full order string, prefix included, becomes the launcher's argument line.
            if (!order.Contains("Preview")) {
                return;
            }

            if (string.IsNullOrEmpty(mLauncherPath)) {
                return;
            }

            System.Diagnostics.ProcessStartInfo pInfo = new System.Diagnostics.ProcessStartInfo(mLauncherPath, order);
            System.Diagnostics.Process.Start(pInfo);
        }

        public void Preview(BroadcastType broadcastType, uint serviceId)
        {
            // Uses the Name attribute, not the XML name, so (TD, 1024) gives "Preview TD 1024" and
            // None gives "Preview None" followed by the id.
            string order = $"Preview {broadcastType.GetEnumToName()} {serviceId}";
            Preview(order);
        }

        public void StartDirectRec()
        {
            CommandStartDirectRec command = new CommandStartDirectRec();
            // Runs on the calling thread, blocking up to the 30-second timeout for connecting and
            // again for each reply wait; the returned status is discarded.
            command.Execute();
        }

        public void StopRec()
        {
            CommandStopRec command = new CommandStopRec();
            // Blocks the same way as StartDirectRec, and its status is likewise discarded.
            command.Execute();
        }

        public void AddReservation(ReservationInfo reservationInfo)
        {
            // Service and event ids go out as hex text through CreateRecordSchedule; the call
            // blocks like the recording methods, and its status is discarded.
            CommandCreateRecordSchedule command = new CommandCreateRecordSchedule(
                reservationInfo.BroadcastType,
                reservationInfo.ServiceID,
                reservationInfo.EventID);
            command.Execute();
        }

        #endregion

        #region プライベートフィールド

        // その他
        static int CommandId = 1;

        #endregion
    }
}
