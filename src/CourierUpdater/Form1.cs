/*
 * Runs the update from this window. The constructor gives a new Updater this form, the program
 * folder and its update subfolder, and the update button starts it. Once Updater.IsUpdateSucceeded
 * is true, the same button closes the form instead. Every close goes through updater.stop first.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace CourierUpdater
{
    public partial class Form1 : Form
    {
        private Updater updater;

        public Form1()
        {
            InitializeComponent();

            updater = new Updater();
            updater.form = this;
            updater.ProgramDirectory = Application.StartupPath;
            updater.UpdateFolder = Path.Combine(Application.StartupPath, "update");
        }

        private void updateButton_Click(object sender, EventArgs e)
        {
            // После успешного обновления кнопка "OK" закрывает окно
            if (Updater.IsUpdateSucceeded)
            {
                Close();
                return;
            }

            // These controls are locked before run so they can't be used while the update starts.
            updateButton.Enabled = false;
            closeBtn.Enabled = false;
            backupCheckBox.Enabled = false;
            updater.run();
        }

        private void closeBtn_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            updater.stop();
            base.OnFormClosing(e);
        }
    }
}
