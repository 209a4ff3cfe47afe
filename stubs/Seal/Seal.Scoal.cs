// Stand-in for the maker's library Seal.Scoal (no registry serves it): a modal dialog that
// drives a MessageWorker from a WinForms timer and closes itself when it has terminated.
using System;
using System.Drawing;
using System.Windows.Forms;
using Seal.DesignPattern;

namespace Seal.Scoal
{
    public class FormSyncExecuter : Form
    {
        private readonly MessageWorker worker;
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Timer timer = new Timer();

        public FormSyncExecuter(MessageWorker worker, string title, string message)
        {
            this.worker = worker;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(320, 80);
            Controls.Add(new Label { Text = message, Location = new Point(12, 12), Size = new Size(296, 20) });
            progress.Location = new Point(12, 40);
            progress.Size = new Size(296, 20);
            progress.Maximum = Math.Max(worker.getTotalVolume(), 1);
            Controls.Add(progress);

            timer.Interval = 10;
            timer.Tick += onTick;
            Load += (s, e) => timer.Start();
            FormClosing += onFormClosing;
        }

        private void onTick(object sender, EventArgs e)
        {
            worker.Run();
            progress.Value = Math.Max(0, Math.Min(worker.getProcessedVolume(), progress.Maximum));
            if (worker.Terminated)
            {
                timer.Stop();
                Close();
            }
        }

        private void onFormClosing(object sender, FormClosingEventArgs e)
        {
            timer.Stop();
            // Closed by hand before the worker ended.
            if (!worker.Terminated) worker.Canceled = true;
        }
    }
}
