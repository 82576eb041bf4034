using System;
using System.Data.SqlServerCe;
using System.IO;

namespace Courier.NET.DB
{
    public static class SQLCEDBUtils
    {
        /// <summary>
        /// Приводит файл БД к формату SQL CE 4.0, если он создан более старой версией SQL CE.
        /// Версия формата записана в заголовке файла (4 байта со смещения 16).
        /// </summary>
        public static void UpgradeTo40IfNecessary(string connectionString)
        {
            string file;
            using (SqlCeConnection conn = new SqlCeConnection(connectionString))
            {
                file = conn.DataSource;
            }

            int stamp;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                reader.BaseStream.Seek(16, SeekOrigin.Begin);
                stamp = reader.ReadInt32();
            }

            // 2.0, 3.0 и 3.5; у 4.0 в заголовке 0x003D0900
            if (stamp == 0x73616261 || stamp == 0x002DD714 || stamp == 0x00357B9D)
            {
                new SqlCeEngine(connectionString).Upgrade();
            }
        }
    }
}
