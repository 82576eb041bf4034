/*
 * Builds a throwaway copy of the program folder for each test and makes it the process's current
 * directory, which is why test parallelization is turned off for the assembly. The constructor
 * copies checklist.xml and config/settings.xml from the test output folder, pointing
 * SupportCertificate at the "trusted" certificate, and creates courier.sdf as an SQLite database
 * with a few tables and rows. Sql, Version and NewUpdater read or drive that folder, AddPackage
 * drops signed packages into its update folder using 7zz and openssl through Run, and Cert makes
 * the certificates they sign with. Dispose restores the previous directory and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using CourierUpdater;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CourierUpdater.Tests
{
    /// <summary>
    /// A program folder made for one test: the shipped settings (trusting the "trusted"
    /// certificate), checklist.xml at 1.0.0.0 and an SQLite database, as the current folder.
    /// </summary>
    public sealed class ProgramFolder : IDisposable
    {
        /// <summary>
        /// Nothing deletes this folder, so a certificate made once is reused by later tests and
        /// later runs until the temp folder is cleared.
        /// </summary>
        private static readonly string CertDir = Path.Combine(Path.GetTempPath(), "courier-tests-certs");
        /// <summary>
        /// Set by the field initializer, before the constructor changes the current directory, so
        /// Dispose can put it back.
        /// </summary>
        private readonly string previousDir = Environment.CurrentDirectory;

        public string Dir { get; private set; }

        public ProgramFolder(string dbVersion = "1.5.0.0")
        {
            Dir = Path.Combine(Path.GetTempPath(), "courier-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "config"));
            Directory.CreateDirectory(Path.Combine(Dir, "update"));
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "checklist.xml"), Path.Combine(Dir, "checklist.xml"));
            // The replacement only happens if the shipped settings contain exactly
            // SupportCertificate=""; the first call to Cert("trusted") creates that certificate.
            string settings = File.ReadAllText(Path.Combine(bin, "config", "settings.xml"))
                .Replace("SupportCertificate=\"\"", "SupportCertificate=\"" + Cert("trusted").Thumbprint + "\"");
            File.WriteAllText(Path.Combine(Dir, "config", "settings.xml"), settings);
            Environment.CurrentDirectory = Dir;
            // courier.sdf does not exist yet and Sql's connection has no FailIfMissing, so the
            // file is created here. dbVersion becomes SERVER_VERSION, abonent 7 gets users 12 and
            // 11 in that order, and CERTIFICATES starts empty.
            Sql("CREATE TABLE REFERENCE (REF_CATEGORY NVARCHAR(50), REF_KEY NVARCHAR(50), REF_VALUE NVARCHAR(100));" +
                "INSERT INTO REFERENCE VALUES ('SYSTEM', 'SERVER_VERSION', '" + dbVersion + "');" +
                "CREATE TABLE ABONENTS (ABN_ID INT, ABN_CODE NVARCHAR(20), ABN_IDENTIFIER NVARCHAR(20), ABN_TYPE NVARCHAR(20), ABN_EMAIL NVARCHAR(100), ABN_DELETED INT, ABN_BLOCKED INT);" +
                "INSERT INTO ABONENTS VALUES (7, 'C7', 'ID7', 'T', 'ivanov@example.org', 0, 0);" +
                "CREATE TABLE USERS (USER_ID INT, USER_ABN_ID INT, USER_DELETED INT);" +
                "INSERT INTO USERS VALUES (12, 7, 0); INSERT INTO USERS VALUES (11, 7, 0);" +
                "CREATE TABLE CERTIFICATES (CERT_ID INTEGER PRIMARY KEY, CERT_USER_ID INT, CERT_SIGN_STAMP NVARCHAR(40), CERT_SIGN_RIGHTS NVARCHAR(50), CERT_SIGN_FIO NVARCHAR(100), CERT_START_DATE DATETIME, CERT_END_DATE DATETIME, CERT_COMPANY NVARCHAR(100), CERT_EMAIL NVARCHAR(100), CERT_POSITION NVARCHAR(100), CERT_FILE IMAGE, CERT_CRYPT_FLAG BIT);");
        }

        /// <summary>
        /// Runs SQL on courier.sdf (made if missing) and returns the rows.
        /// </summary>
        public List<object[]> Sql(string sql)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(Dir, "courier.sdf")))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = sql;
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    // NextResult is never called, so only the first result set's rows come back; a
                    // statement that returns no rows gives an empty list.
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public string Version
        {
            get
            {
                XmlDocument checklist = new XmlDocument();
                checklist.Load(Path.Combine(Dir, "checklist.xml"));
                // A checklist whose root has no Version attribute makes this throw a
                // NullReferenceException.
                return checklist.DocumentElement.Attributes["Version"].Value;
            }
        }

        /// <summary>
        /// Joins an Updater to the form as Form1 does, in this folder.
        /// </summary>
        public Updater NewUpdater(Form1 form = null)
        {
            Updater updater = new Updater();
            updater.form = form ?? new Form1();
            updater.ProgramDirectory = Dir;
            updater.UpdateFolder = Path.Combine(Dir, "update");
            // Called after the folders and form are set; a test that later changes the installed
            // version calls readProductInfo again itself.
            updater.readProductInfo();
            return updater;
        }

        /// <summary>
        /// update/update_courier_ver_min_max.7z: the files in an inner archive beside its signature
        /// by the named certificate (.sgn, or Base64 .sgn1 when legacy); signedContent, when given,
        /// is signed instead of the inner archive; the listed certificate, when given, is carried
        /// in the signature too.
        /// </summary>
        public void AddPackage(string version, string min, string max, string signer, bool legacy,
            Dictionary<string, string> files, string signedContent = null, string listed = null)
        {
            string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string inner = Path.Combine(work, "inner");
            string outer = Path.Combine(work, "outer");
            Directory.CreateDirectory(outer);
            foreach (KeyValuePair<string, string> file in files)
            {
                string path = Path.Combine(inner, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value, Encoding.GetEncoding(1251));
            }
            string archive = Path.Combine(outer, "inner.7z");
            // Adding "." from inside the inner folder keeps each key's subfolders, so
            // "ServiceFiles/updaterscript.txt" lands under ServiceFiles in the archive; -bso0
            // silences 7-Zip's standard output.
            Run("7zz", "a -bso0 \"" + archive + "\" .", inner);
            string toSign = archive;
            if (signedContent != null)
            {
                toSign = Path.Combine(work, "other");
                File.WriteAllText(toSign, signedContent);
            }
            string sign = Path.Combine(work, "inner.7z.sgn");
            // cms -sign writes a detached signature by default, so the DER file holds no content
            // and matches only the bytes signed: with signedContent these are not inner.7z's. The
            // signer's .pem and .key are read from CertDir, so Cert must have made them; -certfile
            // adds the listed certificate.
            Run("openssl", "cms -sign -binary -in \"" + toSign + "\" -signer " + signer + ".pem -inkey " + signer + ".key" + (listed == null ? "" : " -certfile " + listed + ".pem") + " -outform DER -out \"" + sign + "\"", CertDir);
            if (legacy)
            {
                // The legacy form is the same DER signature as Base64 text broken into lines,
                // saved as inner.7z.sgn1; the temporary .sgn in work is never packed.
                File.WriteAllText(archive + ".sgn1", Convert.ToBase64String(File.ReadAllBytes(sign), Base64FormattingOptions.InsertLineBreaks));
            }
            else
            {
                File.Copy(sign, archive + ".sgn");
            }
            Run("7zz", "a -bso0 \"" + Path.Combine(Dir, "update", "update_courier_" + version + "_" + min + "_" + max + ".7z") + "\" .", outer);
            // Reached only if every step succeeded; a failing Run throws first and leaves the work
            // folder behind.
            Directory.Delete(work, true);
        }

        /// <summary>
        /// A self-signed certificate made once per run with openssl: name.pem, name.key, name.cer.
        /// </summary>
        public static X509Certificate2 Cert(string name, string subject = null)
        {
            string cer = Path.Combine(CertDir, name + ".cer");
            // The cache is keyed by name alone: once name.cer exists, a later call with another
            // subject still gets the first certificate.
            if (!File.Exists(cer))
            {
                Directory.CreateDirectory(CertDir);
                // -nodes leaves the key unencrypted so later openssl calls need no passphrase, and
                // -utf8 lets a subject carry Cyrillic text.
                Run("openssl", "req -utf8 -x509 -newkey rsa:2048 -nodes -days 365 -subj \"" + (subject ?? "/CN=" + name + "/O=Courier") +
                    "\" -keyout " + name + ".key -out " + name + ".pem", CertDir);
                Run("openssl", "x509 -in " + name + ".pem -outform DER -out " + name + ".cer", CertDir);
            }
            return new X509Certificate2(cer);
        }

        public static void Run(string program, string arguments, string workingDir)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = workingDir;
            using (Process p = Process.Start(psi))
            {
                // Standard error is read to its end before waiting, so a process that fills the
                // redirected pipe cannot block on it; a nonzero exit then becomes an exception
                // carrying that text.
                string errors = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new Exception(program + " " + arguments + ": " + errors);
                }
            }
        }

        public void Dispose()
        {
            // The current directory is moved back before the folder is deleted, so the next test
            // does not start inside a deleted folder.
            Environment.CurrentDirectory = previousDir;
            Directory.Delete(Dir, true);
        }
    }
}
