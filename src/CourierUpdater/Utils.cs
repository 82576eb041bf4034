/*
 * Supports an updater process with static helpers for files, mutexes, backups, settings and
 * dialogs. Before replacing files, a caller can poll until a file opens for writing, or until a
 * named mutex can be taken, which shows the main program has let go of it. backup uses the listing
 * methods to walk the program folder into relative names. Those methods also fill the static size
 * total, which backup logs and shows before handing the names to a 7-Zip compressor.
 * updateSettingsStatic merges an update XML into the settings file, sending UpdateXmlTree sections
 * to updateSettingsXmlTree and plain sections to setSetting, then saves and deletes the update
 * file.
 */
using System;
using SevenZip;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using MelveLin.util;
using System.Threading;
using System.Drawing;

namespace CourierUpdater
    {
    public class Utils
        {

        /// <summary>
        /// Ждем пока закрылся файл
        /// </summary>
        /// <param name="file"></param>
        public static bool waitForLockedFile(string file, int timeoutMs)
            {
            // Polls every 100 ms until the file opens for writing. A timeoutMs of 0 waits without
            // limit, a negative value allows one try only, and a positive one is spent in 100 ms
            // steps. For example, 250 leaves 150, then 50, then -50, so four opens are tried
            // before it returns false.
            while (true)
                {
                try
                    {
                    // File.OpenWrite uses OpenOrCreate, so a missing file in an existing folder is
                    // created and counts as free. The stream closes at once, so the file is not
                    // held.
                    using (FileStream fs = File.OpenWrite(file))
                        {
                        return true;
                        }
                    }
                catch (Exception e)
                    {
                    //блокировкой файла считаем только IOException, кроме ненайденного каталога
                    if (!(e is IOException) || e is DirectoryNotFoundException)
                        return false;
                    }
                // Reaching this point means the file is locked; the branches below decide whether
                // to sleep and retry or give up.
                if (timeoutMs == 0)
                    {
                    System.Threading.Thread.Sleep(100);
                    continue;
                    }
                if (timeoutMs > 0)
                    {
                    System.Threading.Thread.Sleep(100);
                    timeoutMs -= 100;
                    // When the countdown lands exactly on zero, it is pushed to -1 so the next
                    // round does not read it as the endless-wait value. For example, 200 becomes
                    // 100, then -1, then gets one last try.
                    if (timeoutMs == 0)
                        timeoutMs--;
                    continue;
                    }
                break;
                }
            return false;
            }

        public static bool waitForLockedFile(string file)
            {
            return waitForLockedFile(file, 0);
            }

    

        public static bool isMainAppMutexActive(string mainAppMutex)
            {
            try
                {
                using Mutex localMutex = new Mutex(false, mainAppMutex);
                // If another holder keeps the named mutex, WaitOne fails within 100 ms, and this
                // is read as the main program still running. When the mutex is acquired, it is
                // released at once, so this check never keeps it.
                if (!localMutex.WaitOne(100, false))
                    {
                    return true;
                    }
                localMutex.ReleaseMutex();
                }
            catch(Exception)
                {
                // Any failure to open or wait on the mutex counts as active, so callers keep
                // waiting rather than go ahead.
                return true;
                }
            return false;
            }

        public static bool waitForMutex(string mainAppMutex)
            {
            // Runs 50 rounds, each a check (up to 100 ms of waiting) plus a 100 ms sleep, so it
            // gives up after about 5 to 10 seconds. It returns true as soon as one check finds the
            // mutex free.
            for(int i=5000;i>0; i-=100)
                {
                if (!isMainAppMutexActive(mainAppMutex))
                    {
                    return true;
                    }
                System.Threading.Thread.Sleep(100);
                }
            return false;
            }

        public static void copyDirectory(string src, string dest, Predicate<string> directoryFilterHandler)
            {
            // Top-level files are copied without overwrite, so the destination folder must exist
            // and must not already hold a file of the same name.
            foreach (string file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(src))
                {
                // The predicate gets the full source path of each subdirectory. Accepted ones are
                // copied whole, and rejected ones are left out along with everything inside them.
                if (directoryFilterHandler(dir))
                    {
                    Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(dir,
                    Path.Combine(dest, new DirectoryInfo(dir).Name));
                    }
                }
            }

        /// <summary>
        /// Получить список файлов директории (рекурсивно каталоги: logs,filestore)
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public static List<string> getSubdirFileNames(string root, bool withFilestore)
            {
            // Resets the shared size total, which the recursive overload then adds to, so
            // afterwards the total covers just this listing.
            totalUncompressedBackupSize = 0;
            List<string> names = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(root);
            foreach (FileInfo file in dir.GetFiles())
                {
                // Root files are listed by bare name and subfolder files as "folder\sub\file", all
                // relative to root. Used as file paths, they resolve against the current
                // directory.
                names.Add(file.Name);
                totalUncompressedBackupSize += file.Length;
                }
            foreach (DirectoryInfo subdir in dir.GetDirectories())
                {
                string itemName=subdir.Name.ToLower();
                // The filestore folder, in any letter case, is included only when withFilestore is
                // true. The folders named in the check below are always left out.
                if (!withFilestore && itemName=="filestore")
                    continue;
                if (itemName=="logs" ||
                    itemName=="backup" ||
                    itemName=="tmp" ||
                    itemName=="update" ||
                    itemName=="obj" ||
                    itemName=="help" ||
                    itemName=="servicefiles")
                    continue;
                names.AddRange(getSubdirFileNames(subdir, subdir.Name));
                }
            return names;
            }

        public static List<string> getFilestoreFileNames(string root)
            {
            // Resets the shared size total before the walk adds up the filestore files.
            totalUncompressedBackupSize = 0;
            List<string> names = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(root);
            foreach (DirectoryInfo subdir in dir.GetDirectories())
                {
                string itemName=subdir.Name.ToLower();
                // Only a subfolder named filestore, in any letter case, is walked. Names keep its
                // real spelling as the prefix, e.g. "FileStore\a\b.dat".
                if (itemName!="filestore")
                    continue;
                names.AddRange(getSubdirFileNames(subdir, subdir.Name));
                }
            return names;
            }

        protected static List<string> getSubdirFileNames(DirectoryInfo di,string relPath)
            {
            // Walks with no exclusions, building each name from relPath and a backslash. Each
            // file's length is added to the shared total, which is never reset here.
            List<string> names = new List<string>();
            foreach (FileInfo file in di.GetFiles())
                {
                names.Add(relPath+"\\"+file.Name);
                totalUncompressedBackupSize += file.Length;
                }
            foreach (DirectoryInfo subdir in di.GetDirectories())
                names.AddRange(getSubdirFileNames(subdir, relPath+"\\"+subdir.Name));
            return names;
            }

        /// <summary>
        /// Сделать бэкапы:
        /// -файлы логов,
        /// -программы без файлового хранилища, кроме директории с файлами
        /// </summary>
        /// <param name="programDirectory">директория программы рабцы</param>
        /// <param name="backupDirectory"> имя директории для записи бэкапов </param>
        /// <param name="type">тип бэкапа</param>
        /// <param name="progressHandler"> обработчик прогресса архивации</param>
        /// <returns></returns>
        public static bool backup(string programDirectory, string backupDirectory, BackupType type, EventHandler<ProgressEventArgs> progressHandler)
            {
            // Defaults are Low compression and multithreading on; backup.ini in the current
            // directory can replace each one.
            string compLevelString = "Low";
            bool multiThread = true;
            if (System.IO.File.Exists(@".\backup.ini"))
                {
                try
                    {
                    // Any error while reading the ini is swallowed, leaving whatever values were
                    // set before it. The backup folder is only created on this path, when the ini
                    // exists.
                    Dictionary<string, string> backupProps = SimplePropertiesReader.readProperties(@".\backup.ini");
                    string compLevel = SimplePropertiesReader.getValue(backupProps, "CompressionLevel");
                    if (compLevel != "")
                        {
                        compLevelString = compLevel;
                        }
                    string dir=SimplePropertiesReader.getValue(backupProps, "BackupDir");
                    if(!string.IsNullOrEmpty(dir))
                        {
                        backupDirectory = dir;
                        }
                    System.IO.Directory.CreateDirectory(backupDirectory);
                    // Only the exact value "0" turns multithreading off.
                    if (SimplePropertiesReader.getValue(backupProps, "MultiThread") == "0")
                        {
                        multiThread = false;
                        }
                    }
                catch (Exception)
                    {
                    }
                }
            string fileStorePath = Path.Combine(programDirectory, "filestore");

            string backType = "";
            // The type picks both the name tag and the file set. Filestore needs the filestore
            // folder and returns false without it; DBFile and Full have their own tags. Every
            // other value, Null and allServiceFilesOnly included, gives an "application" backup.
            if (type == BackupType.Filestore)
                {
                if (!Directory.Exists(fileStorePath))
                    {
                    return false;
                    }
                backType = "filestore";
                }
            else
                {
                if (type == BackupType.DBFile)
                    {
                    backType = "db";
                    }
                else
                    {
                    backType = type == BackupType.Full ? "full" : "application";
                    }
                }
            SevenZipCompressor compressor = new SevenZipCompressor();
            if (System.Environment.Is64BitProcess)
                {
                // In a 64-bit process the x64 7z.dll under the startup folder is set as the
                // library; otherwise no path is set here.
                SevenZipCompressor.SetLibraryPath(Application.StartupPath + @"/x64/7z.dll");
                }
            // A level string matching none of Fast, Normal, High or Ultra exactly (case matters)
            // keeps Low.
            compressor.CompressionLevel = SevenZip.CompressionLevel.Low;
            if (compLevelString == "Fast")
                {
                compressor.CompressionLevel = SevenZip.CompressionLevel.Fast;
                }
            else
                {
                if (compLevelString == "Normal")
                    {
                    compressor.CompressionLevel = SevenZip.CompressionLevel.Normal;
                    }
                else
                    {
                    if (compLevelString == "High")
                        {
                        compressor.CompressionLevel = SevenZip.CompressionLevel.High;
                        }
                    else
                        {
                        if (compLevelString == "Ultra")
                            {
                            compressor.CompressionLevel = SevenZip.CompressionLevel.Ultra;
                            }
                        }
                    }
                }
            compressor.PreserveDirectoryRoot = false;
            if (!multiThread)
                {
                compressor.CustomParameters.Add("mt", "off");
                }
            if (progressHandler != null)
                {
                // The handler is added to the compressor's Compressing event and gets its progress
                // reports.
                compressor.Compressing += progressHandler;
                }
            string backupStartName = "backup_" + backType + "_";

            List<string> files = null;
            if (type == BackupType.Filestore)
                {
                files = Utils.getFilestoreFileNames(programDirectory);
                }
            else if (type == BackupType.DBFile)
                {
                files=new List<string>();
                // For DBFile, the file comes from the second command-line argument, at index 2
                // because index 0 is the program itself. The size total is set to that one file's
                // length instead of being reset and summed.
                string dbfilepath = Environment.GetCommandLineArgs()[2];
                files.Add(dbfilepath);
                FileInfo fi = new FileInfo(dbfilepath);
                totalUncompressedBackupSize = fi.Length;
                }
            else
                {
                // Full includes the filestore folder; the remaining types that reach here leave it
                // out.
                files = Utils.getSubdirFileNames(programDirectory, type == BackupType.Full);
                }
            // The archive is named backup_<tag>_, then local time as yy-MM-dd_HH-mm-ss, then .7z,
            // so two backups of one type started in the same second get the same name.
            string fileName = Path.Combine(backupDirectory, backupStartName) + DateTime.Now.ToString("yy-MM-dd_HH-mm-ss") + ".7z";
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (string srcFilePath in files)
                {
                // Each relative name is both key and value. Dictionary.Add throws on a duplicate,
                // which a single tree walk does not produce.
                dict.Add(srcFilePath, srcFilePath);
                }
            // Count and size feed the log line and the status label. Size is shown in whole KB by
            // integer division, e.g. 1500 bytes shows as 1KB.
            totalBackupFilesCount = files.Count;
            RennefenLogger.info("Нашли " + files.Count + " файлов для копирования, общий объем " + totalUncompressedBackupSize / 1024 + "KB");
            if(Updater.Instance!=null)
                Updater.Instance.updateStateLabel("Резервное копирование " + totalBackupFilesCount + " файлов, "+ totalUncompressedBackupSize / 1024 + "KB");
            compressor.CompressFileDictionary(dict, fileName);
            // Returns true once compression returns; compressor exceptions are not caught here and
            // reach the caller.
            return true;
            }

        #region settings
        /// <summary>
        /// The path is relative, so it resolves against the current directory, not the executable's
        /// folder.
        /// </summary>
        protected static String SETTINGS_PATH = "./config/settings.xml";
        public static void updateSettingsStatic(string filename)
            {

            XmlDocument updXml = new XmlDocument();
            // Both documents are loaded before any change, and a load failure throws before the
            // update file is deleted.
            updXml.Load(filename);
            //updates all
            RennefenLogger.info("===Обновление настроек===");
            XmlDocument settings = new XmlDocument();
            settings.Load(Utils.SETTINGS_PATH);
            // Each child of the update root is a section. An UpdateXmlTree child is a tree
            // command; any other has every attribute copied as a setting of the same-named
            // section, e.g. <Server port="80"/> sets Server@port to 80.
            foreach (XmlNode section in updXml.DocumentElement.ChildNodes)
                {
                string sectionName = section.Name;
                if (sectionName == "UpdateXmlTree")
                    {
                    updateSettingsXmlTree(settings, section);
                    continue;
                    }
                foreach (XmlAttribute attr in section.Attributes)
                    {
                    Utils.setSetting(settings, sectionName, attr.Name, attr.Value);
                    RennefenLogger.info("Обновили настройку " + sectionName + "@" + attr.Name + "=" + attr.Value);
                    }
                }
            Utils.saveSettings(settings);
            RennefenLogger.info("===Обновленные настройки сохранены===");
            // The update file is deleted only after the settings are saved, so a failure before
            // this point keeps the file for another run.
            File.Delete(filename);
            }

        public static void saveSettings(XmlDocument settings)
            {
            settings.Save(SETTINGS_PATH);
            }

        public static void setSetting(XmlDocument settings, string section, string paramname, string value)
            {
            // GetElementsByTagName searches the whole document, so the first element of that name
            // in document order gets the value, at any depth. If there is none, a new element is
            // added under the root.
            XmlNodeList nodes = settings.GetElementsByTagName(section);
            XmlNode node = null;
            if (nodes.Count == 0)
                {
                node = settings.CreateElement(section);
                settings.DocumentElement.AppendChild(node);
                }
            else
                node = nodes[0];

            XmlUtil.setAttrValue(node, paramname, value);
            }

        protected static void updateSettingsXmlTree(XmlDocument settings, XmlNode commandNode)
            {
            // The command's xpath and action attributes drive the edit, and action names match
            // case-insensitively, each checked in turn. Errors in one action are shown and logged
            // without stopping later commands.
            string xPathProcessedNode = XmlUtil.getAttrValue(commandNode, "xpath").Trim();
            string action = XmlUtil.getAttrValue(commandNode, "action");
            if (action.Equals("remove", StringComparison.OrdinalIgnoreCase))
                {
                try
                    {
                    // A remove whose path matches nothing does nothing.
                    XmlNode nodeToBeRemoved = settings.SelectSingleNode(xPathProcessedNode);
                    if (nodeToBeRemoved != null)
                        {
                        nodeToBeRemoved.ParentNode.RemoveChild(nodeToBeRemoved);
                        RennefenLogger.info("Обновление настроек: удален узел: " + nodeToBeRemoved.Name);
                        }
                    }
                catch (Exception e)
                    {
                    MessageBox.Show(Form.ActiveForm, "Произошла ошибка при обновлении настроек: удаление узла по пути " + xPathProcessedNode + " \r\n" + e.Message);
                    RennefenLogger.error("Произошла ошибка при обновлении настроек: удаление узла по пути " + xPathProcessedNode + " \r\n" + e.Message);
                    }
                }
            if (action.Equals("update", StringComparison.OrdinalIgnoreCase))
                {
                try
                    {
                    // update copies the attributes of the command's first child onto the node the
                    // xpath finds. If nothing matches, the result is an exception caught below.
                    XmlNode nodeToBeUpd = settings.SelectSingleNode(xPathProcessedNode);

                    Utils.copyAttrToNode(commandNode, nodeToBeUpd);
                    }
                catch (Exception e)
                    {
                    MessageBox.Show(Form.ActiveForm, "Произошла ошибка при обновлении настроек: удаление узла по пути " + xPathProcessedNode + " \r\n" + e.Message);
                    RennefenLogger.error("Произошла ошибка при обновлении настроек: удаление узла по пути " + xPathProcessedNode + " \r\n" + e.Message);
                    }

                }
            if (action.Equals("create", StringComparison.OrdinalIgnoreCase))
                {
                // create does not look up xpath. xpathForCreate finds the parent,
                // XmlUtil.AppendNode makes an element under it named after the command's first
                // child, and that child's attributes are copied onto it.
                string xPathForCreate = XmlUtil.getAttrValue(commandNode, "xpathForCreate").Trim();
                try
                    {
                    
                    XmlNode nodeToBeUpd = settings.SelectSingleNode(xPathForCreate);
                    XmlElement n = XmlUtil.AppendNode(nodeToBeUpd, commandNode.FirstChild.Name);
                    copyAttrToNode(commandNode, n);

                    RennefenLogger.info("Обновление настроек: узел " + n.Name + " перезаписан узлом " + commandNode.FirstChild.Name);
                    }
                catch (Exception e)
                    {
                    MessageBox.Show(Form.ActiveForm, "Произошла ошибка при обновлении настроек: создание узла по пути " + xPathProcessedNode + " \r\n" + e.Message);
                    RennefenLogger.error("Произошла ошибка при обновлении настроек: создание узла по пути " + xPathProcessedNode + " \r\n" + e.Message);
                    }
                }

            if (action.Equals("createOrUpdate", StringComparison.OrdinalIgnoreCase))
                {
                string xPathForCreate = XmlUtil.getAttrValue(commandNode, "xpathForCreate").Trim();
                try
                    {
                    // createOrUpdate edits the node at xpath when it exists; otherwise it makes
                    // one under the xpathForCreate parent, named after the command's first child.
                    // Either way, the first child's attributes are then set on it. For example,
                    // action="createOrUpdate" xpath="/root/db" xpathForCreate="/root" with child
                    // <db host="h"/> ends with a db element whose host is h.
                    XmlNode nodeToBeUpd = settings.SelectSingleNode(xPathProcessedNode);
                    if (nodeToBeUpd == null)
                        {
                        XmlNode nodeToBeParent = settings.SelectSingleNode(xPathForCreate);
                        nodeToBeUpd = XmlUtil.AppendNode(nodeToBeParent, commandNode.FirstChild.Name);
                        RennefenLogger.info("Обновление настроек: к узлу: " + nodeToBeParent.Name + " присоединен узел: " + commandNode.FirstChild.Name);
                        }
                    foreach (XmlAttribute attr in commandNode.FirstChild.Attributes)
                        {
                        XmlUtil.setAttrValue(nodeToBeUpd, attr.Name, attr.Value);
                        RennefenLogger.info("Обновление настроек: в узле " + nodeToBeUpd.Name + "атрибуту " + attr.Name + " присвоено значение " + attr.Value);
                        }
                    }
                catch (Exception e)
                    {
                    MessageBox.Show(Form.ActiveForm, "Произошла ошибка при обновлении настроек: создание/обновление узла по пути " + xPathProcessedNode + " \r\n" + e.Message);
                    RennefenLogger.error("Произошла ошибка при обновлении настроек: создание/обновление узла по пути " + xPathProcessedNode + " \r\n" + e.Message);
                    }
                }
            }

        private static void copyAttrToNode(XmlNode commandNode, XmlNode toUpd)
            {
            // Attributes are taken from the command's first child node, not from the command
            // itself, so xpath and action are never copied.
            foreach (XmlAttribute attr in commandNode.FirstChild.Attributes)
                {
                XmlUtil.setAttrValue(toUpd, attr.Name, attr.Value);
                RennefenLogger.info("Обновление настроек: в узле " + toUpd.Name + "атрибуту " + attr.Name + " присвоено значение " + attr.Value);
                }
            }

        public static void buildNodeChain(XmlDocument xml, string xpath, XmlNode commandNode)
            {
            // Only direct children of the document root are compared with the path segments, and
            // empty segments from leading or doubled slashes are skipped. The target is the last
            // match found: with root children b then a and xpath "/a/b", segment a picks a, then
            // segment b picks b.
            string[] parts = xpath.Split('/');
            XmlNode firstNode = null;
            foreach (string s in parts)
                {
                if (String.IsNullOrWhiteSpace(s))
                    continue;
                foreach (XmlNode n in xml.DocumentElement.ChildNodes)
                    {
                    if (n.Name == s)
                        {
                        firstNode = n;
                        }
                    }
                }
            XmlDocument doc = new XmlDocument();
            
            // The new node is parsed from the newNodeXml attribute of the command's first child
            // and appended to the chosen node.
            doc.LoadXml(XmlUtil.getAttrValue(commandNode.FirstChild, "newNodeXml"));
            XmlNode newNode = doc.DocumentElement;
            firstNode.AppendChild(newNode);
            }
        #endregion

        public static Bitmap loadBitmapNoLock(string filename)
            {
            try
                {
                Bitmap bmp2;
                // A Bitmap built from a file keeps that file locked while it lives. Copying it
                // into a second Bitmap and disposing the first releases the file right away.
                using (Bitmap bmp1 = new Bitmap(filename))
                    {
                    bmp2 = new Bitmap(bmp1);
                    }
                return bmp2;
                }
            catch
                {
                // Any failure, such as a missing or unreadable file, gives a blank 16x16 bitmap
                // instead of an exception.
                return new Bitmap(16, 16);
                }
            }

        public static DialogResult showWarningBox(string message, MessageBoxButtons buttons=MessageBoxButtons.OK)
            {
            return showMsgBox(message, MessageBoxIcon.Warning, buttons);
            }

        public static DialogResult showErrorBox(string message, MessageBoxButtons buttons = MessageBoxButtons.OK)
            {
            return showMsgBox(message, MessageBoxIcon.Error, buttons);
            }

        public static DialogResult showMsgBox(string message, MessageBoxIcon icon=MessageBoxIcon.Information, MessageBoxButtons buttons = MessageBoxButtons.OK)
            {
            Form activeForm = Form.ActiveForm;
            DialogResult dr=DialogResult.None;
            string title = "Утилита обновления";
            try
                {
                // When the active form belongs to another thread, the box is shown through Invoke
                // on that form's thread, using whatever form is active at that moment as owner.
                // Otherwise it is shown directly, with the active form, possibly null, as owner.
                if (activeForm != null && activeForm.Visible && !activeForm.Disposing && activeForm.InvokeRequired)
                    activeForm.Invoke(new MethodInvoker(delegate()
                        {
                        dr = MessageBox.Show(Form.ActiveForm, message, title, buttons, icon);
                        }));
                else
                    dr = MessageBox.Show(activeForm, message, title, buttons, icon);
                }
            catch (Exception)
                {
                // If showing with an owner fails, the box is shown again with no owner, so the
                // caller still gets an answer.
                dr = MessageBox.Show(null, message, title, buttons, icon);
                }
            return dr;
            }

        /// <summary>
        /// Shared by every caller in the process. The public listing methods reset the size, the
        /// recursive walk adds to it, and DBFile backups set it; backup sets the count before
        /// logging both.
        /// </summary>
        public static long totalUncompressedBackupSize=0;
        public static int totalBackupFilesCount = 0;

        /// <summary>
        /// In backup, only Full, Filestore and DBFile have their own branches; the other values
        /// produce an application backup.
        /// </summary>
        public enum BackupType
            {
            Null,
            Full,
            Filestore,
            Application,
            DBFile,
            allServiceFilesOnly
            }
        }
    }
