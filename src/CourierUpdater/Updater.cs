/*
 * Applies downloaded update archives to an installed application on a background thread, reporting
 * each stage on a WinForms form through marshalled icon and label updates. run reads the product
 * settings and current version, waits until the main application and the listed files are free,
 * makes one backup, then calls checkUpdateFiles in passes until a pass installs nothing or a
 * restart is required. For each archive that is newer and whose min/max range contains the current
 * version, the outer archive is unpacked to a temp folder and its detached signature is checked
 * against the trusted thumbprints in the settings. The inner archive is then unpacked into the
 * program folder, the update script is run and the new version is written to checklist.xml. The
 * next pass rereads that version, so readProductInfo must run before each checkUpdateFiles, and
 * settingsXml, CurrentVersion and the flags are shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.Pkcs;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;
using SevenZip;
using MelveLin.util;

namespace CourierUpdater
{
    public class Updater
    {
        public const string SETTINGS_FILE = "config/settings.xml";
        /// <summary>
        /// Resolved against the process's current directory, as is SETTINGS_FILE; readProductInfo
        /// and saveProductInfo read and rewrite its CheckList Version attribute.
        /// </summary>
        private const string CHECKLIST_FILE = "checklist.xml";
        public const string BACKUPS_FOLDER = "backup";


        public event EventHandler UpdateSuccess;

        /// <summary>
        /// Static, and set only on the UI thread once every pass has finished without error and
        /// without a restart.
        /// </summary>
        public static bool IsUpdateSucceeded = false;
        /// <summary>
        /// Set by checkUpdateFiles when pending updater component files are present; it ends the
        /// pass loop in run and selects the relaunch branch.
        /// </summary>
        public bool restartNeeded = false;
        /// <summary>
        /// Starts as a fresh temp folder, but checkUpdateFiles points it at ProgramDirectory before
        /// each inner extraction, and extractArchive always unpacks into whatever it holds.
        /// </summary>
        private string extractedUpdateDir;

        public string ProgramDirectory { get; set; }
        public Form1 form { get; set; }

        public Thread updateThread = null;
        public string UpdateFolder { get; set; }
        public string ProductName { get; set; }
        public string ProductCodeName { get; set; }
        public string CurrentVersion { get; set; }
        public string UpdaterVersion { get; set; }
        public string MainFileName { get; set; }
        public string MainAppMutexName { get; set; }

        private XmlDocument settingsXml;
        XmlDocument checklistXml;

        public List<string> CheckFileAccessList { get; set; }

        private List<UpdateInfo> updates;

        /// <summary>
        /// Assigned when run starts, so it is null until then.
        /// </summary>
        public static Updater Instance;

        private Image okImage;
        private Image cancelImage;
        private Image workingImage;

        /// <summary>
        /// Reset at the start of every checkUpdateFiles pass, so the warning in run reflects only
        /// the last pass.
        /// </summary>
        protected bool UpdateWithHigherVersionExists = false;

        public Updater()
        {
            // The GUID name gives each instance its own folder; FullName stores the absolute form
            // of the created path.
            extractedUpdateDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            DirectoryInfo di = Directory.CreateDirectory(extractedUpdateDir);
            extractedUpdateDir = di.FullName;

            RennefenLogger.info("=======Запуск утилиты обновления");
            // A 64-bit process has to load the 64-bit 7z.dll from the x64 subfolder beside the
            // executable.
            if (Environment.Is64BitProcess)
            {
                RennefenLogger.info("Включаем 64-битную версию 7zip...");
                SevenZipCompressor.SetLibraryPath(Application.StartupPath + "/x64/7z.dll");
            }

            // An image that fails to load stays null, and updateIcon then simply clears the
            // PictureBox.
            try
            {
                okImage = Utils.loadBitmapNoLock("images/16x16/button_ok.png");
                cancelImage = Utils.loadBitmapNoLock("images/16x16/button_cancel.png");
                workingImage = Utils.loadBitmapNoLock("images/16x16/kalarm.png");
            }
            catch { }
        }

        /// <summary>
        /// Does all its work on a background thread so the form stays responsive. Every UI change
        /// goes through form.Invoke, and any exception apart from a thread abort ends with an error
        /// box and an enabled close button.
        /// </summary>
        public void run()
        {
            Instance = this;
            RennefenLogger.info("Создаем асинхронный поток обновления...");

            updateThread = new Thread(delegate()
            {
                try
                {
                    // Only the first pass makes a backup and shows the "nothing found" message.
                    bool first = true;
                    RennefenLogger.info("Читаем информацию о продукте");
                    readProductInfo();
                    RennefenLogger.info("Ждем закрытия основного приложения");

                    waitForUpdatingApp();
                    RennefenLogger.info("Продолжаем работу");

                    // Passes repeat because checkUpdateFiles compares every package against the
                    // version read at the start of the pass. For example, with current 1.0,
                    // package 1.1 (range 1.0–1.0) and package 1.2 (range 1.1–1.1): pass one
                    // installs 1.1 and skips 1.2, pass two rereads 1.1 and installs 1.2, and pass
                    // three finds nothing and ends the loop.
                    do
                    {
                        Application.DoEvents();
                        RennefenLogger.info("Читаем информацию о продукте");
                        // Rereads checklist.xml so that CurrentVersion reflects what the previous
                        // pass installed.
                        readProductInfo();

                        if (first)
                        {
                            backup();
                        }

                        // If nothing applies on the very first pass, the user is told and the
                        // thread exits. On later passes, or when a restart is requested, the loop
                        // just ends.
                        if (!checkUpdateFiles())
                        {
                            // After at least one installed pass, a false result is the normal end
                            // of the loop.
                            if (first && !restartNeeded)
                            {
                                Utils.showWarningBox("Не найдено подходящих обновлений!\r\nВозможно, они не скачаны, либо же Ваша версия ПО является актуальной.", MessageBoxButtons.OK);
                                this.form.Invoke(new MethodInvoker(delegate()
                                {
                                    form.MainLabel.Text = "Не найдено подходящих обновлений";
                                    form.closeBtn.Enabled = true;
                                    form.Refresh();
                                }));
                                return;
                            }
                            break;
                        }

                        first = false;

                    } while (!restartNeeded);

                    // A restart can be requested even when this pass installed nothing, because
                    // the check happens before extraction.
                    if (restartNeeded)
                    {
                        string restartMessage = "В только что установленных обновлениях обнаружена новая версия утилиты обновления или ее компонентов.\r\n" +
                                                "Чтобы установить остальные обновления, необходимо рестартовать утилиту - сейчас это произойдет автоматически.";
                        RennefenLogger.warn(restartMessage);
                        MessageBox.Show(Form.ActiveForm, restartMessage);
                        // The relaunch arguments carry the admin flag and the connection string
                        // on. For example, admin with connection X gives: -updateandrestart -admin
                        // -DBConn "X".
                        string upsArguments = "-updateandrestart";

                        if (UpdateScriptRunner.isAdmin)
                        {
                            upsArguments += " -admin";
                        }

                        if (!String.IsNullOrEmpty(UpdateScriptRunner.DBConnString))
                        {
                            upsArguments += " -DBConn \"" + UpdateScriptRunner.DBConnString + "\"";
                        }

                        Process.Start(MainFileName, upsArguments);

                        // Any exception from the exit call is swallowed.
                        try
                        {
                            Environment.Exit(0);
                        }
                        catch
                        {
                        }

                    }
                    else
                    {

                        string cautionMessage = "Утилита не смогла установить некоторые обновления, чья минимальная версия выше, чем текущая версия обновленного приложения.\r\n" +
                            "Скорее всего, это вызвано отсутствием промежуточных обновлений - попробуйте загрузить их с сервера Службы Поддержки!";

                        // Packages that needed a newer starting version than the one reached are
                        // only reported here; they stay in the update folder.
                        if (UpdateWithHigherVersionExists)
                        {
                            MessageBox.Show(cautionMessage, "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            RennefenLogger.warn(cautionMessage);
                        }

                        RennefenLogger.info("Обновление успешно завершено!");
                        form.Invoke(new MethodInvoker(delegate()
                        {
                            updateStateLabel("Нажмите \"ОК\" для завершения работы утилиты!");
                            form.MainLabel.Text = "Обновление успешно завершено";
                            form.MainLabel.ForeColor = Color.Green;
                            form.updateButton.Enabled = true;
                            form.updateButton.Text = "OK";
                            IsUpdateSucceeded = true;
                            form.Refresh();
                            // Raised on the UI thread with null event data, after the form shows
                            // the success state.
                            if (UpdateSuccess != null)
                            {
                                UpdateSuccess(this, null);
                            }
                        }));
                    }
                }
                catch (ThreadAbortException)
                {
                    // перехватываем исключение, генерируемое при прерывании потока
                }
                catch (Exception ex)
                {
                    // Reached for any failure, including a thrown signature or thumbprint check or
                    // the user cancelling the wait for the main application.
                    RennefenLogger.error("Общая ошибка установки обновлений", ex);
                    Utils.showErrorBox(ex.Message, MessageBoxButtons.OK);
                    this.form.Invoke(new MethodInvoker(delegate()
                    {
                        form.MainLabel.Text = "Произошла ошибка";
                        form.closeBtn.Enabled = true;
                        form.MainLabel.ForeColor = Color.Red;
                        form.Refresh();
                    }));
                }
            });
            RennefenLogger.info("Запуск треда апдейтера");

            // As a background thread it does not keep the process alive once the form's thread
            // ends.
            updateThread.IsBackground = true;
            updateThread.Start();
        }

        /// <summary>
        /// The image is set through form.Invoke so it can be called from the update thread. Every
        /// exception is swallowed, for instance when the form has already closed.
        /// </summary>
        public void updateIcon(PictureBox pb, Image img)
        {
            try
            {
                form.Invoke(new MethodInvoker(delegate()
                {
                    pb.Image = img;
                    Application.DoEvents();
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marshals the text onto the form's thread and also restores a minimized window, so each
        /// new stage brings the form back into view.
        /// </summary>
        public void updateStateLabel(string s)
        {
            try
            {
                form.Invoke(new MethodInvoker(delegate()
                {
                    form.currUpdateLabel.Text = s;
                    if (form.WindowState != FormWindowState.Normal)
                    {
                        form.WindowState = FormWindowState.Normal;
                    }
                    Application.DoEvents();
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Aborting raises ThreadAbortException inside the worker, which run catches and re-raises
        /// automatically as the catch ends. Join waits at most five seconds, and any failure is
        /// only logged.
        /// </summary>
        public void stop()
        {
            try
            {
                if ((updateThread != null) && (updateThread.IsAlive))
                {
                    RennefenLogger.info("Пытаемся остановить...");
                    updateThread.Abort();
                    RennefenLogger.info("Ждем окончания работы потока (не более 5 секунд)...");
                    updateThread.Join(5000);
                    // Assigns the label directly rather than through Invoke, so this part runs
                    // only correctly on the form's thread.
                    form.MainLabel.Text = "Установка обновлений прервана!";
                    updateStateLabel("");
                    RennefenLogger.info("Остановили");
                }
            }
            catch (Exception e)
            {
                RennefenLogger.warn("Ошибка остановки потока: " + e.Message);
            }
        }

        /// <summary>
        /// Holds one package's path and the three version strings parsed from its file name.
        /// </summary>
        public class UpdateInfo
        {
            public String file;
            public string version;
            public string minVersion;
            public string maxVersion;
        }

        /// <summary>
        /// Lists the packages in UpdateFolder that are newer than currentVersion, sorted from
        /// lowest to highest version, so older packages are applied first within a pass.
        /// </summary>
        public List<UpdateInfo> getUpdates(Version currentVersion)
        {
            List<UpdateInfo> updatesAvailable = new List<UpdateInfo>();
            Regex updateRegex = new Regex("^update_" + ProductCodeName + "_(?<ver>[0-9\\.]+)_(?<minVer>[0-9\\.]+)_(?<maxVer>[0-9\\.]+).7z$", RegexOptions.Compiled);
            string[] updateFiles = Directory.GetFiles(UpdateFolder);
            foreach (string updateFile in updateFiles)
            {
                Match updateMatch = updateRegex.Match(Path.GetFileName(updateFile));
                if (updateMatch.Success)
                {
                    string updVer = updateMatch.Groups["ver"].Value;
                    string minVer = updateMatch.Groups["minVer"].Value;
                    string maxVer = updateMatch.Groups["maxVer"].Value;

                    // A name whose digits and dots do not form a valid version makes Version
                    // throw, which fails the whole pass.
                    Version vUpdVer = new Version(updVer);

                    // Only strictly newer versions are kept; whether the range fits is decided
                    // later in checkUpdateFiles.
                    if (vUpdVer.CompareTo(currentVersion) > 0)
                    {
                        RennefenLogger.info("Обнаружено обновление для установки: " + Path.GetFileName(updateFile));
                        UpdateInfo update = new UpdateInfo();
                        update.file = updateFile;
                        update.version = updVer;
                        update.minVersion = minVer;
                        update.maxVersion = maxVer;
                        updatesAvailable.Add(update);
                    }
                }
            }

            updatesAvailable.Sort(delegate(UpdateInfo u1, UpdateInfo u2)
            {
                return new Version(u1.version).CompareTo(new Version(u2.version));
            });

            return updatesAvailable;
        }

        /// <summary>
        /// Handler for each file start reported by the extractor; the label shows the entry name
        /// and the percent done so far.
        /// </summary>
        protected void onFileExtractStarted(object sender, FileInfoEventArgs e)
        {
            updateStateLabel("Распаковка: " + e.FileInfo.FileName + " " + e.PercentDone + "%");
            Application.DoEvents();
        }

        /// <summary>
        /// Installs every listed package whose range contains the version read at the start, and
        /// returns true if at least one was installed. It stops early with restartNeeded set when
        /// pending updater files exist, and rethrows any failure after showing the cancel icon.
        /// </summary>
        public bool checkUpdateFiles()
        {
            bool updatedHere = false;
            try
            {
                // The flag is cleared here so that only packages skipped in this pass can set it
                // again.
                UpdateWithHigherVersionExists = false;
                updateIcon(form.icon1, workingImage);
                // curVer is fixed for the whole pass; versions installed here are seen only when
                // run rereads checklist.xml on the next pass.
                Version curVer = new Version(CurrentVersion);
                updates = getUpdates(curVer);
                foreach (UpdateInfo update in updates)
                {
                    Application.DoEvents();
                    RennefenLogger.info("Просмотр обновления " + update.file + "...");
                    Version minVersion = new Version(update.minVersion);
                    Version maxVersion = new Version(update.maxVersion);

                    // With current 2.0.5, min 2.1.0 is too new, and the package is noted but
                    // skipped. With min 2.0.0 and max 2.0.9 it installs, while max 2.0.4 skips it
                    // silently.
                    if (curVer.CompareTo(minVersion) < 0)
                    {
                        UpdateWithHigherVersionExists = true;
                    }
                    else if ((curVer.CompareTo(minVersion) >= 0) &&
                             (curVer.CompareTo(maxVersion) <= 0))
                    {
                        // These underscore-suffixed names, checked in the current directory, mark
                        // updater components from an earlier package that the running process
                        // cannot replace. Breaking here leaves the installation to the relaunched
                        // updater.
                        if (File.Exists("CourierUpdater.ex_") ||
                            File.Exists("7z.dl_") ||
                            File.Exists(@"x64/7z.dl_") ||
                            File.Exists("SevenZipSharp.dl_") ||
                            File.Exists("System.Data.SqlServerCe.dl_")
                            )
                        {
                            restartNeeded = true;
                            break;
                        }

                        updateStateLabel("Устанавливаем: " + Path.GetFileName(update.file));
                        // Распаковываем во временный каталог
                        string tempDir = Path.GetTempPath();
                        // This local holds the temp folder for the outer archive, which contains
                        // the signature and the inner archive.
                        string extractedUpdateDir = Path.Combine(tempDir, Guid.NewGuid().ToString());
                        Directory.CreateDirectory(extractedUpdateDir);

                        // The field is pointed at the program folder so that extractArchive
                        // unpacks the inner archive in place, while the local keeps the temp
                        // folder.
                        this.extractedUpdateDir = this.ProgramDirectory;
                        using (SevenZipExtractor archive = new SevenZipExtractor(update.file))
                        {
                            // Every entry path is validated before anything is written, so a
                            // single bad entry aborts extraction completely.
                            checkArchiveEntries(archive, extractedUpdateDir);
                            archive.ExtractArchive(extractedUpdateDir);
                        }

                        // Both files are located in the temp folder that was just filled.
                        string updateSignFile = getSignFile(extractedUpdateDir);
                        // The legacy format is chosen by the returned name's last character, for
                        // example x.sgn1. This matters because on Windows the *.sgn search also
                        // matches .sgn1 files.
                        bool isLegacy = updateSignFile.EndsWith("1");
                        string updateFile = getUpdateFile(extractedUpdateDir);

                        CryptUtilsLegacy cryptLegacy = new CryptUtilsLegacy(Application.StartupPath + "\\tmp");

                        // A missing OnlineService node or SupportCertificate attribute throws here
                        // and fails the pass.
                        string supportThumbprint = settingsXml.SelectSingleNode("/Settings/OnlineService").Attributes["SupportCertificate"].Value.ToUpper();
                        // Splitting on commas and spaces lets the setting hold several
                        // thumbprints; for example, "AB12…, CD34…" gives two entries.
                        string[] supportThumbprints = supportThumbprint.Split(new char[]{ ',', ' '}, StringSplitOptions.RemoveEmptyEntries);

                        updateStateLabel("Проверка ЭП под обновлением...");
                        RennefenLogger.info("Проверка ЭП под обновлением...");
                        string updateThumbprint = "";
                        SignedCms cms = null;
                        if (isLegacy)
                        {
                            cryptLegacy.verifySignature(updateFile, updateSignFile);
                            updateThumbprint = cryptLegacy.getSignerCertBySignFile(File.ReadAllBytes(updateSignFile)).ToUpper();
                            RennefenLogger.info("ЭЦП старого образца.");
                        }
                        else
                        {
                            CryptUtils.checkSignature(File.ReadAllBytes(updateFile), File.ReadAllBytes(updateSignFile), out cms);
                            // The certificate of the signer, not any certificate carried in the
                            // signature, is compared with the trusted list.
                            updateThumbprint = cms.SignerInfos[0].Certificate.Thumbprint;
                        }

                        // Upper-casing both sides makes the ordinal Equals comparison below ignore
                        // case.
                        updateThumbprint = updateThumbprint.ToUpper();

                        // A SHA-1 thumbprint written as hex has 40 characters, so any other length
                        // is rejected before the comparison.
                        if (updateThumbprint.Length != 40)
                            throw new Exception("Отпечаток сертификата подписи под обновлением " + updateThumbprint + " имеет некорректную длину (возможно, обновление загружено с ошибками)");

                        RennefenLogger.info("Сертификат обновления: " + updateThumbprint);

                        // The package is accepted only when the signer's thumbprint equals one of
                        // the configured entries exactly.
                        bool updateSignedBackend = false;
                        foreach (string supTh in supportThumbprints)
                        {
                            RennefenLogger.info("Сверяем с доверенным сертификатом Службы Поддержки: " + supTh);
                            if (supTh.Equals(updateThumbprint))
                            {
                                RennefenLogger.info("Совпал!");
                                updateSignedBackend = true;
                                break;
                            }
                        }

                        if (!updateSignedBackend)
                        {
                            throw new Exception("Сертификат " + updateThumbprint + ", которым подписано обновление не найден в списке доверенных сертификатов!");
                        }


                        // Сначала удаляем service files, чтобы не мешались, потом будут распакованы
                        try
                        {
                            updateStateLabel("Удаление каталога ServiceFiles...");
                            RennefenLogger.info("Удаление каталога ServiceFiles...");
                            // When this delete succeeds, everything in ServiceFiles, including the
                            // script that copyFiles runs, comes from this package. A missing
                            // folder or a failed delete is ignored.
                            Directory.Delete(Path.Combine(ProgramDirectory, "ServiceFiles"), true);
                        }
                        catch
                        {
                            // Nothing to delete
                        }

                        updateStateLabel("Распаковка архива...");
                        RennefenLogger.info("Распаковка архива...");
                        try
                        {
                            // Unpacks the verified inner archive into the program folder through
                            // the field set earlier.
                            extractArchive(updateFile);
                        }
                        catch (Exception ex1)
                        {
                            // Only the error message that contains this SevenZipSharp text is
                            // retried, once, after a one-second pause. A second failure propagates
                            // unwrapped, and any other failure is wrapped.
                            if ((ex1 != null) && (ex1.Message.Contains("The execution has failed due to the bug in the SevenZipSharp")))
                            {
                                RennefenLogger.warn("Первая нефатальная ошибка распаковки, пытаемся еще раз...");
                                Thread.Sleep(1000);
                                extractArchive(updateFile);
                            }
                            else
                            {
                                throw new Exception("Ошибка распаковки архива с обновлением", ex1);
                            }
                        }

                        // Удаляем временный каталог
                        try
                        {
                            // Removes only the temp folder holding the outer archive's contents; a
                            // failure is logged and installation carries on.
                            Directory.Delete(extractedUpdateDir, true);
                        }
                        catch (Exception ex)
                        {
                            RennefenLogger.warn("Не удалось удалить временный каталог: " + ex.Message);
                        }

                        // When the update script reports failure, the exception ends run() with an
                        // error and the remaining packages are not installed.
                        if (!copyFiles(update))
                        {
                            throw new Exception("Исполнение цепочки обновлений было прервано, причина должна была быть сообщена ранее.\r\nПродолжите исполнение скриптов после ее устранения!");
                        }

                        // At least one package was installed, which tells run that another pass
                        // may apply more packages.
                        updatedHere = true;                        
                    }

                    // Checked in the current directory after every listed package, installed or
                    // skipped, so the same settings file can be applied several times in one pass.
                    if (File.Exists("updateSettings.xml"))
                    {
                        updateStateLabel("Обновление настроек...");
                        Utils.updateSettingsStatic("updateSettings.xml");
                    }
                }

                // Reached when the loop ends or breaks for a restart; a thrown error goes to the
                // catch instead.
                updateIcon(form.icon1, okImage);
                updateStateLabel("");
            }
            catch
            {
                updateIcon(form.icon1, cancelImage);
                throw;
            }

            return updatedHere;
        }

        /// <summary>
        /// Unpacks the given archive into the current value of the extractedUpdateDir field,
        /// reporting progress per file. Entry paths are validated first, just as for the outer
        /// archive.
        /// </summary>
        private void extractArchive(string updateFile)
        {
            using (SevenZipExtractor archive = new SevenZipExtractor(updateFile))
            {
                archive.FileExtractionStarted += onFileExtractStarted;
                checkArchiveEntries(archive, extractedUpdateDir);
                archive.ExtractArchive(extractedUpdateDir);
            }
        }

        /// <summary>
        /// Throws if any entry would resolve outside dir, before any file is written. An empty or
        /// null dir means the current directory.
        /// </summary>
        private static void checkArchiveEntries(SevenZipExtractor archive, string dir)
        {
            // The trailing separator stops a sibling such as C:\AppX from matching base C:\App\.
            string baseDir = Path.GetFullPath(String.IsNullOrEmpty(dir) ? "." : dir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ArchiveFileInfo entry in archive.ArchiveFileData)
            {
                // Appending a separator lets an entry that resolves to the base folder itself
                // still pass the prefix test. For base C:\App\, sub\a.dll gives C:\App\sub\a.dll\
                // and passes, while ..\x.dll gives C:\x.dll\ and is rejected.
                string target = Path.GetFullPath(Path.Combine(baseDir, entry.FileName)) + Path.DirectorySeparatorChar;
                if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("Недопустимый путь файла в архиве: " + entry.FileName);
                }
            }
        }

        /// <summary>
        /// Returns the first *.sgn match, falling back to the first *.sgn1. Any failure, including
        /// an empty result, becomes a "signature file not found" exception.
        /// </summary>
        private string getSignFile(string dir)
        {
            try
            {
                string[] files = Directory.GetFiles(dir, "*.sgn");
                if (files.Length > 0)
                {
                    return files[0];
                }
                else
                {
                    // Indexing an empty array throws, which the catch turns into the same message.
                    return Directory.GetFiles(dir, "*.sgn1")[0];
                }
            }
            catch
            {
                throw new Exception("Не найден файл с подписью.");
            }
        }

        /// <summary>
        /// Returns the first *.7z in the folder; when there is none, the index throws and is
        /// reported as a missing update file.
        /// </summary>
        private string getUpdateFile(string dir)
        {
            try
            {
                return Directory.GetFiles(dir, "*.7z")[0];
            }
            catch
            {
                throw new Exception("Не найден файл обновления.");
            }
        }

        /// <summary>
        /// Blocks until the main application is closed and every listed file is free, asking the
        /// user to retry each time; choosing Cancel throws, which ends run with an error.
        /// </summary>
        public void waitForUpdatingApp()
        {
            updateIcon(form.icon2, workingImage);
            RennefenLogger.info("Ожидание закрытия основного приложения (5сек)...");
            updateStateLabel("Ожидаем закрытия основного приложения...");
            Application.DoEvents();
            // Each check waits up to five seconds before the prompt is shown again.
            while (!waitForMainAppClosed())
            {
                string message = "Пожалуйста, закройте основное приложение " + MainFileName + ", иначе установщик обновлений не сможет отработать корректно!\r\n" +
                                 "Нажмите ОК для продолжения или Отмена (в этому случае обновления НЕ БУДУТ установлены).";
                RennefenLogger.warn(message);
                if (MessageBox.Show(message, "Предупреждение", MessageBoxButtons.OKCancel) != DialogResult.OK)
                {
                    updateIcon(form.icon2, cancelImage);
                    throw new Exception("Обновляемая программа занята");
                }
            }

            // Entries come from readProductInfo's comma split and are trimmed here, so "a.dll,
            // b.dll" works. A listed file that does not exist is skipped.
            foreach (string checkname in CheckFileAccessList)
            {
                string name = checkname.Trim();
                if (checkname.Length > 0)
                {
                    while (File.Exists(Path.Combine(ProgramDirectory, name)) && !Utils.waitForLockedFile(Path.Combine(ProgramDirectory, name), 5000))
                    {
                        string warningMessage = "Пожалуйста, закройте приложение, захватившее файл " + name + " (например, ОГНИ, НПЮЛ, MS Office), иначе установщик обновлений не сможет отработать корректно!\r\n" +
                                     "Нажмите ОК для продолжения или Отмена (в этом случае обновления НЕ БУДУТ установлены).";
                        RennefenLogger.warn(warningMessage);
                        if (MessageBox.Show(warningMessage, "Предупреждение", MessageBoxButtons.OKCancel) != DialogResult.OK)
                        {
                            updateIcon(form.icon2, cancelImage);
                            throw new Exception("Обновляемая программа занята");
                        }
                    }
                }
            }

            updateIcon(form.icon2, okImage);
            updateStateLabel("");
        }

        /// <summary>
        /// Returns true once the main application is considered closed. Without a mutex name it
        /// waits up to five seconds for the main file's lock to clear; otherwise it waits on the
        /// named mutex.
        /// </summary>
        private bool waitForMainAppClosed()
        {
            if (String.IsNullOrEmpty(MainAppMutexName))
            {
                return Utils.waitForLockedFile(Path.Combine(ProgramDirectory, MainFileName), 5000);
            }
            else
            {
                return Utils.waitForMutex(MainAppMutexName);
            }
        }

        /// <summary>
        /// Runs the backup only when backupCheckBox is unchecked; a checked box shows the cancel
        /// icon and skips it. A failure shows the cancel icon and rethrows.
        /// </summary>
        public void backup()
        {
            if (!form.backupCheckBox.Checked)
            {
                try
                {
                    updateIcon(form.icon3, workingImage);
                    updateStateLabel("Резервное копирование...");

                    string backupDir = Path.Combine(ProgramDirectory, BACKUPS_FOLDER);

                    RennefenLogger.info("Начинаем резервное копирование...");

                    form.Invoke(new MethodInvoker(delegate()
                    {
                        form.backupProgressLabel.Text = "Составление списка файлов...";
                    }));

                    // Progress callbacks come from the backup routine, and each label change is
                    // marshalled onto the form's thread.
                    Utils.backup(ProgramDirectory, backupDir, Utils.BackupType.allServiceFilesOnly, new EventHandler<ProgressEventArgs>(delegate(object sender, ProgressEventArgs e)
                    {
                        string str = e.PercentDone + "%";
                        // Comparing against the current label text skips Invoke when the percent
                        // has not changed; for example, repeated 42 values produce one "42%"
                        // update.
                        if (str != form.backupProgressLabel.Text)
                        {
                            form.Invoke(new MethodInvoker(delegate()
                            {
                                form.backupProgressLabel.Text = e.PercentDone + "%";
                                Application.DoEvents();
                            }));
                        }
                    }));
                    

                    updateIcon(form.icon3, okImage);
                }
                catch
                {
                    updateIcon(form.icon3, cancelImage);
                    throw;
                }
            }
            else
            {
                updateIcon(form.icon3, cancelImage);
            }
        }

        /// <summary>
        /// Renames three files in the current directory to their dotted names, runs the package's
        /// update script and, on success, records the package version. It returns false only when
        /// the script reports failure; exceptions are rethrown after the cancel icon is shown.
        /// </summary>
        public bool copyFiles(UpdateInfo update)
        {
            try
            {
                updateIcon(form.icon4, workingImage);

                try
                {

                    // The dotted target is deleted first because File.Move fails when the
                    // destination exists. Each rename failure is only logged.
                    if (File.Exists("CourierNET.exe"))
                    {
                        File.Delete("Courier.NET.exe");
                        File.Move("CourierNET.exe", "Courier.NET.exe");
                    }
                }
                catch (Exception e)
                {
                    RennefenLogger.warn("Не удалось переименовать файл CourierNET.exe: " + e.Message);
                }

                try
                {

                    if (File.Exists("CourierNET.pdb"))
                    {
                        File.Delete("Courier.NET.pdb");
                        File.Move("CourierNET.pdb", "Courier.NET.pdb");
                    }
                }
                catch (Exception e)
                {
                    RennefenLogger.warn("Не удалось переименовать файл CourierNET.pdb: " + e.Message);
                }

                try
                {
                    if (File.Exists("CourierNETexe.config"))
                    {
                        File.Delete("Courier.NET.exe.config");
                        File.Move("CourierNETexe.config", "Courier.NET.exe.config");
                    }
                }
                catch (Exception e)
                {
                    RennefenLogger.warn("Не удалось переименовать файл CourierNETexe.config: " + e.Message);
                }


                // The runner gets the already loaded settings document and the program folder.
                UpdateScriptRunner ups = new UpdateScriptRunner();
                ups.SettingsXml = settingsXml;
                ups.ProgramDirectory = ProgramDirectory;
                updateStateLabel("Исполнение скрипта обновления...");
                RennefenLogger.info("Исполнение скрипта...");
                // The script path is the one unpacked into ServiceFiles from this package.
                if (!ups.run(Path.Combine(ProgramDirectory, "ServiceFiles/updaterscript.txt")))
                {
                    return false;
                }

                // Set only after the script succeeds, so a failed script leaves checklist.xml at
                // the old version.
                CurrentVersion = update.version;
                saveProductInfo();

                updateIcon(form.icon4, okImage);
            }
            catch
            {
                updateIcon(form.icon4, cancelImage);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Reloads the settings and current version; it is called before the wait and at the start
        /// of every pass. The name and mainFileName attributes are required, while codename, mutex
        /// name and file list fall back to defaults.
        /// </summary>
        public void readProductInfo()
        {
            settingsXml = new XmlDocument();
            // Resolved against the current directory; a missing file or ProductInfo node throws
            // out of run.
            settingsXml.Load(SETTINGS_FILE);
            XmlNode productNode = settingsXml.SelectSingleNode("/Settings/ProductInfo");


            ProductName = productNode.Attributes["name"].Value;
            // The code name defaults to the product name and is what getUpdates matches in file
            // names.
            ProductCodeName = ProductName;
            try
            {
                ProductCodeName = productNode.Attributes["codename"].Value;
            }
            catch { }
            MainFileName = productNode.Attributes["mainFileName"].Value;

            try
            {
                MainAppMutexName = productNode.Attributes["mainAppMutexName"].Value;
            }
            catch
            {
                MainAppMutexName = "";
            }

            CheckFileAccessList = new List<string>();
            if (productNode.Attributes["CheckFileAccessList"] != null)
            {
                // Split on commas with no trimming; waitForUpdatingApp trims each entry.
                CheckFileAccessList = new List<string>(productNode.Attributes["CheckFileAccessList"].Value.Split(",".ToCharArray()));
            }


            // The version comes from checklist.xml first, then the settings version attribute,
            // then the main file's FileVersion, and an empty result at the end throws.
            try
            {
                checklistXml = new XmlDocument();
                checklistXml.Load(CHECKLIST_FILE);
                CurrentVersion = checklistXml.SelectSingleNode("/CheckList").Attributes["Version"].Value;
            }
            catch (Exception ex)
            {
                MessageBox.Show(Form.ActiveForm, "Не удалось извлечь текущую версию из checklist.xml, пытаемся извлечь из settings.xml!");
                RennefenLogger.error("Ошибка извлечения версии из checklist.xml", ex);

                try
                {
                    CurrentVersion = productNode.Attributes["version"].Value;
                }
                catch (Exception ex1)
                {
                    RennefenLogger.warn("Не удалось извлечь версию из settings.xml, берем версию исполнимого файла");
                    RennefenLogger.error("Ошибка извлечения версии из settings.xml", ex1);
                }

                // FileVersionInfo reads MainFileName relative to the current directory.
                if (String.IsNullOrEmpty(CurrentVersion))
                {
                    FileVersionInfo ver = FileVersionInfo.GetVersionInfo(MainFileName);
                    CurrentVersion = ver.FileVersion;
                }
            }


            if (String.IsNullOrEmpty(CurrentVersion))
            {
                throw new Exception("Не удалось прочитать текущую версию");
            }

            // Taken from this updater's own assembly file version.
            UpdaterVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            RennefenLogger.info("Текущая версия: " + CurrentVersion);
        }

        /// <summary>
        /// Reloads checklist.xml rather than reusing the cached document, sets its Version
        /// attribute to CurrentVersion and saves it; the next readProductInfo reads that value. A
        /// missing CheckList node throws.
        /// </summary>
        private void saveProductInfo()
        {
            checklistXml = new XmlDocument();
            checklistXml.Load(CHECKLIST_FILE);
            checklistXml.SelectSingleNode("/CheckList").Attributes["Version"].Value = CurrentVersion;
            checklistXml.Save(CHECKLIST_FILE);
            updateStateLabel("Приложение обновлено до версии " + CurrentVersion + ", нажите ОК!");

            RennefenLogger.info("Обновили версию приложения: " + CurrentVersion);
        }
    }



}
