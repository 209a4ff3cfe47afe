/*
 * Builds a small fixed-size dialog entirely in code: one check box seeded from the caller's flag,
 * plus OK and Cancel buttons whose DialogResult closes the form when it is shown modally. Every
 * label goes through tr, which uses the translator when one is given. The caller shows the dialog
 * and then reads ExecutePeriodic, which reports the check box as the user left it.
 */
using System.Drawing;
using System.Windows.Forms;

using Seal.STranslator;

namespace Sealed.Forms
{
    /// <summary>
    /// Setting dialog of the periodic version check: one check box, OK and Cancel.
    /// </summary>
    public class FormPeriodicVersionCheck : Form
    {
        private XmlTranslator Translator;
        private CheckBox checkPeriodic;

        /// <summary>
        /// Reads the check box live, so it gives the user's choice only once the dialog has closed,
        /// and it does so whichever button closed it.
        /// </summary>
        public bool ExecutePeriodic
        {
            get { return checkPeriodic.Checked; }
        }

        public FormPeriodicVersionCheck(XmlTranslator translator, bool executePeriodic)
        {
            Translator = translator;

            Text = tr("Version check settings");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 90);

            checkPeriodic = new CheckBox();
            checkPeriodic.Text = tr("Check for a newer version periodically");
            // Starts from the stored setting, so pressing OK without a change keeps the setting.
            checkPeriodic.Checked = executePeriodic;
            checkPeriodic.Location = new Point(12, 12);
            checkPeriodic.Size = new Size(336, 24);

            Button buttonOk = new Button();
            buttonOk.Text = tr("OK");
            buttonOk.DialogResult = DialogResult.OK;
            buttonOk.Location = new Point(192, 52);

            Button buttonCancel = new Button();
            buttonCancel.Text = tr("Cancel");
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(273, 52);

            Controls.Add(checkPeriodic);
            Controls.Add(buttonOk);
            Controls.Add(buttonCancel);
            // Enter and Escape act as OK and Cancel; the settings test presses OK through
            // AcceptButton.
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
        }

        private string tr(string text)
        {
            // With no translator, the English text is shown as written.
            return Translator == null ? text : Translator.tr(text);
        }
    }
}
