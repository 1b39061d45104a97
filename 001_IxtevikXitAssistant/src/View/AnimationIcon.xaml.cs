/*
 * Code-behind for a user control whose content comes entirely from its XAML. The constructor only
 * loads that markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace Ixtevik.XitAssistant.View;

/// <summary>
/// AnimationIcon.xaml の相互作用ロジック
/// </summary>
public partial class AnimationIcon : UserControl
{
    /// <summary>
    /// 既定のコンストラクタ
    /// </summary>
    public AnimationIcon()
    {
        InitializeComponent();
    }
}
