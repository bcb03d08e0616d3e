using System.Windows;
using System.Windows.Controls;

namespace DalvoLor
{
    /// <summary>
    /// Asks before an automatic error report leaves the computer; the diagnostic text that would be
    /// sent is shown in full.
    /// </summary>
    internal static class FailureReportConsentDialog
    {
        public static bool Ask(Window owner, string productName, string bundleText)
        {
            var send = new Button { Content = "发送错误报告", IsDefault = true, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
            var skip = new Button { Content = "不发送", IsCancel = true, MinWidth = 88, Padding = new Thickness(12, 4, 12, 4) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            buttons.Children.Add(send);
            buttons.Children.Add(skip);
            var intro = new TextBlock
            {
                Text = productName + " 的操作未完成。是否把以下诊断信息发送给客服？仅包含脱敏诊断和固定日志尾部，不包含照片、账号密码或客户文件。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var details = new TextBox { Text = bundleText ?? "", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var layout = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(intro, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            layout.Children.Add(intro);
            layout.Children.Add(buttons);
            layout.Children.Add(details);
            var dialog = new Window
            {
                Title = "发送错误报告",
                Width = 520,
                Height = 420,
                Content = layout,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            // A hidden or background window cannot own a dialog.
            if (owner != null && owner.IsVisible)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            send.Click += delegate { dialog.DialogResult = true; };
            return dialog.ShowDialog() == true;
        }
    }
}
