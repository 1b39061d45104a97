/*
 * A XAML trigger action that brings the window hosting its element to the front. It restores the
 * window if minimized, then shows and activates it. It sets Topmost so the window rises above
 * other apps, then clears it two seconds later so it does not stay pinned on top.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace Ixtevik.XitAssistant.View;

/// <summary>
/// 指定したウィンドウを強制的にアクティブにするクラス
/// </summary>
public class ActivateWindowAction : TriggerAction<FrameworkElement>
{
    //--------------------------------------------------------------------------
    //  Interactivity Framework
    //--------------------------------------------------------------------------
    /// <summary>
    /// 実処理
    /// </summary>
    /// <param name="parameter">パラメータ(未使用)</param>
    protected override void Invoke(object parameter)
    {
        // ウィンドウ取得
        Window window = Window.GetWindow(this.AssociatedObject);

        // 最小化してたら戻す
        if (window.WindowState == WindowState.Minimized)
        { 
            window.WindowState = WindowState.Normal;
        }

        // ウィンドウ段とアクティブ(一時的にTopMostに変更で強制的に最前面に)
        window.Show();
        window.Activate();
        window.Topmost = true;

        // The delay awaits on the dispatcher without blocking it. If the action fires again within
        // two seconds, the earlier callback clears Topmost sooner.
        this.Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(2000);

            window.Topmost = false;
        });
    }
}
