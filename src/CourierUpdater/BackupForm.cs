/*
 * Shows a small progress window while the program directory is backed up into
 * Updater.BACKUPS_FOLDER under it. On load it counts down three seconds, reads product info from
 * the settings XML, then waits for the main application to close, asking the user again each time
 * the wait fails. The backup itself runs on a separate STA thread whose progress callback marshals
 * updates to the form through Invoke. When the backup returns, that thread shows a completion
 * message, optionally restarts the main file and exits the application. backupType and restartARM
 * are read only after loading starts, so callers set them before showing the form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Diagnostics;
using SevenZip;
using System.IO;
using System.Xml;
using System.Media;

using MelveLin.w7;

namespace CourierUpdater
{
    public partial class BackupForm : Form
    {
        public Utils.BackupType backupType;
        /// <summary>
        /// Points to the most recently constructed form; set in the constructor before anything
        /// else can fail.
        /// </summary>
        public static BackupForm Instance;
        /// <summary>
        /// Cleared once Utils.backup returns on the worker thread.
        /// </summary>
        private bool isRunning = true;

        /// <summary>
        /// When true, the main file named in the product info is started again after the completion
        /// message.
        /// </summary>
        public bool restartARM = true;

        /// <summary>
        /// Empty when the settings have no mainAppMutexName attribute; this selects how
        /// waitForMainAppClosed waits.
        /// </summary>
        string MainAppMutexName;
        string MainFileName;

        string ProductName;

        public BackupForm()
        {
            InitializeComponent();
            Instance = this;

            if (this.DesignMode) { return; }

            // Any failure to load the logo is swallowed and the picture box stays empty.
            try { logoBox.Image = Utils.loadBitmapNoLock("./images/logosmall.png"); }
            catch { }
        }

        /// <summary>
        /// Returns false when the main application still looks open, which drives the retry loop in
        /// OnLoad. Without a mutex name it falls back to Utils.waitForLockedFile on the main file
        /// with a 5000 limit; otherwise it waits on the named mutex.
        /// </summary>
        bool waitForMainAppClosed()
        {
            if (String.IsNullOrEmpty(MainAppMutexName))
            {
                return Utils.waitForLockedFile(
                    Path.Combine(Application.StartupPath, MainFileName),
                    5000);
            }
            else
            {
                return Utils.waitForMutex(MainAppMutexName);
            }
        }

        /// <summary>
        /// The name and mainFileName attributes are required: a missing node or attribute gives a
        /// null whose Value access throws. Only mainAppMutexName is optional and falls back to "".
        /// </summary>
        public void readProductInfo()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Updater.SETTINGS_FILE);

            XmlNode node = doc.SelectSingleNode("/Settings/ProductInfo");
            ProductName = node.Attributes["name"].Value;
            MainFileName = node.Attributes["mainFileName"].Value;


            try { MainAppMutexName = node.Attributes["mainAppMutexName"].Value; }
            catch { MainAppMutexName = ""; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            SubactionLabel.Text = "Ожидание закрытия основного приложения";

            for (int i = 0; i < 3; ++i)
            {
                SubactionLabel.Text = "Осталось еще " + (3 - i) + " сек";
                Thread.Sleep(1000);
            }
            
            RennefenLogger.info("Ожидание закрытия основного приложения (3 сек)...");
            Application.DoEvents();

            // Must run before waitForMainAppClosed, which depends on MainFileName and
            // MainAppMutexName filled here.
            readProductInfo();

            // OK retries the wait; Cancel, or closing the dialog, ends the process at once with
            // exit code 0 and no backup.
            while (!waitForMainAppClosed())
            {
                string msg = "Пожалуйста, закройте основное приложение " + MainFileName + ", иначе утилита резервного копирования не сможет отработать корректно!\r\nНажмите ОК для продолжения или Отмена.";
                RennefenLogger.warn(msg);
                if (MessageBox.Show(msg, "Предупреждение", MessageBoxButtons.OKCancel) != DialogResult.OK)
                {
                    System.Environment.Exit(0);
                }
            }

            SubactionLabel.Text = "Составление списка файлов";
            Thread th = new Thread(
                () =>
                {
                    // Caches the last reported value so the form is only invoked when PercentDone
                    // changes; ten events all reporting 42 cause one update.
                    int percent = 0;
                    Utils.backup(Application.StartupPath,
                        Path.Combine(Application.StartupPath, Updater.BACKUPS_FOLDER),
                        backupType,
                        new EventHandler<ProgressEventArgs>(
                            (sender, e1) =>
                            {
                                if (e1.PercentDone != percent)
                                {
                                    percent = e1.PercentDone;
                                    this.Invoke(new MethodInvoker(
                                        () =>
                                        {
                                            try
                                            {
                                                // The bar starts as Marquee and switches to
                                                // Continuous on the first real percentage so the
                                                // value is visible; errors from setting Value are
                                                // ignored, but the label is still updated.
                                                if (progressBar1.Style != ProgressBarStyle.Continuous)
                                                {
                                                    progressBar1.Style = ProgressBarStyle.Continuous;
                                                }
                                                progressBar1.Value = percent;
                                            }
                                            catch { }
                                            SubactionLabel.Text = "Создание архива: " + e1.PercentDone + "%";
                                        }));
                                    Application.DoEvents();
                                }
                            }
                        ));
                    isRunning = false;

                    // After the backup returns the bar is forced to a full 100 whatever the last
                    // reported percentage was.
                    this.Invoke(new MethodInvoker(
                        () =>
                        {
                            SubactionLabel.Text = "Создание резервной копии завершено.";
                            progressBar1.Style = ProgressBarStyle.Continuous;
                            progressBar1.Value = 100;
                        }));

                    try
                    {
                        // This Updater is used only to read the product info for MainFileName; its
                        // directories are set before readProductInfo is called.
                        Updater updater = new Updater();
                        updater.ProgramDirectory = Application.StartupPath;
                        updater.UpdateFolder = Path.Combine(Application.StartupPath, "update");
                        updater.readProductInfo();

                        MessageBox.Show("Создание резервной копии завершено!", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        if (restartARM)
                        {
                            Process.Start(updater.MainFileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here is logged, and Application.Exit below still runs.
                        RennefenLogger.error("Ошибка завершения резервного копирования", ex);
                    }
                    Application.Exit();
                });
            // The apartment state has to be set before Start; the thread also shows message boxes.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();

        }
    }
}
