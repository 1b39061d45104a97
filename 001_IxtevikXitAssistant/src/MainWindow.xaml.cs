/*
 * Holds the main window's code-behind and the template selector for its message list. Closing the
 * window never destroys it: OnClosing cancels the close, saves position and the first-show flag,
 * hides the window and resets the view model to compact mode, so the app can show it again. Mouse
 * handlers tell a drag from a click using the system drag thresholds. A click runs one of two
 * view-model commands, and a drag moves the window. The help window is kept as one instance. It is
 * placed to the right of the main window, kept inside the primary screen, and forgotten when it
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Ixtevik.XitAssistant.View;
using Ixtevik.XitAssistant.ViewModel;

namespace Ixtevik.XitAssistant;

/// <summary>
/// MainWindow.xaml の相互作用ロジック
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set once the pointer moves past the system drag threshold while pressed. It stops the
    /// following button-up from being treated as a click.
    /// </summary>
    private bool isDragging = false;
    /// <summary>
    /// Pointer position relative to the window at button-down, used as the origin for the drag
    /// threshold.
    /// </summary>
    private Point startPoint;
    /// <summary>
    /// Holds the single help window. It is cleared by that window's Closed handler.
    /// </summary>
    private HelpWindow mHelpWindow;

    /// <summary>
    /// 既定のコンストラクタ
    /// </summary>
    public MainWindow()
        : this(null)
    {
    }

    /// <summary>
    /// 既定のコンストラクタ
    /// </summary>
    /// <param name="viewModel">バインド対象のビューモデル</param>
    public MainWindow(MainWindowViewModel viewModel)
    {
        // Set before InitializeComponent so bindings see the view model from the start. With the
        // parameterless constructor it is null, and the handlers that use "as" skip their work.
        this.DataContext = viewModel;
        if (viewModel != null)
        {
            viewModel.RequireShowHelpWindowEvent += this.RequireShowHelpWindowEvent;
        }

        InitializeComponent();
    }

    /// <summary>
    /// Window終了時処理
    /// </summary>
    /// <param name="e">イベント引数</param>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The help window is owned by this one, so it is closed first instead of being left open
        // over a hidden owner.
        if (this.mHelpWindow != null)
        {
            this.mHelpWindow.Close();
            this.mHelpWindow = null;
        }

        this.SaveWindowPosition();
        this.EndFirstShow();

        // Cancelling keeps this Window object alive, so App can call Show on it again later.
        e.Cancel = true;
        this.Hide();

        // 非表示になる際にはコンパクトモードに戻しておく
        var viewModel = this.DataContext as MainWindowViewModel;
        if (viewModel != null)
        {
            // The next time the window appears, it opens in compact mode.
            viewModel.IsCompactMode = true;
        }
    }

    /// <summary>位置のデバイス情報を保存します。</summary>
    private void SaveWindowPosition()
    {
        var setting = Ixtevik.XitAssistant.Properties.Settings.Default;
        setting.WindowMinimized = (this.WindowState == WindowState.Minimized);
        // wpfの仕様？で画面外に移動するとWindowStateがMinimizedに変化するため
        // その時点で位置を保存すると画面外の位置になってしまう。
        // そのため、Windowが非表示状態ではその保存も抑制しておく
        if (this.WindowState == WindowState.Normal)
        {
            // Maximized is skipped as well as Minimized, so only coordinates from the normal state
            // are stored.
            setting.WindowTop = this.Top;
            setting.WindowLeft = this.Left;
        }
        setting.Save();
    }

    /// <summary>
    /// 初回起動フラグを落とす
    /// </summary>
    private void EndFirstShow()
    {
        var setting = Ixtevik.XitAssistant.Properties.Settings.Default;
        // The flag is cleared on the first close and saved straight away.
        setting.IsFirstShow = false;
        setting.Save();
    }

    /// <summary>位置のデバイス情報を復元します。</summary>
    private void LoadWindowPosition()
    {
        var setting = Ixtevik.XitAssistant.Properties.Settings.Default;
        // Restored in Loaded from the values SaveWindowPosition stored. Nothing here checks that
        // they lie on a visible screen.
        this.Top = setting.WindowTop;
        this.Left = setting.WindowLeft;
        if (setting.WindowMinimized)
        {
            this.WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// 左クリックダウン時
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Every new press resets the drag state and records a fresh origin.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            this.startPoint = e.GetPosition(this);
            this.isDragging = false;
        }
    }

    /// <summary>
    /// 左クリックリリース時
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void WindowMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var viewModel = this.DataContext as MainWindowViewModel;

        // A press and release without a drag acts as a click. The text-input command takes
        // priority, and the assistant-text command runs only if the first cannot run.
        if (!this.isDragging && viewModel != null)
        {
            if (viewModel.CanExecuteActivateTextInputCommand())
            {
                viewModel.ActivateTextInputCommand.Execute(null);
            }
            else if (viewModel.CanExecuteActivateAssistantTextCommand())
            {
                viewModel.ActivateAssistantTextCommand.Execute(null);
            }
        }

        this.isDragging = false;
    }

    /// <summary>
    /// マウス移動時
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void WindowMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            Point currentPoint = e.GetPosition(this);
            // The threshold is checked per axis. For example, with a horizontal threshold of 4,
            // moving 5 px to the right starts a drag even if there is no vertical movement.
            if (Math.Abs(currentPoint.X - startPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(currentPoint.Y - startPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                this.isDragging = true;
                // isDragging is set before DragMove, so the button-up that ends the move is not
                // taken as a click.
                this.DragMove();
            }
        }
    }

    /// <summary>
    /// Window表示時
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        this.LoadWindowPosition();
    }

    /// <summary>
    /// 表示状態変更時処理
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void WindowIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The view model starts the recommendations while the window is shown and stops them when
        // it is hidden.
        if (this.DataContext is MainWindowViewModel viewModel)
        {
            // NewValue of IsVisibleChanged is always a bool.
            viewModel.IsVisible = (bool)e.NewValue;
        }
    }

    /// <summary>
    /// 最小化ボタンクリック
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void MinimizeClick(object sender, RoutedEventArgs e)
    {
        // Saved while the window is still in its current state. After minimizing,
        // SaveWindowPosition would no longer store the coordinates.
        this.SaveWindowPosition();

        this.WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// 閉じるボタンクリック
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void CloseClick(object sender, RoutedEventArgs e)
    {
        // This goes through OnClosing, so the window is hidden rather than closed.
        this.Close();
    }

    /// <summary>
    /// 入力欄の表示時処理
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void UserInputBoxLoaded(object sender, RoutedEventArgs e)
    {
        (sender as TextBox).Focus();
    }

    /// <summary>
    /// Rank列マウスOver時
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void RankMouseEnter(object sender, MouseEventArgs e)
    {
        // A hand cursor over the rank column marks it as clickable, and leaving the column
        // restores the arrow.
        this.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Rank列マウスOut時
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void RankMouseLeave(object sender, MouseEventArgs e)
    {
        this.Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// 表示状態変更時処理
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void UserInputBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The input box gets focus each time it becomes visible, not only on its first load.
        if ((bool)e.NewValue)
        {
            // 表示になった際にフォーカスを合わせる
            (sender as TextBox).Focus();
        }
    }

    /// <summary>
    /// ヘルプ表示ボタンクリック時処理
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void HelpClick(object sender, RoutedEventArgs e)
    {
        this.ShowHelpWindow();
    }

    /// <summary>
    /// ヘルプ表示処理
    /// </summary>
    private void ShowHelpWindow()
    {
        // A new help window is built only when none exists. After it closes, the next call builds
        // a fresh one.
        if (this.mHelpWindow == null)
        {
            this.mHelpWindow = new HelpWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.Manual,
                DataContext = ((MainWindowViewModel)this.DataContext).HelpWindowViewModel,
            };
            // The handler is declared first so the lambda can refer to itself and unsubscribe when
            // it runs.
            EventHandler closedHandler = null;
            closedHandler = (s, e) =>
            {
                this.mHelpWindow.Closed -= closedHandler;
                this.mHelpWindow = null;
            };
            this.mHelpWindow.Closed += closedHandler;
        }

        // A help window that is already visible is only activated, not moved.
        if (this.mHelpWindow.Visibility != Visibility.Visible)
        {
            double x = this.Left;
            double y = this.Top;
            double w = this.Width;
            double h = this.Height;

            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;

            // Start to the right of the main window, with the tops aligned, then clamp to the
            // primary screen. For example, Left 1500, Width 300 and a help width of 400 on a
            // 1920-wide screen give 2200 > 1920, so posX becomes 1520. With Top 900 and a help
            // height of 300 on a 1080-high screen, posY becomes 1080 - 300 - 20 = 760.
            double posX = x + w;
            double posY = y;

            double w2 = this.mHelpWindow.Width;
            double h2 = this.mHelpWindow.Height;

            if (posX + w2 > screenWidth)
                posX = screenWidth - w2;
            if (posY + h2 > screenHeight)
                posY = screenHeight - h2 - 20;

            this.mHelpWindow.Left = posX;
            this.mHelpWindow.Top = posY;

            this.mHelpWindow.Show();
        }

        this.mHelpWindow.Activate();
    }

    /// <summary>
    /// ヘルプ画面表示要求イベント処理
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void RequireShowHelpWindowEvent(object sender, EventArgs e)
    {
        // BeginInvoke queues ShowHelpWindow on this window's dispatcher, so it runs on the UI
        // thread and the view model's raise returns without waiting for it.
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
            this.ShowHelpWindow();
        }));
    }

    /// <summary>
    /// テキスト変更時処理
    /// </summary>
    /// <param name="sender">イベント発行元オブジェクト</param>
    /// <param name="e">イベント引数</param>
    private void UserInputBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        var viewModel = this.DataContext as MainWindowViewModel;
        if (viewModel != null)
        {
            // Each text change in the input box is forwarded to the view model.
            viewModel.HandleUserTextInputChanged();
        }
    }
}

/// <summary>
/// 会話履歴に表示するメッセージのテンプレートセレクタ
/// </summary>
public class MessageTemplateSelector : DataTemplateSelector
{
    //--------------------------------------------------------------------------
    //  プロパティ
    //--------------------------------------------------------------------------

    /// <summary>
    /// システムメッセージ用テンプレート
    /// </summary>
    public DataTemplate AssistantTemplate { get; set; }

    /// <summary>
    /// システム推奨メッセージ用テンプレート
    /// </summary>
    public DataTemplate AssistantRecommendTemplate { get; set; }

    /// <summary>
    /// ユーザテキストメッセージ用テンプレート
    /// </summary>
    public DataTemplate UserTextTemplate { get; set; }

    /// <summary>
    /// ユーザ音声メッセージ用テンプレート
    /// </summary>
    public DataTemplate UserVoiceTemplate { get; set; }

    //--------------------------------------------------------------------------
    //  メソッド
    //--------------------------------------------------------------------------
    /// <summary>
    /// テンプレートを選択します。
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // Items that are not MessageViewModel, and message types without their own case, fall
        // through to AssistantTemplate. Both ranking types share the recommend template.
        var viewModel = item as MessageViewModel;
        if (viewModel != null)
        {
            if (viewModel.MessageType == MessageType.UserText)
            {
                return this.UserTextTemplate;
            }
            else if (viewModel.MessageType == MessageType.UserVoice)
            {
                return this.UserVoiceTemplate;
            }
            else if (viewModel.MessageType == MessageType.AssistantViewRanking)
            {
                return this.AssistantRecommendTemplate;
            }

            else if (viewModel.MessageType == MessageType.AssistantReservationRanking)
            {
                return this.AssistantRecommendTemplate;
            }
        }

        return this.AssistantTemplate;
    }
}
