using System.Drawing;
using System.Windows.Forms;

namespace LanShareAssistant.UI.Theme
{
    /// <summary>
    /// A flat list that shows an icon, a title and a description while it has no items.
    /// </summary>
    public class CyberListView : ListView
    {
        private const int PaintMessage = 0x000F;
        private readonly Panel emptyView = new Panel { Dock = DockStyle.Fill, Visible = false };

        public CyberListView()
        {
            BorderStyle = BorderStyle.None;
            BackColor = UiTheme.Surface;
            ForeColor = UiTheme.Text;
            EmptyIcon = CyberIconKind.File;
            emptyView.BackColor = UiTheme.Surface;
            emptyView.Paint += PaintEmptyView;
            Controls.Add(emptyView);
        }

        public string EmptyTitle { get; set; }
        public string EmptyDescription { get; set; }
        public CyberIconKind EmptyIcon { get; set; }

        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            if (message.Msg == PaintMessage) SyncEmptyView();
        }

        protected override void OnHandleCreated(System.EventArgs args)
        {
            base.OnHandleCreated(args);
            SyncEmptyView();
        }

        private void SyncEmptyView()
        {
            bool empty = Items.Count == 0 && !string.IsNullOrEmpty(EmptyTitle);
            if (emptyView.Visible != empty) emptyView.Visible = empty;
            if (empty) emptyView.Invalidate();
        }

        private void PaintEmptyView(object sender, PaintEventArgs args)
        {
            int middle = emptyView.Height / 2;
            CyberIcons.Draw(args.Graphics, EmptyIcon, new RectangleF(emptyView.Width / 2 - 20, middle - 64, 40, 40), UiTheme.Muted);
            using (Font title = UiTheme.Font(12f, FontStyle.Bold))
                TextRenderer.DrawText(args.Graphics, EmptyTitle, title, new Rectangle(0, middle - 16, emptyView.Width, 30), UiTheme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using (Font description = UiTheme.Font(9f))
                TextRenderer.DrawText(args.Graphics, EmptyDescription, description, new Rectangle(16, middle + 18, emptyView.Width - 32, 44), UiTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        }
    }
}
