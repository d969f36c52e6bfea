using System.Windows.Forms;

namespace JalriNia {
    internal static class HelpGuide {
        /// <summary>
        /// index 0 gives "/port 1  " and the place at the centre of terrain 1.
        /// </summary>
        internal static string StationEntry(int index) {
            return "/port " + (index + 1) + "  " + WorldTerrain.Place(Route.Station(index));
        }
    }

    /// <summary>
    /// The help guide: walking, the port command with the twelve stations in two columns of six,
    /// and the window gestures. Controls[0] holds them all and sizes the window.
    /// </summary>
    internal sealed class HelpWindow : Form {
        public HelpWindow() {
            Text = "帮助手册"; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            var layout = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, Padding = new Padding(12) };
            var stations = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 6, Margin = new Padding(12, 0, 3, 12) };
            for (int index = 0; index < 12; index++)
                stations.Controls.Add(new Label { AutoSize = true, Text = HelpGuide.StationEntry(index),
                    Margin = new Padding(0, 2, 18, 2) }, index / 6, index % 6);
            var close = new Button { Text = "关闭", DialogResult = DialogResult.Cancel, AutoSize = true,
                Anchor = AnchorStyles.Right };
            layout.Controls.Add(Line("点击左侧或右侧开始移动，再点同一侧可停下。点击中间，移动时停下，站立时跳跃。"));
            layout.Controls.Add(Line("按回车打开聊天框，发送下方指令，即可传送到对应公交站。"));
            layout.Controls.Add(stations);
            layout.Controls.Add(Line("在桌宠窗口上滚动鼠标滚轮，缩放窗口大小。\n按住鼠标左键约 0.3 秒后拖动，移动窗口位置。"));
            layout.Controls.Add(close);
            Controls.Add(layout);
            CancelButton = close;
            ClientSize = layout.PreferredSize;
        }
        private static Label Line(string text) {
            return new Label { AutoSize = true, Text = text, Margin = new Padding(3, 0, 3, 12) };
        }
    }
}
