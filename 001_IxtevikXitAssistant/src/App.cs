/*
 * Runs a tray app as a single instance per machine, with the main window hidden until asked for.
 * The constructor upgrades saved settings, builds the view model and a hidden main window.
 * OnStartup tries to take a global named mutex. If another instance holds it, this process shuts
 * down after sending its command-line arguments over a named pipe to the running instance. In that
 * running instance, a background loop reads one line per connection and, on the UI thread,
 * refreshes the service list and/or shows the window. OnExit cancels that loop, disposes the tray
 * icon, releases the mutex and, if mRestartRequest is set, starts the executable again.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Ixtevik.Common;
using Ixtevik.XitAssistant.Properties;
using Ixtevik.XitAssistant.View;
using Ixtevik.XitAssistant.ViewModel;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Task = System.Threading.Tasks.Task;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using Mutex = System.Threading.Mutex;
using Thread = System.Threading.Thread;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using Icon = System.Drawing.Icon;

namespace Ixtevik.XitAssistant
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>処理重複起動防止用のMutexの名称</summary>
        private const string MUTEX_NAME = @"Global\XitAssistant_Mutex";

        /// <summary>名前付きパイプ名（自プロセス用）</summary>
        private const string MAIN_PIPE_NAME = @"XitAssistantMainPipe";

        /// <summary>表示用起動引数</summary>
        private const string SHOW_WINDOW_ARG = "show";

        /// <summary>サービスリスト更新用起動引数</summary>
        private const string UPDATE_SERVICE_LIST_ARG = "update_service";

        /// <summary>自動起動用レジストリパス</summary>
        private const string RUN_REGISTRY_PATH = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>監視プロセス名</summary>
        private const string ASSISTANT_WATCHDOG_PROCESS_NAME = "AssistantWatchdog.exe";

        /// <summary>
        /// 二重起動防止用Mutex
        /// </summary>
        private static Mutex mMutex;

        /// <summary>
        /// 設定変更で再起動を行うフラグ
        /// </summary>
        private bool mRestartRequest;

        /// <summary>タスクトレイ</summary>
        private NotifyIcon mTaskTrayIcon;

        /// <summary>画面処理用ビューモデル</summary>
        private MainWindowViewModel mMainWindowViewModel;

        /// <summary>自プロセス間パイプ通信処理タスク</summary>
        private Task mPipeServerTask;

        /// <summary>自プロセス間パイプ通信処理タスクキャンセレーショントークン</summary>
        private CancellationTokenSource mPipeServerTaskCancellationTokenSource;

        /// <summary>アプリ名</summary>
        private const string APP_NAME = "Xit Genius";

        /// <summary>
        /// 初期化処理
        /// </summary>
        public App()
        {
            // Runs before MainWindowViewModel, the first reader of the settings.
            this.UpgradeSettings();
            // MainWindow.OnClosing cancels every close and hides the window, so when the user
            // closes the main window it is only hidden and this mode does not end the app.
            this.ShutdownMode = ShutdownMode.OnMainWindowClose;
            this.mMainWindowViewModel = new MainWindowViewModel();
            var mainWindow = new MainWindow(mMainWindowViewModel);
            // The window starts hidden and is shown later by the "show" argument, a tray click or
            // a pipe message.
            mainWindow.Hide();
            this.MainWindow = mainWindow;
        }

        /// <summary>
        /// 起動時処理
        /// </summary>
        /// <param name="e">イベント引数</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Contains matches whole arguments, so "show" counts but "/show" or "showx" do not.
            var isCmdShow = e.Args.Contains(SHOW_WINDOW_ARG);

            try
            {
                // The mutex is created without initial ownership, then WaitOne(0) tries to take it
                // without waiting. The Global prefix makes the name visible across user sessions.
                mMutex = new Mutex(false, MUTEX_NAME);
                if (!mMutex.WaitOne(0, false))
                {
                    mMutex.Close();
                    mMutex = null;

                    // Shutdown does not end this method, so the arguments are still forwarded, and
                    // the return below keeps this second instance from running the rest of
                    // startup.
                    this.Shutdown();

                    // The pipe Connect has no timeout, so this call waits until the running
                    // instance's loop has a server listening.
                    SendArgumentsToExistingInstance(e.Args);

                    return;
                }
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // A previous instance ended without releasing the mutex; the wait still made this
                // instance its owner, so startup goes on.
            }
            catch (Exception)
            {
                // Any other failure to create or take the mutex is handled the same way as finding
                // a running instance.
                this.Shutdown();

                SendArgumentsToExistingInstance(e.Args);

                return;
            }

            // Reached only by the instance that owns the mutex.
            base.OnStartup(e);

            // 自動起動レジストリ登録
            this.RegisterAutoRun();

            var streamResourceInfo = GetResourceStream(new System.Uri("Resources/app_icon.ico", UriKind.Relative));
            this.mTaskTrayIcon = new NotifyIcon()
            {
                Visible = true,
                Icon = new Icon(streamResourceInfo.Stream),
                Text = APP_NAME
            };
            // A click on the tray icon shows the main window.
            this.mTaskTrayIcon.Click += this.TaskTrayIconClick;

            // 自プロジェクト間通信for表示通知用処理の置き場所
            mPipeServerTaskCancellationTokenSource = new CancellationTokenSource();
            // Each pass creates a new server, waits for one client, reads one line and disposes
            // the server, which frees the pipe name for the next pass. WaitForConnection takes no
            // token, so the cancel flag is checked before creating a server and again right after
            // a client connects.
            mPipeServerTask = Task.Run(() =>
            {
                while (true)
                {
                    if (this.mPipeServerTaskCancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }

                    using (var pipeServerStream = new NamedPipeServerStream(MAIN_PIPE_NAME, PipeDirection.In))
                    {
                        pipeServerStream.WaitForConnection();
                        if (this.mPipeServerTaskCancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }

                        using (var streamReader = new StreamReader(pipeServerStream))
                        {
                            string message = streamReader.ReadLine();
                            // A client that disconnects without writing gives a null or empty
                            // line, and that connection is skipped.
                            if (string.IsNullOrEmpty(message))
                            {
                                continue;
                            }
                            // Split with no arguments splits on whitespace. For example,
                            // "update_service show" becomes two words, so the list is refreshed
                            // first and the window is shown after that await.
                            string[] arguments = message.Split();

                            // The view model and window belong to the UI thread. Invoke returns
                            // once the lambda reaches its first pending await, so the loop can
                            // accept the next connection while the service list is still updating.
                            Application.Current.Dispatcher.Invoke(async () =>
                            {
                                bool doShow = arguments.Contains(SHOW_WINDOW_ARG);

                                if (arguments.Contains(UPDATE_SERVICE_LIST_ARG))
                                {
                                    await this.mMainWindowViewModel.UpdateServiceList();
                                }

                                if (doShow)
                                {
                                    this.MainWindow.Show();
                                }
                            });
                        }
                    }
                }
            }, this.mPipeServerTaskCancellationTokenSource.Token);

            // Unsubscribed again in OnExit.
            this.mMainWindowViewModel.PrivacyStatementDeclinedEvent += this.MainWindowViewModelPrivacyStatementDeclinedEvent;

            // エラー抑止監視アプリの起動
            Task.Run(() =>
            {
                bool isError;
                string args = "/IgnoreFreeze";
                // Runs on the thread pool so startup does not wait for the watchdog launch. The
                // isError result is not read.
                PixProcessUtility.Run(ASSISTANT_WATCHDOG_PROCESS_NAME, args, false, out isError);
            });

            if (isCmdShow)
            {
                this.MainWindow.Show();
            }
        }

        /// <summary>
        /// 終了時処理
        /// </summary>
        /// <param name="e">イベント引数</param>
        protected override void OnExit(ExitEventArgs e)
        {
            // OnExit also runs in a second instance that quit during OnStartup. There the token
            // source, tray icon and mutex are still null, so the null checks skip them.
            this.mMainWindowViewModel.PrivacyStatementDeclinedEvent -= this.MainWindowViewModelPrivacyStatementDeclinedEvent;
            if (this.mPipeServerTaskCancellationTokenSource != null)
            {
                // Cancel only sets the flag. The pipe loop sees it at its next check.
                this.mPipeServerTaskCancellationTokenSource.Cancel();
                this.mPipeServerTaskCancellationTokenSource.Dispose();
                this.mPipeServerTaskCancellationTokenSource = null;
            }
            if (this.mTaskTrayIcon != null)
            {
                this.mTaskTrayIcon.Dispose();
            }
            if (mMutex != null)
            {
                // ReleaseMutex must run on the thread that took the mutex, and both OnStartup and
                // OnExit run on the UI thread.
                mMutex.ReleaseMutex();
                mMutex.Close();
                mMutex = null;
            }

            base.OnExit(e);

            // The mutex is already released at this point, so the new process can take it and
            // start as the main instance.
            if (this.mRestartRequest)
            {
                // 再起動要求がある場合は、再起動を行う
                Process.Start(ResourceAssembly.Location);
            }
        }

        /// <summary>
        /// Setting情報のアップグレード
        /// </summary>
        private void UpgradeSettings()
        {
            // Upgrade runs only while IsUpgraded is false. Saving true afterwards makes later
            // starts skip it.
            if (!Settings.Default.IsUpgraded)
            {
                Settings.Default.Upgrade();
                Settings.Default.IsUpgraded = true;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// 起動時処理
        /// </summary>
        /// <param name="sender">イベントを発生させたオブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            this.mMainWindowViewModel.Initialize();
        }

        /// <summary>
        /// 終了時処理
        /// </summary>
        /// <param name="sender">イベントを発生させたオブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void ApplicationExit(object sender, ExitEventArgs e)
        {
            this.mMainWindowViewModel.UnInitialize();
        }

        /// <summary>
        /// タスクトレイアイコンクリック
        /// </summary>
        /// <param name="sender">イベントを発生させたオブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void TaskTrayIconClick(object sender, EventArgs e)
        {
            this.MainWindow.Show();
        }

        /// <summary>
        /// 既存プロセスに起動時引数で指定した処理を行うように名前付きパイプで通知を送る
        /// </summary>
        /// <param name="args">起動時引数</param>
        private void SendArgumentsToExistingInstance(string[] args)
        {
            // "." targets the local machine. The pipe is write-only, matching the server's
            // read-only end.
            using (var client = new NamedPipeClientStream(".", MAIN_PIPE_NAME, PipeDirection.Out))
            {
                client.Connect();
                using (var streamWriter = new StreamWriter(client))
                {
                    // Arguments are joined with single spaces. An argument that itself contains a
                    // space reaches the reader as separate words.
                    streamWriter.WriteLine(string.Join(" ", args));
                }
            }
        }

        /// <summary>
        /// 自動起動用レジストリ登録
        /// </summary>
        /// <returns>成功可否</returns>
        private bool RegisterAutoRun()
        {
            bool isOk = false;

            RegistryKey regkey = null;

            try
            {
                // Opened writable. The result is null if the Run key does not exist, and the
                // method then returns false.
                regkey = Registry.CurrentUser.OpenSubKey(RUN_REGISTRY_PATH, true);
                if (regkey == null)
                {
                    return isOk;
                }

                // The module is only checked for null. The registered path comes from the Forms
                // ExecutablePath below.
                var moduleInfo = Process.GetCurrentProcess().MainModule;
                if (moduleInfo == null)
                {
                    return isOk;
                }

                //// 自動起動レジストリ登録
                regkey.SetValue(System.Windows.Forms.Application.ProductName, System.Windows.Forms.Application.ExecutablePath);

                isOk = true;
            }
            catch (Exception)
            {
                // Any registry or process error gives false. OnStartup ignores the result.
                isOk = false;
            }
            finally
            {
                if (regkey != null)
                {
                    regkey.Close();
                    regkey = null;
                }
            }

            return isOk;
        }

        /// <summary>
        /// Windows終了時にエラー抑止監視アプリを終了する
        /// </summary>
        /// <param name="sender">イベントを発生させたオブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void ApplicationSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            try
            {
                // GetProcessesByName takes a name without extension, so "AssistantWatchdog.exe" is
                // looked up as "AssistantWatchdog".
                var processes = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(ASSISTANT_WATCHDOG_PROCESS_NAME));
                if (processes != null)
                {
                    foreach (var process in processes)
                    {
                        // Each process is killed and waited on in turn. An exception stops the
                        // loop, and any processes after it are left running.
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        /// <summary>
        /// プライバシーステートメント不許可時処理
        /// </summary>
        /// <param name="sender">イベントを発生させたオブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void MainWindowViewModelPrivacyStatementDeclinedEvent(object sender, EventArgs e)
        {
            // The ms-settings URI opens the speech privacy page of Windows Settings.
            // UseShellExecute is needed because a URI is not an executable.
            Process.Start(new ProcessStartInfo()
            {
                FileName = "ms-settings:privacy-speech",
                UseShellExecute = true,
            });
        }
    }
}
