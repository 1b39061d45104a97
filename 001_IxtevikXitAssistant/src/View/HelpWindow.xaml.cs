/*
 * Lets the user move the help window by pressing the left button anywhere on it and dragging, and
 * closes it from a button handler. Mouse-down records the press point, and mouse-move starts the
 * system window drag only after the pointer has left a small zone around that point, so an
 * ordinary click does not move the window.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Ixtevik.XitAssistant.View
{
    /// <summary>
    /// HelpWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }

        private bool isDragging = false;
        private Point startPoint;

        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                isDragging = false;
                // Taken relative to the window, the same space as the positions read in
                // WindowMouseMove, so the two can be subtracted directly.
                startPoint = e.GetPosition(this);
            }
        }

        private void WindowMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            isDragging = false;
        }

        private void WindowMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // ウィンドウの移動
                var p = e.GetPosition(this);
                // Either axis alone can trigger the move: if the horizontal threshold were 4, a
                // 3-pixel sideways shift does nothing while a 5-pixel one starts the drag.
                if (Math.Abs(p.X - startPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(p.Y - startPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    isDragging = true;
                    // DragMove needs the left button to be down, which the check above ensures,
                    // and it returns once the button is released.
                    DragMove();
                }
            }
        }

        private void CloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
