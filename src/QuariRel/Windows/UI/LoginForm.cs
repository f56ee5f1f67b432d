/*
 * A modal login dialog that collects a username and password and calls AgentHost.LoginAsync. If
 * the result asks for a branch, the hidden branch list is filled and shown, and the user must
 * press the button again. The second call then sends the chosen branch id. Any other successful
 * result closes the dialog with DialogResult.OK. Errors stay on the form as text.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QuariRel.Windows.UI
{
    internal sealed class LoginForm : Form
    {
        private readonly AgentHost _host;
        private readonly TextBox _user;
        private readonly TextBox _password;
        private readonly ComboBox _branch;
        private readonly Label _branchLabel;
        private readonly Label _message;
        private readonly Button _ok;

        public LoginForm(AgentHost host)
        {
            _host = host;
            Text = "SelneNo girişi";
            Font = Ui.Base;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(420, 300);

            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(18), WrapContents = false };
            var note = Ui.Label("Bu bilgisayarda fiş gönderecek SelneNo kullanıcısı. Kasa için ayrı bir kullanıcı önerilir.", null, Ui.Muted);
            note.MaximumSize = new Size(380, 0);
            panel.Controls.Add(note);

            panel.Controls.Add(Ui.Label("Kullanıcı adı / e-posta"));
            // The username field starts with the saved username. The password always starts empty.
            _user = Ui.Text(host.Settings.Username);
            panel.Controls.Add(_user);

            panel.Controls.Add(Ui.Label("Şifre"));
            _password = Ui.Text(string.Empty, true);
            panel.Controls.Add(_password);

            _branchLabel = Ui.Label("Şube");
            _branch = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Font = Ui.Base, Visible = false };
            _branchLabel.Visible = false;
            panel.Controls.Add(_branchLabel);
            panel.Controls.Add(_branch);

            _message = Ui.Label(string.Empty, null, Color.FromArgb(190, 40, 40));
            _message.MaximumSize = new Size(380, 0);
            panel.Controls.Add(_message);

            // An async lambda is used so that the click handler can await the login. Errors are
            // handled inside LoginAsync.
            _ok = Ui.Button("Giriş yap", async (s, e) => await LoginAsync(), primary: true);
            panel.Controls.Add(_ok);

            Controls.Add(panel);
            AcceptButton = _ok;
        }

        private async System.Threading.Tasks.Task LoginAsync()
        {
            // Only the username is trimmed for this check, so a password made only of spaces still
            // counts as entered.
            if (_user.Text.Trim().Length == 0 || _password.Text.Length == 0)
            {
                _message.Text = "Kullanıcı adı ve şifre gerekli.";
                return;
            }
            // The button is disabled while the request runs to stop a second submit. The finally
            // block turns it back on in every outcome.
            _ok.Enabled = false;
            _message.Text = "Giriş yapılıyor…";
            try
            {
                // The branch id is sent only after the list has been shown. On the first attempt
                // it is null.
                var selected = _branch.Visible ? _branch.SelectedItem as Core.Link.BranchOption : null;
                var result = await _host.LoginAsync(_user.Text.Trim(), _password.Text, selected?.Id);
                if (result.RequiresBranchSelection)
                {
                    _branch.Items.Clear();
                    _branch.Items.AddRange(result.Branches.Cast<object>().ToArray());
                    // DisplayMember makes the list show each branch's Name property. The first
                    // branch is selected whenever the list is not empty.
                    _branch.DisplayMember = "Name";
                    if (_branch.Items.Count > 0) _branch.SelectedIndex = 0;
                    _branch.Visible = _branchLabel.Visible = true;
                    _message.Text = "Şube seçip yeniden 'Giriş yap'a basın.";
                }
                else
                {
                    // Setting DialogResult and then calling Close ends the modal dialog with OK.
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Core.Link.ApiException ex) { _message.Text = ex.Message; }
            catch (Exception ex) { _message.Text = "Giriş yapılamadı: " + ex.Message; }
            finally { _ok.Enabled = true; }
        }
    }
}
