using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace CourierUpdater.Tests
{
    public class UpdaterTests
    {
        private static Dictionary<string, string> Files(string exe)
        {
            // Each package carries CourierNET.exe with the given text and an empty update script
            // in ServiceFiles.
            return new Dictionary<string, string>
            {
                { "CourierNET.exe", exe },
                { "ServiceFiles/updaterscript.txt", "" }
            };
        }

        [Fact]
        public void UpdateInstallsPackagesInOrderAfterBackup()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                Dictionary<string, string> first = Files("exe 1.0.1.0");
                first.Add("updateSettings.xml", "<Settings><OnlineService UpdateUrl=\"http://localhost/upd\" /></Settings>");
                pf.AddPackage("1.0.1.0", "1.0.0.0", "1.0.0.0", "trusted", false, first);
                pf.AddPackage("1.0.2.0", "1.0.1.0", "1.0.1.0", "trusted", false, Files("exe 1.0.2.0"));
                // IsUpdateSucceeded is static, so it keeps its value from earlier tests and is
                // reset here.
                Updater.IsUpdateSucceeded = false;
                using (Form1 form = new Form1())
                {
                    form.Show();
                    List<string> states = new List<string>();
                    // Every text of the current-update label is collected, since it changes during
                    // the run and only its last value is left afterwards.
                    form.currUpdateLabel.TextChanged += (s, e) => states.Add(form.currUpdateLabel.Text);
                    Updater updater = pf.NewUpdater(form);
                    // An error box would hold the test: it is closed, and the run ends as failed.
                    using (Timer closer = new Timer { Interval = 500, Enabled = true })
                    {
                        closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close());
                        updater.run();
                        // DoEvents keeps the form's message loop turning so label changes and the
                        // closer's ticks are handled; the call after the loop handles what was
                        // queued as the thread ended.
                        while (updater.updateThread.IsAlive)
                        {
                            Application.DoEvents();
                        }
                        Application.DoEvents();
                    }

                    Assert.Equal("Обновление успешно завершено", form.MainLabel.Text);
                    Assert.Equal("OK", form.updateButton.Text);
                    Assert.True(form.updateButton.Enabled);
                    Assert.Contains(states, s => s.StartsWith("Распаковка: CourierNET.exe "));
                }
                Assert.Equal("1.0.2.0", pf.Version);
                // The package's CourierNET.exe is installed as Courier.NET.exe, and no file under
                // the package's name is left.
                Assert.Equal("exe 1.0.2.0", File.ReadAllText("Courier.NET.exe"));
                Assert.False(File.Exists("CourierNET.exe"));
                // One application backup was made, the UpdateUrl from updateSettings.xml was
                // merged into settings.xml, and updateSettings.xml itself was removed.
                Assert.Single(Directory.GetFiles("backup", "backup_application_*.7z"));
                Assert.Contains("UpdateUrl=\"http://localhost/upd\"", File.ReadAllText("config/settings.xml"));
                Assert.False(File.Exists("updateSettings.xml"));
            }
        }

        [Fact]
        public void LegacySignatureInstallsLikeAPkcs7One()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                pf.AddPackage("1.0.1.0", "1.0.0.0", "1.0.0.0", "trusted", true, Files("legacy"));
                Updater updater = pf.NewUpdater();

                Assert.True(updater.checkUpdateFiles());
                Assert.Equal("1.0.1.0", pf.Version);
                Assert.Equal("legacy", File.ReadAllText("Courier.NET.exe"));
            }
        }

        [Theory]
        [InlineData("untrusted", "не найден в списке доверенных сертификатов")]
        // The trusted certificate comes first in the signature's collection (its shorter DER sorts first).
        [InlineData("untrusted, trusted listed", "не найден в списке доверенных сертификатов")]
        [InlineData("legacy-other-content", "The hash value is not correct")]
        [InlineData("pkcs7-other-content", "The hash value is not correct")]
        [InlineData("entry-outside", "Недопустимый путь файла в архиве: ../escaped.exe")]
        public void PackageIsRefusedAndVersionStays(string kind, string message)
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                Dictionary<string, string> files = Files("bad");
                string other = kind.EndsWith("other-content") ? "other content" : null;
                // intruder signs for the untrusted kinds, legacy kinds get a .sgn1, other-content
                // kinds sign text other than the inner archive, and the listed kind also carries
                // the trusted certificate in its signature.
                pf.AddPackage("1.0.1.0", "1.0.0.0", "1.0.0.0", kind.StartsWith("untrusted") ? "intruder" : "trusted", kind.StartsWith("legacy"), files, other,
                    kind.EndsWith("listed") ? "trusted" : null);
                if (kind == "entry-outside")
                {
                    // The inner archive gets an entry that resolves to the folder above the program's.
                    string package = Path.GetFullPath(Directory.GetFiles("update")[0]);
                    string work = Path.Combine(pf.Dir, "work");
                    ProgramFolder.Run("7zz", "x -bso0 -o\"" + work + "\" \"" + package + "\"", pf.Dir);
                    // The entry is renamed inside inner.7z; since inner.7z changed, its old
                    // signature is deleted and a fresh one by trusted is made, so only the path
                    // check can refuse the package.
                    ProgramFolder.Run("7zz", "rn -bso0 inner.7z CourierNET.exe ../escaped.exe", work);
                    File.Delete(Path.Combine(work, "inner.7z.sgn"));
                    File.Delete(package);
                    ProgramFolder.Run("openssl", "cms -sign -binary -in \"" + work + "/inner.7z\" -signer trusted.pem -inkey trusted.key -outform DER -out \"" + work + "/inner.7z.sgn\"",
                        Path.Combine(Path.GetTempPath(), "courier-tests-certs"));
                    // The original package was deleted, so this writes a new outer archive under
                    // the same name with only the two rebuilt files.
                    ProgramFolder.Run("7zz", "a -bso0 \"" + package + "\" inner.7z inner.7z.sgn", work);
                    Directory.Delete(work, true);
                }
                ProgramFolder.Cert("intruder");
                Updater updater = pf.NewUpdater();

                Exception e = Assert.ThrowsAny<Exception>(() => updater.checkUpdateFiles());
                // The message may sit on the exception or on its inner exception; a null
                // InnerException adds nothing to the concatenation.
                Assert.Contains(message, e.Message + e.InnerException?.Message);
                Assert.Equal("1.0.0.0", pf.Version);
                // Nothing from the refused package was unpacked: no ServiceFiles folder and no
                // escaped.exe above the program folder.
                Assert.False(Directory.Exists("ServiceFiles"));
                Assert.False(File.Exists(Path.Combine(pf.Dir, "..", "escaped.exe")));
            }
        }

        [Fact]
        public void NoPackageSuitsTheCurrentVersion()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                pf.AddPackage("1.0.0.0", "0.9.0.0", "1.0.0.0", "trusted", false, Files("old"));
                pf.AddPackage("1.0.3.0", "1.0.2.0", "1.0.2.0", "trusted", false, Files("too new"));
                Updater updater = pf.NewUpdater();

                Assert.False(updater.checkUpdateFiles());
                Assert.Equal("1.0.0.0", pf.Version);
            }
        }

        [Fact]
        public void UpdatesAreSortedByVersionNotText()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                // The files are empty; only their names vary.
                foreach (string name in new[] { "update_courier_1.10.0.0_1.0.0.0_1.9.0.0.7z", "update_courier_1.9.0.0_1.0.0.0_1.0.0.0.7z", "update_courier_1.0.0.0_1.0.0.0_1.0.0.0.7z", "update_other_2.0.0.0_1.0.0.0_1.0.0.0.7z" })
                {
                    File.WriteAllText(Path.Combine("update", name), "");
                }
                Updater updater = pf.NewUpdater();

                List<Updater.UpdateInfo> updates = updater.getUpdates(new Version("1.0.0.0"));

                Assert.Equal(new[] { "1.9.0.0", "1.10.0.0" }, updates.ConvertAll(u => u.version).ToArray());
            }
        }

        [Fact]
        public void NewUpdaterFileStopsTheChainForARestart()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                Dictionary<string, string> first = Files("exe 1.0.1.0");
                first.Add("CourierUpdater.ex_", "new updater");
                pf.AddPackage("1.0.1.0", "1.0.0.0", "1.0.0.0", "trusted", false, first);
                pf.AddPackage("1.0.2.0", "1.0.1.0", "1.0.1.0", "trusted", false, Files("exe 1.0.2.0"));
                Updater updater = pf.NewUpdater();

                Assert.True(updater.checkUpdateFiles());
                Assert.False(updater.restartNeeded);
                // The next pass of run() rereads the version; the new updater must install the rest.
                updater.readProductInfo();
                Assert.False(updater.checkUpdateFiles());
                Assert.True(updater.restartNeeded);
                Assert.Equal("1.0.1.0", pf.Version);
                Assert.Equal("exe 1.0.1.0", File.ReadAllText("Courier.NET.exe"));
            }
        }

        [Fact]
        public void NewUpdaterFileFoundOnTheFirstPassRestarts()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                pf.AddPackage("1.0.1.0", "1.0.0.0", "1.0.0.0", "trusted", false, Files("exe 1.0.1.0"));
                File.WriteAllText("CourierUpdater.ex_", "new updater");
                using (Form1 form = new Form1())
                {
                    form.Show();
                    Updater updater = pf.NewUpdater(form);
                    List<Form> boxes = new List<Form>();
                    // After its box the restart would end this process: the update is stopped at the first box.
                    using (Timer answer = new Timer { Interval = 200, Enabled = true })
                    {
                        // The boxes.Count check lets only the first box be recorded and the thread
                        // be aborted once.
                        answer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form && boxes.Count == 0).ToList().ForEach(f =>
                        {
                            boxes.Add(f);
                            updater.updateThread.Abort();
                        });
                        updater.run();
                        DateTime end = DateTime.Now.AddSeconds(10);
                        // The ten-second limit keeps the test from hanging if no box appears.
                        while (updater.updateThread.IsAlive && DateTime.Now < end)
                        {
                            Application.DoEvents();
                        }
                    }
                    boxes.ForEach(f => f.Close());

                    // The restart's box has no caption; the "no updates found" warning has one.
                    Assert.Equal("", boxes.Single().Text);
                }
                // The restart came before any install, so the version is unchanged.
                Assert.Equal("1.0.0.0", pf.Version);
            }
        }

        [Fact]
        public void ClosingTheFormAbortsTheRunningUpdate()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                Dictionary<string, string> files = Files("exe 1.0.1.0");
                files["ServiceFiles/updaterscript.txt"] = "[COMMAND] long.sh";
                pf.AddPackage("1.0.1.0", "1.0.0.0", "1.0.0.0", "trusted", false, files);
                File.WriteAllText("long.sh", "#!/bin/sh\necho > started.txt\nsleep 3\n");
                ProgramFolder.Run("chmod", "+x long.sh", pf.Dir);
                Updater.IsUpdateSucceeded = false;
                Form1 form = new Form1();
                // Form1 runs its own updater; it is pointed at this folder as a start from it would.
                Updater updater = (Updater)typeof(Form1).GetField("updater", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                updater.ProgramDirectory = pf.Dir;
                updater.UpdateFolder = Path.Combine(pf.Dir, "update");
                form.Show();

                // The click starts the form's update; the loop pumps messages until long.sh has
                // written started.txt, so the form is closed while the command still sleeps.
                form.updateButton.PerformClick();
                while (!File.Exists("started.txt"))
                {
                    Application.DoEvents();
                }
                form.Close();

                Assert.Equal("Установка обновлений прервана!", form.MainLabel.Text);
                // Under Mono the abort lands only once the command ends, if at all.
                Assert.True(updater.updateThread.ThreadState.HasFlag(ThreadState.AbortRequested));
                // The interrupted install leaves checklist.xml at 1.0.0.0.
                Assert.Equal("1.0.0.0", pf.Version);
            }
        }

        [Theory]
        [InlineData("main file", "закройте основное приложение Courier.NET.exe")]
        [InlineData("mutex", "закройте основное приложение Courier.NET.exe")]
        [InlineData("CheckFileAccessList", "захватившее файл courier.sdf")]
        public void WaitingForTheMainProgramAsksUntilItIsFree(string held, string message)
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                // Each case makes the program look busy another way: the main file itself, a named
                // mutex given by mainAppMutexName, or one of the files in CheckFileAccessList.
                string attribute = held == "mutex" ? " mainAppMutexName=\"courier-tests-mutex\"" : held == "CheckFileAccessList" ? " CheckFileAccessList=\"checklist.xml, courier.sdf\"" : "";
                // The attribute is inserted before mainFileName=, so the shipped settings must
                // contain " mainFileName=" for a case to take effect.
                File.WriteAllText(Updater.SETTINGS_FILE, File.ReadAllText(Updater.SETTINGS_FILE).Replace(" mainFileName=", attribute + " mainFileName="));
                Updater updater = pf.NewUpdater();
                Action release;
                if (held == "mutex")
                {
                    ManualResetEvent taken = new ManualResetEvent(false);
                    ManualResetEvent free = new ManualResetEvent(false);
                    // The mutex is taken on another thread because a Mutex belongs to its thread,
                    // which may take it again, so one held by the test thread would not look busy
                    // to the updater running there.
                    Thread owner = new Thread(() =>
                    {
                        using (Mutex mutex = new Mutex(true, "courier-tests-mutex"))
                        {
                            taken.Set();
                            free.WaitOne();
                            mutex.ReleaseMutex();
                        }
                    });
                    owner.Start();
                    taken.WaitOne();
                    // release lets the owner release the mutex and waits for that thread to end.
                    release = () => { free.Set(); owner.Join(); };
                }
                else
                {
                    // FileShare.None keeps the file locked until release disposes the stream;
                    // OpenOrCreate makes Courier.NET.exe if the folder has none.
                    release = new FileStream(held == "main file" ? "Courier.NET.exe" : "courier.sdf", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None).Dispose;
                }
                string log = Path.Combine(Application.StartupPath, "logs", "updater.log");
                // Only log text written after this length is searched below, so entries from
                // earlier tests cannot satisfy the check.
                long logLength = new FileInfo(log).Length;
                List<Form> boxes = new List<Form>();

                using (Timer answer = new Timer { Interval = 200, Enabled = true })
                {
                    // Each new "Предупреждение" box is answered with Cancel by setting its
                    // DialogResult, which closes a modal box.
                    answer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.Text == "Предупреждение" && !boxes.Contains(f)).ToList().ForEach(f =>
                    {
                        // A second box means that Cancel did not end the wait: letting go ends the test.
                        if (boxes.Count > 0)
                        {
                            release();
                        }
                        boxes.Add(f);
                        f.DialogResult = DialogResult.Cancel;
                    });
                    // waitForUpdatingApp runs on the test thread, and its modal box runs the
                    // message loop in which the timer ticks.
                    Exception e1 = Assert.ThrowsAny<Exception>(() => updater.waitForUpdatingApp());
                    Assert.Equal("Обновляемая программа занята", e1.Message);
                    Assert.Single(boxes);
                    // FileShare.ReadWrite lets the log be read even if another stream still has it
                    // open for writing.
                    using (FileStream fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fs.Seek(logLength, SeekOrigin.Begin);
                        Assert.Contains(message, new StreamReader(fs).ReadToEnd());
                    }

                    release();
                    // Once the mutex or file is free, the wait returns without another box.
                    updater.waitForUpdatingApp();
                    Assert.Single(boxes);
                }
            }
        }

        [Fact]
        public void AFileInAMissingFolderIsNotWaitedForAsLocked()
        {
            // Running on a task lets a wait that never ends fail the test after 3 seconds instead
            // of blocking it; the folder is a fresh random name that does not exist.
            Task<bool> wait = Task.Run(() => Utils.waitForLockedFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Courier.NET.exe")));

            Assert.True(wait.Wait(3000));
            Assert.False(wait.Result);
        }
    }
}
