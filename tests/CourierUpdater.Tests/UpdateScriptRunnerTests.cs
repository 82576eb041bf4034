/*
 * Runs UpdateScriptRunner on scripts written into a ProgramFolder and checks what each command
 * leaves behind in the SQLite courier.sdf, the current user's certificate store, the log and the
 * folder. RunScript writes the script and asserts that the run succeeds, and TableExists looks a
 * table up in sqlite_master. The SQL cases show that an updatedb_ script at the database's own
 * version is skipped, a name without that prefix is refused, and scripts named with _SQL or tagged
 * SQL create nothing. The last test checks that SQLCEDBUtils leaves a current file unchanged and
 * reaches SqlCeEngine.Upgrade for an old one.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Courier.NET.DB;
using Xunit;

namespace CourierUpdater.Tests
{
    public class UpdateScriptRunnerTests
    {
        private static void RunScript(ProgramFolder pf, params string[] lines)
        {
            Directory.CreateDirectory("ServiceFiles");
            // Lines are joined with CRLF and written in code page 1251; the run must report
            // success even though the first test's script has lines that are refused.
            File.WriteAllText("ServiceFiles/updaterscript.txt", string.Join("\r\n", lines), Encoding.GetEncoding(1251));
            XmlDocument settings = new XmlDocument();
            settings.Load("config/settings.xml");
            UpdateScriptRunner runner = new UpdateScriptRunner();
            runner.SettingsXml = settings;
            runner.ProgramDirectory = pf.Dir;
            Assert.True(runner.run(Path.Combine(pf.Dir, "ServiceFiles/updaterscript.txt")));
        }

        private static bool TableExists(ProgramFolder pf, string table)
        {
            // Exactly one sqlite_master row with this name means the table exists.
            return pf.Sql("SELECT name FROM sqlite_master WHERE name = '" + table + "'").Count == 1;
        }

        [Fact]
        public void ScriptRunsSqlInstallsCertificatesAndRunsCommands()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                X509Certificate2 user = ProgramFolder.Cert("user", "/CN=Иванов Иван/O=ООО Ромашка/title=Инженер/emailAddress=ivanov@example.org");
                X509Certificate2 intermediate = ProgramFolder.Cert("intermediate");
                File.WriteAllText("updatedb_2.0.0.0.sql", "UPDATE REFERENCE SET REF_VALUE = '2.0.0.0'\r\n WHERE REF_KEY = 'SERVER_VERSION';\r\nCREATE TABLE NEWS (ID INT);\r\n");
                File.WriteAllText("updatedb_2.0.0.1_SQL.sql", "CREATE TABLE SQL_ONLY (ID INT);");
                File.WriteAllText("updatedb_3.0.0.0.sql", "CREATE TABLE OTHER_TAG (ID INT);");
                Directory.CreateDirectory("ServiceFiles");
                // The abonent certificate goes into ServiceFiles and the udc_ one into the program
                // folder, while the script lines name both without a folder.
                File.WriteAllBytes("ServiceFiles/" + user.Thumbprint + ".cer", user.RawData);
                File.WriteAllBytes("udc_" + intermediate.Thumbprint + ".cer", intermediate.RawData);
                File.WriteAllText("hello.sh", "#!/bin/sh\necho ran > command_ran.txt\n");
                // chmod makes the script executable so [COMMAND] can start it.
                ProgramFolder.Run("chmod", "+x hello.sh", pf.Dir);

                RunScript(pf,
                    "[SQLQuery] updatedb_2.0.0.0.sql",
                    "[SQLQuery] updatedb_2.0.0.1_SQL.sql",
                    "[SQLQuery] updatedb_3.0.0.0.sql SQL",
                    "[INSTALLCERTFORABN] " + user.Thumbprint + ".cer;ivanov@example.org;true;sign",
                    "[INSTALLCERTFORABN] " + user.Thumbprint + ".cer;ivanov@example.org;false;sign2",
                    "[INSTALLCERTFORABN] " + user.Thumbprint + ".cer;nobody@example.org;true;sign",
                    // The old one-part form is for "udc_" certificates only: this line is refused.
                    "[INSTALLCERTFORABN] " + user.Thumbprint + ".cer",
                    "[INSTALLCERT] udc_" + intermediate.Thumbprint + ".cer",
                    "[COMMAND] hello.sh");

                // Only the first script changes the database: it sets the version and makes NEWS,
                // while the _SQL-named script and the line tagged SQL create nothing.
                Assert.Equal("2.0.0.0", pf.Sql("SELECT REF_VALUE FROM REFERENCE")[0][0]);
                Assert.True(TableExists(pf, "NEWS"));
                Assert.False(TableExists(pf, "SQL_ONLY"));
                Assert.False(TableExists(pf, "OTHER_TAG"));

                object[] cert = pf.Sql("SELECT CERT_USER_ID, CERT_SIGN_STAMP, CERT_SIGN_RIGHTS, CERT_SIGN_FIO, CERT_COMPANY, CERT_EMAIL, CERT_POSITION, length(CERT_FILE), CERT_CRYPT_FLAG FROM CERTIFICATES").Single();
                // The three lines for one thumbprint leave a single row carrying the second line's
                // rights and false crypt flag, so a later line replaces the earlier values; the
                // third line's e-mail has no abonent. Name, company, title and e-mail come from
                // the certificate subject, and user 11 is chosen of abonent 7's users 12 and 11.
                Assert.Equal(new object[] { 11, user.Thumbprint, "sign2", "Иванов Иван", "ООО Ромашка", "ivanov@example.org", "Инженер", (long)user.RawData.Length, false }, cert);
                // The log is under the test runner's startup folder, not the program folder.
                Assert.Contains("Не найден абонент с Email nobody@example.org", File.ReadAllText(Path.Combine(Application.StartupPath, "logs", "updater.log")));

                X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, intermediate.Thumbprint, false);
                Assert.Single(found);
                // The certificate is removed again so the store is left as before and the next
                // run's Assert.Single still finds one copy.
                store.Remove(found[0]);
                store.Close();

                Assert.True(File.Exists("command_ran.txt"));
            }
        }

        [Fact]
        public void SqlScriptsFollowTheDatabaseVersionAndName()
        {
            using (ProgramFolder pf = new ProgramFolder("2.0.0.0"))
            {
                File.WriteAllText("updatedb_2.0.0.0.sql", "CREATE TABLE NEWS (ID INT);");
                File.WriteAllText("create_news.sql", "CREATE TABLE NEWS (ID INT);");

                RunScript(pf, "[SQLQuery] updatedb_2.0.0.0.sql");
                Assert.False(TableExists(pf, "NEWS"));

                // A script name without the updatedb_ prefix makes the runner throw with a message
                // naming that prefix, and the table is still not created.
                Exception e = Assert.ThrowsAny<Exception>(() => RunScript(pf, "[SQLQuery] create_news.sql"));
                Assert.Contains("updatedb_", e.Message);
                Assert.False(TableExists(pf, "NEWS"));
            }
        }

        [Fact]
        public void OnlyAnOlderSqlCeFileIsUpgraded()
        {
            using (ProgramFolder pf = new ProgramFolder())
            {
                byte[] current = File.ReadAllBytes("courier.sdf");
                SQLCEDBUtils.UpgradeTo40IfNecessary("Data Source=courier.sdf");
                Assert.Equal(current, File.ReadAllBytes("courier.sdf"));

                byte[] old = new byte[64];
                // A 64-byte file of zeros except this value written at bytes 16 to 19 in the
                // machine's byte order; unlike the current file above, which stays byte for byte
                // the same, it reaches SqlCeEngine.Upgrade.
                BitConverter.GetBytes(0x00357B9D).CopyTo(old, 16);
                File.WriteAllBytes("old.sdf", old);
                // The stand-in's SqlCeEngine.Upgrade refuses: only the real engine converts.
                Assert.Throws<NotSupportedException>(() => SQLCEDBUtils.UpgradeTo40IfNecessary("Data Source=old.sdf"));
            }
        }
    }
}
