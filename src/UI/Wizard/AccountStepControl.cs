using System.Windows.Forms;
using LanShareAssistant.UI.Theme;

namespace LanShareAssistant.UI.Wizard
{
    /// <summary>Wizard step 3: tick the dedicated accounts that may access the new shares.</summary>
    public sealed class AccountStepControl : UserControl
    {
        public AccountStepControl()
        {
            Dock = DockStyle.Fill;
            BackColor = UiTheme.Surface;
            Accounts = new CheckedListBox();
            Accounts.Dock = DockStyle.Fill;
            Accounts.CheckOnClick = true;
            Accounts.IntegralHeight = false;
            Accounts.BorderStyle = BorderStyle.None;
            Accounts.BackColor = UiTheme.SurfaceHover;
            Accounts.Font = UiTheme.Font(10F);
            Accounts.AccessibleName = "允许访问的账号";
            NewAccountButton = new ThemeButton();
            NewAccountButton.Text = "新建专用账号";
            NewAccountButton.Width = 150;
            CyberIcons.Assign(NewAccountButton, CyberIconKind.Add, UiTheme.Primary);
            Panel actions = new Panel();
            actions.Dock = DockStyle.Top;
            actions.Height = 50;
            actions.BackColor = UiTheme.Surface;
            actions.Controls.Add(NewAccountButton);
            Controls.Add(Accounts);
            Controls.Add(actions);
        }

        public CheckedListBox Accounts { get; private set; }
        public Button NewAccountButton { get; private set; }
    }
}
