/*
 * Two notice dialogs are built in code: each constructor hands its form to one shared helper,
 * which sets the title, a fixed size, a text label and an OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZalleDor
{
    public class frmSplash : Form
    {
        public frmSplash() => ShowNoticeWithOK(this, "Unregistered: this copy logs 30 contacts.");

        internal static void ShowNoticeWithOK(Form form, string notice)
        {
            form.Text = Constants.FullTitle;
            form.ClientSize = new Size(460, 110);
            form.Controls.Add(new Label { Text = notice, Location = new Point(12, 12), Size = new Size(436, 50) });
            // DialogResult.OK closes a form shown with ShowDialog on click, and AcceptButton also
            // fires it on Enter.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(373, 72) };
            form.Controls.Add(ok);
            form.AcceptButton = ok;
        }
    }

    public class frmFENVIDEXLogo : Form
    {
        public frmFENVIDEXLogo() => frmSplash.ShowNoticeWithOK(this, Constants.FullTitle);
    }
}
