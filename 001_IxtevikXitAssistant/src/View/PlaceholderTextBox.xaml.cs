/*
 * A text box that shows hint text while it is empty by painting that text into its Background as a
 * brush. Setting a non-empty PlaceholderText hooks TextChanged, so every edit rebuilds the
 * background: the hint brush while Text is empty, a transparent brush otherwise. Setting an empty
 * placeholder unhooks the handler, and changing PlaceholderForeground rebuilds the brush in the
 * new colour. Because the hint lives in Background, any background assigned elsewhere is replaced
 * whenever the brush is rebuilt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ixtevik.XitAssistant.View
{
    public class PlaceholderTextBox : TextBox
    {
        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register("PlaceholderText", typeof(string), typeof(PlaceholderTextBox),
            new PropertyMetadata(string.Empty, OnPlaceholderTextChanged));

        private static void OnPlaceholderTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not PlaceholderTextBox textBox)
            {
                return;
            }

            var placeHolderText = e.NewValue as string;

            if (string.IsNullOrEmpty(placeHolderText))
            {
                // Stops rebuilding the background on edits; the brush currently in Background is
                // left as it is.
                textBox.TextChanged -= OnTextChanged;
            }
            else
            {
                // Removing before adding means setting the placeholder several times still leaves
                // exactly one handler attached.
                textBox.TextChanged -= OnTextChanged;
                textBox.TextChanged += OnTextChanged;
                // Applies the new hint at once rather than waiting for the next edit.
                textBox.Background = CreateTextBoxBackGroundBrush(textBox, placeHolderText);
            }
        }

        private static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not PlaceholderTextBox selfTextBox)
            {
                return;
            }
            selfTextBox.Background = CreateTextBoxBackGroundBrush(selfTextBox, selfTextBox.PlaceholderText);
        }

        public Brush PlaceholderForeground
        {
            get => (Brush)GetValue(PlaceholderForegroundProperty);
            set => SetValue(PlaceholderForegroundProperty, value);
        }

        public static readonly DependencyProperty PlaceholderForegroundProperty =
            DependencyProperty.Register("PlaceholderForeground", typeof(Brush), typeof(PlaceholderTextBox),
            new PropertyMetadata(Brushes.LightGray, OnPlaceholderForegroundChanged));

        private static void OnPlaceholderForegroundChanged(DependencyObject sender, DependencyPropertyChangedEventArgs arg)
        {
            if (sender is not PlaceholderTextBox textBox)
            {
                return;
            }

            var brush = arg.NewValue as Brush;

            // Skips the rebuild when the new brush is the very object already used as the text
            // Foreground.
            if (textBox.Foreground == brush)
            {
                return;
            }

            // PlaceholderForegroundの変更を反映するため、プレースホルダのBrushを再作成
            textBox.Background = CreateTextBoxBackGroundBrush(textBox, textBox.PlaceholderText);

        }


        /// <summary>
        /// プレースホルダ付きのBrushを作成する
        /// </summary>
        private static Brush CreateTextBoxBackGroundBrush(PlaceholderTextBox textBox, string placeHolderText)
        {
            // The hint brush is used only when both the text is empty and a placeholder is set;
            // otherwise the background is plain and transparent, as around the hint.
            if (string.IsNullOrEmpty(textBox.Text) && !string.IsNullOrEmpty(placeHolderText))
            {
                // The brush draws a single TextBlock at its natural size, left-aligned and
                // vertically centred, and draws it once instead of tiling it across the box.
                VisualBrush visualBrush = new()
                {
                    Visual = new TextBlock
                    {
                        Text = placeHolderText,
                        Foreground = textBox.PlaceholderForeground
                    },
                    Stretch = Stretch.None,
                    TileMode = TileMode.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Center
                };
                return visualBrush;
            }

            return Brushes.Transparent;
        }
    }
}
