using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using Courier.NET.DB;
using System.Data.SqlClient;

namespace CourierUpdater
{
	/// <summary>
	///  ёитрольный класс обновлени¤ Ѕƒ, скриптов, сертификатов и регистров
	/// </summary>
	public class UpdateScriptRunner
	{
		/// <summary>
		/// строка подключени¤ к Ѕƒ
		/// </summary>
		private string connectionStr;

		/// <summary>
		/// Ѕƒ-провайдер
		/// </summary>
		private DbProviderFactory dbf;

		/// <summary>
		/// необходимый тип Ѕƒ (SQLCE, например)
		/// </summary>
		private string DBProviderType = "SQLCE";
        /// <summary>
        /// Xml самих настроек
        /// </summary>
		public XmlDocument SettingsXml { get; set; }
        /// <summary>
        /// директори¤, где запущена программа (чтобы искать файлы sql по нужному пути при обновлении)
        /// </summary>
		public string ProgramDirectory { get; set; }
        /// <summary>
        /// флаг того, запущена ли прогадма под админом
        /// </summary>
		public static bool isAdmin { get; set; }
        /// <summary>
        /// строка подключения к БД при использовании доменных пользователей
        /// </summary>
		public static string DBConnString { get; set; }

		/// <summary>
		/// запуск исполнени¤ скрипта обновлени¤ по имени файла скрипта
		/// </summary>
		/// <param name="file">путь к скрипту обновлени¤</param>
		/// <returns>false, если выполнение sql-скрипта было прервано, иначе true</returns>
		public bool run(string file)
		{
			//провер¤ем обновление Ѕƒ, получаем соединение с Ѕƒ
			using (DbConnection conn = GetDBConnection())
			{
				//если соединение не получилось
				if (conn == null)
				{
					//ошибка - не удалось соединитьс¤
					throw new Exception(@"Не удалось соединиться с БД, смотрите лог!");
				}

				// Update scripts are read as code page 1251; a file saved in another encoding will
				// garble non-Latin text in messages and paths.
				using (StreamReader br = new StreamReader(file, Encoding.GetEncoding(1251)))
				{
					string line = "";
					// Lines are handled strictly in file order, so a database script listed before
					// a command or certificate line runs first; a line matching no tag is ignored.
					while ((line = br.ReadLine()) != null) //пока не конец файла
					{
						//режем по первой скобке, чтобы вычленить ту часть строки, что идет после тега скрипта
						string striped = line.Substring(line.IndexOf(@"]") + 1).Trim();
						//если строка начинаетс¤ с SQL-тега
						if (line.StartsWith("[SQLQuery"))
						{
							// For "[SQLQuery] updatedb_2.1.0.0.sql SQLCE" the file name is the
							// first token and the provider type the second; extra tokens are
							// ignored.
							string[] stripedRet = striped.Split(@" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
							if (stripedRet.Length > 1) //второй параметр есть
							{
								striped = stripedRet[0];
								string dbtype = stripedRet[1].ToUpper();
								// The tag's provider type is upper-cased and compared exactly, so
								// it must match the spelling of DBProviderType as set from
								// settings.
								if (!this.DBProviderType.Equals(dbtype))
								{
									RennefenLogger.info("Пропускаем скрипт для другого типа БД!");
									continue;
								}
							}
							//запускаем sql-скрипт
							if (!runSqlQuery(Path.Combine(this.ProgramDirectory, striped), conn))
							{
								// A refused SQL script stops the whole update, so later lines in
								// the script are not run.
								return false;
							}
						}
						//если строка начинаетс¤ с [COMMAND]
						else if (line.StartsWith("[COMMAND]"))
						{
							//запускаем процесс
							using Process p = Process.Start(new ProcessStartInfo()
							{ 
								FileName = Path.Combine(this.ProgramDirectory, striped), 
								UseShellExecute = true 
							});
							//ждем завершени¤
							p.WaitForExit();
						}
						//если строка начинаетс¤ с [INSTALLCERT]
						else if (line.StartsWith("[INSTALLCERT]"))
						{
							//устанавливаем сертификат
							installCert(Path.Combine(this.ProgramDirectory, striped));
						}
						else if (line.StartsWith("[INSTALLCERTFORABN]"))
						{
							//устанавливаем сертификат абоненту (если сертификат промежуточный - устанавливаем в хранилище windows, если нет - и в Ѕƒ)
							installCertForAbn(striped, conn);
						}
						else if (line.StartsWith("[MESSAGEBOX]"))
						{
							// Twelve is the length of "[MESSAGEBOX]"; the literal two-character
							// sequence \r\n in the script becomes a real line break.
							Utils.showMsgBox(line.Substring(12).Replace("\\r\\n",
								"\r\n"), MessageBoxIcon.Information, MessageBoxButtons.OK);
						}
					}
				}
			}

			// Reaching the end means every line of the script was handled.
			return true;
		}

		/// <summary>
		/// ¬ыполнение sql-запроса к Ѕƒ
		/// </summary>
		/// <param name="sqlFile">файл запроса</param>
		/// <param name="conn"> оннект к Ѕƒ</param>
		/// <returns>удачно ли прошло, обновлено ли</returns>
		private bool runSqlQuery(string sqlFile, DbConnection conn)
		{
			// The prefix check ignores case, but CheckDBVersion still needs the "_version" part
			// after it.
			if (!Path.GetFileName(sqlFile).ToLower().StartsWith("updatedb_")) //если начало не такое
			{
				throw new Exception(@"Имя файла скрипта обновления БД должно начинаться на updatedb_");
			}
			// A script whose version is not newer than the database, or that is marked for another
			// provider, counts as success so the update continues.
			if (!CheckDBVersion(conn, sqlFile)) //провер¤ем версию Ѕƒ
			{
				return true; // пропускаем скрипт
			}

            // The admin check comes after the version check, so non-admin users are only warned
            // when a script would actually apply.
            if (!isAdmin && DBProviderType == "SQL")
            {
                //не дадим клиентам запускать скрипты обновлени¤, пока они не запустили клиент под админом
                Utils.showWarningBox("В пакете обновлений имеются SQL скрипты, которые может устанавливать только администратор БД\r\n" +
                     "Рекомендуем данное обновление сначала установить администратором системы, после чего установить обновление остальным пользователям.", MessageBoxButtons.OK);
                RennefenLogger.warn("Попытка запуска обновления БД не из режима администратора! Скрипт будет пропущен.");
                return false; //пропускаем скрипт с выводом предупреждени¤ пользователю
            }

			//формируем запрос на обновление Ѕƒ
			DbCommand com = conn.CreateCommand();
			//режем на части скрипт и выполн¤ем каждый запрос независимо - Ќ≈ ¬—≈ вместе
			List<string> query = ParseDBQuery(File.ReadAllText(sqlFile, Encoding.GetEncoding(1251)));
			// Statements run one by one on the same connection with no transaction; if one throws,
			// earlier statements stay applied and the exception leaves run().
			foreach (string st in query)
			{
				com.CommandText = st;
				RennefenLogger.info(@"[SQL]Исполнение запроса " + st);
				com.ExecuteNonQuery();
				RennefenLogger.info(@"[SQL]Успешно!");
			}

			return true;
		}

		/// <summary>
		/// разбор текста sql-скрипта на отдельные запросы, завершающиеся ";"
		/// </summary>
		/// <param name="query">текст запроса</param>
		/// <returns>список запросов (один элемент = 1 запрос)</returns>
		private static List<string> ParseDBQuery(string query)
		{
			RennefenLogger.info(@"Производим разбор файла запроса:" + "\r\n" + query);
			// Splitting on the characters CR and LF separately drops blank lines and still handles
			// both CRLF and LF-only files.
			string[] pars = query.Split(("\r\n").ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			string cmd = "";
			List<string> retv = new List<string>();
			for (int i = 0; i < pars.Length; ++i)
			{
				string q = pars[i].Trim();
				// Lines are joined with a single space, so a "--" line comment would swallow the
				// rest of its statement.
				cmd += q + " ";
				// A statement ends only where a trimmed line ends with ";"; a ";" inside a line
				// does not split it.
				if (q.EndsWith(";"))
				{
					retv.Add(cmd);
					RennefenLogger.info(cmd);
					cmd = "";
				}
			}
			// Text after the last ";" is still run as a statement of its own.
			if (cmd.Length > 0) //то, что осталось после последнего ";"
			{
				retv.Add(cmd);
				RennefenLogger.info(cmd);
			}
			return retv;
		}

		/// <summary>
		/// ѕровер¤ет, действительно ли нужно выполн¤ть скрипт по версии, записанной в Ѕƒ
		/// </summary>
		/// <param name="conn"> оннект</param>
		/// <param name="fName">путь к файлу скрипта</param>
		/// <returns>нужно ли выполнять скрипт</returns>
		private bool CheckDBVersion(DbConnection conn, string fName)
		{
			fName = Path.GetFileNameWithoutExtension(fName);
			string[] pars = fName.Split(@"_".ToCharArray());
			if (pars.Length < 2)
			{
				throw new Exception(@"Имя файла обновления БД " + fName + @" не содержит версии!");
			}
			string ver = pars[1];
			// Unlike the tag check in run(), the provider in the file name is compared ignoring
			// case.
			if (pars.Length >= 3 && !pars[2].Equals(DBProviderType, StringComparison.OrdinalIgnoreCase)) //если указан тип Ѕƒ в конце
			{
				RennefenLogger.info(@"Пропускаем скрипт для типа БД " + pars[2] + @" - у нас " + this.DBProviderType);
				return false;
			}

			// Version throws on a string that is not dotted numbers, e.g. "2.1a", which stops the
			// update.
			Version fileVer = new Version(ver);
			Version dbVer = new Version(GetSQLDBVersion(conn));
			if (fileVer.CompareTo(dbVer) > 0)
			{
				return true;
			}
			else
			{
				RennefenLogger.warn(@"Новая версия БД " + fileVer + @" не выше текущей: " + dbVer + @". Пропускаем, т.к. скрипт уже, скорее всего, запускался!");
				return false;
			}
		}

		/// <summary>
		/// ¬озвращает версию Ѕƒ
		/// </summary>
		/// <param name="conn"> оннект</param>
		/// <returns>строку с версией</returns>
		private string GetSQLDBVersion(DbConnection conn)
		{
			string retv = "";
			string query = @"SELECT TOP(1) REF_VALUE FROM REFERENCE WHERE REF_CATEGORY = 'SYSTEM' AND REF_KEY = 'SERVER_VERSION';";
			DbCommand com = conn.CreateCommand();
			com.CommandText = query;
			com.Connection = conn;

			// The cast expects REF_VALUE to be a string column; DBNull from a NULL value would
			// fail the cast.
			retv = (string)com.ExecuteScalar();
			if (retv == null)
			{
				retv = @"1.0.0.0";
			}
			RennefenLogger.info(@"Определили текущую версию БД как " + retv);
			return retv;
		}

		/// <summary>
		/// ”становка промежуточного сертификата (порожденного нашим Ѕƒ)
		/// </summary>
		/// <param name="certFilePath">путь к файлу сертификата</param>
		private void installCert(string certFilePath)
		{
			string nm = Path.GetFileName(certFilePath);
			// Only files whose names start with "udc" are installed; any other certificate is
			// skipped with no log entry.
			if (!nm.StartsWith("udc")) //если промежуточный сертификат - иначе вылетаем молча
			{
				return;
			}
			X509Certificate2 cert = new X509Certificate2(certFilePath);
			X509Store store = null;
			if (nm.StartsWith("udc"))
			{
				// Intermediate certificates go to the current user's Intermediate Certification
				// Authorities store.
				store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
			}
			else
			{
				store = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
			}
			// Adding a certificate that is already in the store does not duplicate it.
			store.Open(OpenFlags.ReadWrite);
			store.Add(cert);
			store.Close();
        }

        /// <summary>
        /// получает и открывает соединение с БД по настройкам
        /// </summary>
        /// <returns>открытое соединение с БД</returns>
        private System.Data.Common.DbConnection GetDBConnection()
        {
            // Both the DataBase node and its attributes must exist in settings, otherwise this
            // throws a NullReferenceException before any connection is made.
            DBProviderType = SettingsXml.SelectSingleNode("/Settings/DataBase").Attributes["DBProvider"].Value;
            string connStr = SettingsXml.SelectSingleNode("/Settings/DataBase").Attributes["ConnectionString"].Value;
			connectionStr = connStr;
			// A non-empty static DBConnString overrides settings entirely and forces SQL Server,
			// which also switches on the admin checks.
			if (!String.IsNullOrEmpty(DBConnString))
			{
				//если задана строка соединени¤ - значит - флаг использовани¤ доменных пользователей
				connectionStr = DBConnString;
				dbf = System.Data.SqlClient.SqlClientFactory.Instance;
				DBProviderType = "SQL";
			}
            else if (DBProviderType == "SQLCE")
			{
                dbf = System.Data.SqlServerCe.SqlCeProviderFactory.Instance;
            }
            else if (DBProviderType == "SQL")
			{
                // The settings connection string must end with ";" because SSPI security is
                // appended directly.
                connectionStr = connStr + "Integrated Security=SSPI;";
                dbf = System.Data.SqlClient.SqlClientFactory.Instance;
			}
			else
			{
				Utils.showWarningBox(@"В конфигурационном файле АРМ не указан тип БД - по умолчанию считаем SQLCE. "
					+ @"Если тип иной (например, SQLServer) - укажите его явно в settings.xml!", MessageBoxButtons.OK);
				RennefenLogger.warn(@"В конфигурационном файле АРМ не указан тип БД - по умолчанию считаем SQLCE.");
				dbf = System.Data.SqlServerCe.SqlCeProviderFactory.Instance;
			}
            // The SQL CE file is upgraded to 4.0 format before opening, since the 4.0 provider
            // cannot open older files.
            if (dbf is System.Data.SqlServerCe.SqlCeProviderFactory)
            {
                //приведем Ѕƒ к формату SQLCE 4.0, если это необходимо
                SQLCEDBUtils.UpgradeTo40IfNecessary(this.connectionStr);
            }


			DbConnection con = dbf.CreateConnection();
			//создаем соединение
			con.ConnectionString = connectionStr;
			con.Open(); //открываем
			return con;
		}

        /// <summary>
        /// установит сертификат пользователю (+ логи + обновление сертификата в Ѕƒ)
        /// </summary>
        /// <param name="cmd">команда, параметры которой нужно обработать</param>
        /// <param name="con"> оннект</param>
        private void installCertForAbn(string cmd, DbConnection con)
        {
            // Expected format: "file;email;cryptFlag;signRights", or the file name alone for
            // packages from older updates.
            string[] parts = cmd.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries); //не париться, что несколько ";" подр¤д - это ошибка сама по себе
            string file = "";
            string f = parts[0].Trim();
            if (f.ToLower().Contains("servicefiles"))
            {
                file = Path.Combine(this.ProgramDirectory, f);
            }
            else
            {
                // Bare file names are looked up in the ServiceFiles subfolder of the program
                // directory.
                file = Path.Combine(this.ProgramDirectory + Path.DirectorySeparatorChar + "ServiceFiles", f);
            }
            bool isIntermediate = Path.GetFileNameWithoutExtension(file).StartsWith(@"udc_");
            // The count is checked only after the path is built, but before parts[1..3] are read;
            // the one-part line of the old format is accepted only for "udc_" files.
            if (parts.Length != 4 && !(parts.Length == 1 && isIntermediate)) //не хватает параметров и конфиг от старого обновлени¤
            {
                RennefenLogger.error(@"Строка содержит неверное число параметров! Невозможно добавить сертификат.");
                return;
            }
            if (!File.Exists(file))
            {
                RennefenLogger.error(@"Не найден файл сертификата " + file);
                return;
            }
            X509Certificate2 cert = new X509Certificate2(file);
            if (cert == null)
            {
                RennefenLogger.error(@"Ошибочный формат файла сертификата " + file);
                return;
            }
            RennefenLogger.info(@"===Начата установка сертификата, отпечаток: " + cert.Thumbprint + @"===");
            // The file name, without "udc_", must be the certificate thumbprint; the match ignores
            // case.
            string thumb = Path.GetFileNameWithoutExtension(file).Replace(@"udc_", ""); //св¤зка отпечаток + им¤ = удобно - не нужно каждый раз грузить все сертификаты
            if (!cert.Thumbprint.ToLower().Equals(thumb.ToLower()))
            {
                RennefenLogger.error(@"Отпечаток сертификата не совпадает с именем файла " + file);
                return;
            }
            // Intermediate certificates only go into the Windows store and are never written to
            // the database.
            if (isIntermediate)
            {
                installCert(file); //устанавливаем промежуточный сертификат, который породил Ѕƒ
                RennefenLogger.info(@"===Установлен промежуточный сертификат, отпечаток: " + thumb + @"===");
                return;
            }
            // Without admin rights on SQL Server the certificate still goes to the Windows store,
            // but the database record is left to an admin.
            if (!isAdmin && DBProviderType == "SQL")
            {
                installCert(file); //устанавливаем его в MS 
                RennefenLogger.info("Сертификат " + thumb + " не установлен в БД (это должен сделать пользователь с правами администратора БД)");
                return;
            }
            string email = parts[1].Trim();
            bool isCrypt = false;
            try
            {
                // A missing or malformed crypt flag leaves isCrypt false.
                isCrypt = Boolean.Parse(parts[2].Trim());
            }
            catch { }
            string signRight = parts[3].Trim();
            // "code,type" in the email field selects the older lookup by code or identifier and
            // type or email; both parts must be present or spl[1] throws.
            bool bWorkpad = email.Contains(@","); // опа! старый формат работы с сежурной группой))))
            string sqlFindUser = bWorkpad ? @"SELECT TOP(1) ABN_ID FROM ABONENTS WHERE (ABN_CODE=@abnCode OR ABN_IDENTIFIER=@abnCode) AND (ABN_TYPE=@abnType OR ABN_EMAIL=@abnType) AND ABN_DELETED=0 
                ORDER BY ABN_BLOCKED ASC" : @"SELECT TOP(1) ABN_ID FROM ABONENTS WHERE ABN_EMAIL=@abnEmail AND ABN_DELETED=0 ORDER BY ABN_BLOCKED ASC";
            object res = null;
            try
            {
                DbCommand cmd1 = con.CreateCommand();
                cmd1.CommandType = CommandType.Text;
                cmd1.CommandText = sqlFindUser;

                if (bWorkpad)
                {
                    string[] spl = email.Split(@",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    AddDBParams(ref cmd1, "abnCode", spl[0]);
					AddDBParams(ref cmd1, "abnType", spl[1]);
                }
                else
                {
					AddDBParams(ref cmd1, "abnEmail", email);
                }
                cmd1.Connection = con;
                res = cmd1.ExecuteScalar();

            }
            catch (Exception ex)
            {
                RennefenLogger.error("Ошибка выполнения запроса [" + sqlFindUser + "]\r\n" + ex.Message + "\r\n" + ex.StackTrace);
            }
            // A query error is only logged, so it ends up here as "subscriber not found".
            if (res == DBNull.Value || res == null)
            {
                RennefenLogger.error(@"Не найден абонент с Email " + email + @", невозможно установить сертификат для несуществующего абонента!");
                return;
            }
            int abnId = (int)res;
            // abnId is an int from the database, so concatenating it into the SQL is limited to
            // digits.
            string sqlFindUser2 = @"SELECT MIN(USER_ID) FROM USERS WHERE USER_ABN_ID=" + abnId + @" AND USER_DELETED=0";
            res = null;
            try
            {
                DbCommand cmd1 = con.CreateCommand();
                cmd1.CommandType = CommandType.Text;
                cmd1.CommandText = sqlFindUser2;
                cmd1.Connection = con;
                res = cmd1.ExecuteScalar();
            }
            catch (Exception ex)
            {
                RennefenLogger.error("Ошибка выполнения запроса [" + sqlFindUser2 + "]\r\n" + ex.Message + "\r\n" + ex.StackTrace);
            }
            if (res == DBNull.Value || res == null)
            {
                RennefenLogger.error(@"Не найден хотя бы один пользователь у абонента " + email + @", невозможно установить сертификат!");
                return;
            }
            int userId = (int)res;
            string querySelect = @"SELECT CERT_ID FROM CERTIFICATES WHERE CERT_SIGN_STAMP=@thumb AND CERT_USER_ID=@userID";
            DbCommand cmdSel = con.CreateCommand();
            cmdSel.CommandType = CommandType.Text;
            cmdSel.CommandText = querySelect;
            object seled = null;
            try
            {
				AddDBParams(ref cmdSel, "thumb", thumb);
				AddDBParams(ref cmdSel, "userID", userId);
                cmdSel.Connection = con;
				seled = cmdSel.ExecuteScalar();
            }
            catch (Exception ex)
            {
                RennefenLogger.error("Ошибка выполнения запроса\r\n" + ex.Message + "\r\n" + ex.StackTrace);
            }
            // cmdSert gets its final text below; the SELECT set here is replaced.
            DbCommand cmdSert = con.CreateCommand();
            cmdSert.CommandType = CommandType.Text;
            cmdSert.CommandText = querySelect;
            cmdSert.Connection = con;
            
            string query = "";
            int certID = 0;
            // An existing row with the same thumbprint for this user is updated; otherwise a new
            // row is inserted.
            if (seled == DBNull.Value || seled == null) //добавл¤ем сертификат
            {
                query = @"INSERT INTO CERTIFICATES(CERT_USER_ID, CERT_SIGN_STAMP, CERT_SIGN_RIGHTS, 
						CERT_SIGN_FIO, CERT_START_DATE, CERT_END_DATE, CERT_COMPANY, CERT_EMAIL,
						CERT_POSITION, CERT_FILE, CERT_CRYPT_FLAG) 
						VALUES(@userID, @thumb, @signFlag, @fio, @sdate, @edate, @company, @email,
						@poss, @file, @isCrypt)";
            }
            else //обновл¤ем сертификат
            {
                certID = (int)seled;
                query = @"UPDATE CERTIFICATES SET CERT_SIGN_STAMP=@thumb, CERT_SIGN_RIGHTS=@signFlag, 
						CERT_SIGN_FIO=@fio, CERT_START_DATE=@sdate, CERT_END_DATE=@edate, 
						CERT_COMPANY=@company, CERT_EMAIL=@email, CERT_POSITION=@poss, 
						CERT_FILE=@file, CERT_CRYPT_FLAG=@isCrypt
						WHERE CERT_ID=@certID";
            }
            cmdSert.CommandText = query;
            Dictionary<string, string> sCert = CertParser.parse(cert.Subject);
            string fio = CertParser.getName(sCert);
            string company = CertParser.getCompany(sCert);
            string eMail = CertParser.getEmail(sCert);
            string post = CertParser.getTitle(sCert);
            try
            {
                // userID is bound only for INSERT and certID only for UPDATE, matching the
                // parameters each statement uses.
                if (certID == 0)
                {
					AddDBParams(ref cmdSert, "userID", userId);
                }
				AddDBParams(ref cmdSert, "thumb", thumb);
				AddDBParams(ref cmdSert, "signFlag", signRight);
				AddDBParams(ref cmdSert, "fio", fio);
				AddDBParams(ref cmdSert, "sdate", cert.NotBefore);
				AddDBParams(ref cmdSert, "edate", cert.NotAfter);
				AddDBParams(ref cmdSert, "company", company);
				AddDBParams(ref cmdSert, "email", eMail);
				AddDBParams(ref cmdSert, "poss", post);
				AddDBParams(ref cmdSert, "file", cert.GetRawCertData());
				AddDBParams(ref cmdSert, "isCrypt", isCrypt);
                if (certID != 0)
                {
					AddDBParams(ref cmdSert, "certID", certID);
                }
                try
                {
                    cmdSert.ExecuteNonQuery();
                    if (certID == 0)
                    {
                        RennefenLogger.info(@"===Добавлен новый сертификат, отпечаток: " + thumb + @" для абонента с email: " + email + @"===");
                    }
                    else
                    {
                        RennefenLogger.info(@"===Обновлен сертификат, отпечаток: " + thumb + @" для абонента с email: " + email + @"===");
                    }
                    // The certificate goes to the Windows store only after the database write
                    // succeeds; installCert skips files not named "udc…".
                    installCert(file); //устанавливаем в MS
                }
                catch (Exception ex)
                {
                    RennefenLogger.error("Ошибка добавления/обновления сертификата в БД.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                }

            }
            catch (Exception ex)
            {
                RennefenLogger.error("Ошибка выполнения запроса\r\n" + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

		/// <summary>
		/// добавляет параметр в команду с учетом ее типа (SQL Server или SQL Server CE)
		/// </summary>
		/// <param name="com">команда - SqlCeCommand или SqlCommand</param>
		/// <param name="name">им¤ параметра</param>
		/// <param name="value">значение</param>
		private void AddDBParams(ref DbCommand com, string name, object value)
		{
			// Commands from other providers get no parameters and will then fail to run.
			if (com is System.Data.SqlClient.SqlCommand)	//SQLServer использует такие параметры
			{
				(com as System.Data.SqlClient.SqlCommand).Parameters.AddWithValue(name, value);
			}
            else if (com is System.Data.SqlServerCe.SqlCeCommand) //а CE - этаки
            {
                (com as System.Data.SqlServerCe.SqlCeCommand).Parameters.AddWithValue(name, value);
            }
		}
    }
}
