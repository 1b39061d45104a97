/*
 * Watches the process that launched it, if that parent runs XitAssistant, and starts that program
 * again after the parent dies while holding a named mutex. After a fixed start-up delay, a timer
 * sends the parent's window an empty message each minute and kills the parent if the call times
 * out, unless /IgnoreFreeze is given. Meanwhile the main thread blocks on the global mutex until
 * it can take it. A normal release ends the watchdog quietly, while an abandoned mutex, which a
 * kill also produces, leads to waiting for the exit and a restart in Standby mode.
 */
using System;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices;

namespace Ixtevik.Collaboration
{
    /// <summary>
    /// Holds only static settings and Main; all runtime state lives in Main's locals and the timer
    /// closure.
    /// </summary>
    class AssistantWatchdog
    {
        //親プロセスの実行プログラム名称
        private static readonly string PARENT_PROCESS_NAME = "XitAssistant";

        //XitAssistantのミューテックス名称
        private static readonly string ASSISTANT_MUTEX_NAME = @"Global\XitAssistant_Mutex";

        //サービス停止を検知するタイムアウトエラー
        private static int ERROR_TIMEOUT = 1460;
        //親プロセスのフリーズ監視向けメッセージ送信時のタイムアウト値
        private static uint SEND_MESSAGE_TIMEOUT_VALUE = 30 * 1000;
        //親プロセスのハングアップ監視を行う間隔秒数
        private static uint HANGUP_CHECK_TIMER_VALUE = 60 * 1000;
        //親プロセス起動が行われるまでの待機時間
        private static int WATCHDOG_START_WAIT_MS = 30 * 1000;

        [Flags]
        public enum SendMessageTimeoutFlags : int
        {
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_BLOCK = 0x1,
            SMTO_NORMAL = 0x0,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8,
            SMTO_ERRORONEXIT = 0x20
        }


        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "SendMessageTimeout")]
        public static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            uint Msg,
            UIntPtr wParam,
            IntPtr lParam,
            SendMessageTimeoutFlags fuFlags,
            uint uTimeout,
            out UIntPtr lpdwResult);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        public static extern uint GetLastError();

        /// <summary>
        /// ウォッチドッグ起動メイン
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            //アシスタントの起動を待つ
            System.Threading.Thread.Sleep(WATCHDOG_START_WAIT_MS);

            //親プロセスID取得
            int pid = Ixtevik.Common.PixProcessUtility.GetParentProcessId();
            // A parent id of int.MaxValue ends the watchdog at once, with no monitoring.
            if (pid == int.MaxValue)
            {
                return;
            }

            // 親プロセス名チェック
            string? parentProcessName = Ixtevik.Common.PixProcessUtility.GetModuleName(pid);
            // The match is exact and case-sensitive, so a launch by any other program ends here.
            if (parentProcessName == null || !parentProcessName.Equals(PARENT_PROCESS_NAME))
            {
                return;
            }

            //起動パラメータチェック
            bool ignoreFreeze = false;
            if (args != null && args.Length >= 1)
            {
                foreach (string arg in args)
                {
                    // The switch may appear anywhere among the arguments; repeats have no extra
                    // effect.
                    if (arg.Equals("/IgnoreFreeze"))
                    {
                        ignoreFreeze = true;
                    }
                }
            }

            //親プロセスの情報取得
            System.Diagnostics.Process parentProcess = System.Diagnostics.Process.GetProcessById(pid);

            //親プロセスのハンドル取得によるハングアップ監視（サービスが無い状態の検査）
            System.Timers.Timer timer = new System.Timers.Timer(HANGUP_CHECK_TIMER_VALUE);
            // Runs on a thread-pool thread; disabling the timer first stops a new tick from
            // starting while SendMessageTimeout blocks for up to 30 seconds, and the finally block
            // turns it back on for the next minute.
            timer.Elapsed += (sender, e) =>
            {
                bool cancel = false;
                // Any exception, such as Kill on a process that has already exited, is swallowed
                // so the checks keep running.
                try
                {
                    //タイマー時間のイベント駆動を無効
                    timer.Enabled = false;

                    //親プロセスのハンドル取得
                    IntPtr hWnd = Ixtevik.Common.PixProcessUtility.GetWindowHandleByProcessId(pid);

                    UIntPtr result = UIntPtr.Zero;
                    // Message 0 is WM_NULL, which a window ignores, so a reply only shows that its
                    // message loop is still pumping.
                    uint msg = 0;
                    var sendResult =  SendMessageTimeout(hWnd, msg, UIntPtr.Zero, IntPtr.Zero, SendMessageTimeoutFlags.SMTO_NORMAL, SEND_MESSAGE_TIMEOUT_VALUE, out result);
                    // The error code saved by the marshaller right after the call (SetLastError),
                    // which the runtime's own native calls cannot overwrite.
                    var lastError = Marshal.GetLastWin32Error();

                    //サービスが無い状態（フリーズ状態）を検知した場合
                    if (sendResult.ToInt32() == 0 && lastError == ERROR_TIMEOUT)
                    {
                        //プロセスを強制終了
                        parentProcess.Kill();

                        //フラグをキャンセル（タイマーは起動しない）
                        cancel = true;
                    }
                }
                catch (Exception)
                {
                    //エラーは無視
                }
                finally
                {
                    //タイマーイベント起動
                    if (cancel == false)
                    {
                        // After a kill the timer stays off, so at most one kill is issued.
                        timer.Enabled = true;
                    }
                }
            };

            //タイマー有効化
            if (ignoreFreeze == false)
            {
                // With /IgnoreFreeze the timer never starts, leaving only the mutex watch.
                timer.Start();
            }

            //親プロセスのデッドロック監視（プロセスのポーリング無し）
            bool detectDeadLock = false;
            bool dummy;
            // Windows marks a mutex abandoned when its owning thread ends without releasing it, as
            // when the parent crashes or the timer kills it; WaitOne then acquires it and throws
            // AbandonedMutexException.
            try
            {
                //ミューテックスを生成する
                var mutex = new System.Threading.Mutex(false, ASSISTANT_MUTEX_NAME);

                //ミューテックス取得（親プロセスが解放するまで待機）
                mutex.WaitOne();
                // Releasing straight away means a clean exit by the parent ends the watchdog with
                // no restart.
                mutex.ReleaseMutex();

                //対象のミューテックス破棄
                mutex.Close();
                mutex.Dispose();
            }
            catch (System.Threading.AbandonedMutexException)
            {
                //親プロセスがミューテックスを解放せずに終了したことを検知
                detectDeadLock = true;
            }

            //タイマー解放
            timer.Stop();
            // The timer is shut down before any restart, so no freeze check runs against the old
            // process id.
            timer.Dispose();

            //アシスタントのフリーズを検知した場合
            if (detectDeadLock)
            {
                // Waiting for the exit keeps the restarted instance from overlapping the old one.
                try
                {
                    //親プロセスの終了を待つ
                    parentProcess.WaitForExit();
                }
                catch (Exception)
                {
                    //プロセス情報には多重でアクセスすることでエラーとなる可能性があるため、エラーは無視する
                }

                //Assistantの再起動
                dummy = false;
                // The out value is not read after this call.
                Ixtevik.Common.PixProcessUtility.Run(PARENT_PROCESS_NAME + ".exe", "Standby", false, out dummy);
            }
        }
    }
}
