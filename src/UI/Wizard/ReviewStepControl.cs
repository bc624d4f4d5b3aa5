using System.Windows.Forms;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Wizard
{
    /// <summary>Wizard step 6: the read-only summary of everything about to be created.</summary>
    public sealed class ReviewStepControl : UserControl
    {
        public ReviewStepControl()
        {
            Dock = DockStyle.Fill;
            BackColor = UiTheme.Surface;
            CyberPanel card = new CyberPanel();
            card.Dock = DockStyle.Fill;
            card.Padding = new Padding(16);
            card.BackColor = UiTheme.SurfaceElevated;
            // Multiline with vertical scrolling, so a summary listing many targets and accounts
            // stays readable inside the card.
            Review = new TextBox();
            Review.Dock = DockStyle.Fill;
            Review.Multiline = true;
            Review.ReadOnly = true;
            Review.ScrollBars = ScrollBars.Vertical;
            Review.BorderStyle = BorderStyle.None;
            Review.BackColor = UiTheme.SurfaceElevated;
            Review.Font = UiTheme.Font(10F);
            Review.AccessibleName = "创建摘要";
            card.Controls.Add(Review);
            Controls.Add(card);
        }

        /// <summary>
        /// Exposed so the wizard form can write the summary each time the review step is shown. The
        /// box is read-only, so only that code changes its text.
        /// </summary>
        public TextBox Review { get; private set; }
    }
}
