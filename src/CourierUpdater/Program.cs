/*
 * Parses the command line once, then runs one of two windows: the backup form when any -backup
 * flag is present, otherwise the update form. The -admin and -DBConn flags set
 * UpdateScriptRunner's static fields before either form is built.
 */
using System;
using System.Windows.Forms;

namespace CourierUpdater
{
    static class Program
    {
        /// <summary>
        /// Точка входа. Флаги -admin и -DBConn приходят от перезапуска обновления,
        /// флаги -backup* открывают утилиту резервного копирования.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Null means no backup flag was given; with several flags the last one wins, so
            // "-backup -backupfull" gives Full.
            Utils.BackupType backupType = Utils.BackupType.Null;
            for (int i = 0; i < args.Length; ++i)
            {
                switch (args[i])
                {
                    case "-admin":
                        UpdateScriptRunner.isAdmin = true;
                        break;
                    case "-DBConn":
                        // A -DBConn at the end with no value is ignored; otherwise ++i takes the
                        // next argument and the loop skips it.
                        if (i + 1 < args.Length)
                        {
                            UpdateScriptRunner.DBConnString = args[++i];
                        }
                        break;
                    case "-backup":
                        backupType = Utils.BackupType.Application;
                        break;
                    case "-backupfull":
                        backupType = Utils.BackupType.Full;
                        break;
                    case "-backupfilestore":
                        backupType = Utils.BackupType.Filestore;
                        break;
                    // The argument after -backupdb is not skipped here. Unless it is a flag
                    // itself, it matches no case and is passed over, as unknown arguments are.
                    case "-backupdb":
                        // Путь к файлу БД Utils.backup берет из следующего аргумента
                        backupType = Utils.BackupType.DBFile;
                        break;
                }
            }

            if (backupType != Utils.BackupType.Null)
            {
                BackupForm backupForm = new BackupForm();
                backupForm.backupType = backupType;
                Application.Run(backupForm);
            }
            else
            {
                Application.Run(new Form1());
            }
        }
    }
}
