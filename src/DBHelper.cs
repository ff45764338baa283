using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace DNAIndexBuilder
{
    class DBHelper
    {
        /// <summary>
        /// A row value of 1 means tenant segregation is enabled; UsesTenants treats anything else
        /// as off.
        /// </summary>
        private readonly String UsesTenantModeSQL = "SELECT ValueSetting1 FROM DNASettings WHERE SettingName = 'Uses Segregation' AND StationName = 'GlobalDNA'";
        
        private readonly String MemorySQL = @"SELECT cntr_value 
					  FROM sys.dm_os_performance_counters
					  WHERE counter_name = 'Total Server Memory (KB)'";

        private readonly String VersionSQL = @"SELECT  
					SERVERPROPERTY('MachineName') AS ComputerName,
					SERVERPROPERTY('ServerName') AS InstanceName,  
					SERVERPROPERTY('Edition') AS Edition,
					SERVERPROPERTY('ProductVersion') AS ProductVersion,  
					SERVERPROPERTY('ProductLevel') AS ProductLevel";


        /// <summary>
        /// Lists only non-unique, non-primary-key user indexes on TRANSACTIONS; ordering by column
        /// id keeps each index's columns in their defined order.
        /// </summary>
        private readonly String TransIndexSQL = @"SELECT 
						 TableName = t.name,
						 IndexName = ind.name,
						 IndexId = ind.index_id,
						 ColumnId = ic.index_column_id,
						 ColumnName = col.name,
						 IndexType = ind.type,
						 KeyOrdinal = ic.key_ordinal
					FROM
						 sys.indexes ind
					INNER JOIN
						 sys.index_columns ic ON ind.object_id = ic.object_id and ind.index_id = ic.index_id
					INNER JOIN
						 sys.columns col ON ic.object_id = col.object_id and ic.column_id = col.column_id
					INNER JOIN
						 sys.tables t ON ind.object_id = t.object_id
					WHERE
						 ind.is_primary_key = 0
						 AND ind.is_unique = 0
						 AND ind.is_unique_constraint = 0
						 AND t.is_ms_shipped = 0
						 AND t.name = 'TRANSACTIONS'
					ORDER BY
						 t.name, ind.name, ind.index_id, ic.index_column_id;";

        public static string LoadConnection(string DSN, string appName)
        {
            string connectionString = LoadConnection(DSN);
            return $"{connectionString};Application Name={appName}";
        }

        /// <summary>
        /// Reads server and database from the system DSN in the registry; if the key is missing or
        /// a value cannot be read, falls back to Localhost and DNAFusion.
        /// </summary>
        public static string LoadConnection(string DSN)
        {
            string database = "DNAFusion";
            string datasrc = "Localhost";

            try
            {
                // On 64-bit Windows the lookup goes to the Wow6432Node view, where 32-bit ODBC
                // DSNs live.
                string dsnSection = String.Format("Software\\{0}ODBC\\ODBC.INI\\{1}", Environment.Is64BitOperatingSystem ? "Wow6432Node\\" : String.Empty , DSN);
                Microsoft.Win32.RegistryKey keySubKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(dsnSection);
                if (keySubKey != null)
                {
                    // If the key has Database but no Server, the exception is swallowed and
                    // datasrc stays Localhost while database already holds the value read.
                    database = keySubKey.GetValue("Database").ToString();
                    datasrc = keySubKey.GetValue("Server").ToString();
                }
            }
            catch (Exception)
            {
            }

            return String.Format("Data Source={0};Initial Catalog={1};Integrated Security=SSPI", datasrc, database);
        }
        /// <summary>
        /// Strips every character except digits, dots and minus signs, so "1024 KB" becomes 1024; a
        /// result containing a dot will make Convert throw.
        /// </summary>
        internal long NumberStringToLong(string s)
        {
            // drop everything but digits, dots and minus signs
            return (Convert.ToInt64(System.Text.RegularExpressions.Regex.Replace(s, @"[^0-9.-]", "")));
        }

        /// <summary>
        /// Adds to the caller's dictionary, keyed by lower-cased index name; indexes already
        /// present get their columns appended.
        /// </summary>
        public bool ReadIndexInfo(Dictionary<string, DBIndex> DBIndexes)
        {

            bool bRes = false;

            using (var connection = new SqlConnection(connString))
            {
                connection.Open();

                SqlCommand sqlCmd = new SqlCommand(TransIndexSQL, connection);
                // 5400 seconds allows up to 90 minutes for the catalog query on a large database.
                sqlCmd.CommandTimeout = 5400;

                using (SqlDataReader reader = sqlCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string index = reader["IndexName"].ToString().ToLower();
                        string table = reader["TableName"].ToString();

                        if (!DBIndexes.ContainsKey(index))
                        {
                            DBIndexes[index] = new DBIndex(index, table);
                        }

                        int keyOrdinal = Convert.ToInt32(reader["KeyOrdinal"]);

                        DBIndexes[index].AddColumn(reader["ColumnName"].ToString(), keyOrdinal);
                    }
                    bRes = true;
                }
            }

            return bRes;
        }

        /// <summary>
        /// Built once when the type initializes, so DSN changes made afterwards need a restart to
        /// take effect.
        /// </summary>
        static public string connString = LoadConnection("NPowerDNAH", "DNAIndexCreator");

        public bool DataBaseSizeInfo(out long ResSpace, out long DataSpace, out long IndexSpace)
        {
            bool bRes = false;

            using (var connection = new SqlConnection(connString))
            {
                connection.Open();

                var sqlCommand = new SqlCommand("sp_SpaceUsed", connection);
                sqlCommand.CommandType = CommandType.StoredProcedure;
                ResSpace = 0;
                DataSpace = 0;
                IndexSpace = 0;

                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        // sp_spaceused returns the database totals first; the second result set
                        // holds reserved, data and index size, each text like "2048 KB".
                        reader.NextResult();
                        while (reader.Read())
                        {
                            ResSpace = NumberStringToLong(reader[0].ToString());
                            DataSpace = NumberStringToLong(reader[1].ToString());
                            IndexSpace = NumberStringToLong(reader[2].ToString());
                        }
                        bRes = true;
                    }
                }
                catch (Exception)
                {
                    bRes = false;
                }
            }
            return bRes;
        }

        public bool TransactionRowCount(out int cnt)
        {
            bool bRes = false;
            cnt = 0;
            using (var connection = new SqlConnection(connString))
            {
                connection.Open();


                // index_id 0 is the heap and 1 is the clustered index; summing only these counts
                // each row once rather than once per index.
                var sqlCommand = new SqlCommand(@"SELECT SUM (row_count)
                                                    FROM sys.dm_db_partition_stats
                                                    WHERE object_id=OBJECT_ID('Transactions')   
                                                    AND (index_id=0 or index_id=1);
                                                    ",connection);

                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        reader.Read();
                        // SUM over bigint gives a long; on an empty table SUM yields NULL, the
                        // cast throws and the method returns false.
                        long rows = (long)reader[0];
                        // Counts above int.MaxValue wrap without an error, since unchecked is the
                        // default.
                        cnt = (int)rows;

                        bRes = true;
                    }
                }
                catch (Exception)
                {
                    bRes = false;
                }
            }
            return bRes;
        }

        public bool DataBaseVersionInfo(out string sqlEdition, out string sqlVersion)
        {
            bool bRes = false;

            using (var connection = new SqlConnection(connString))
            {
                connection.Open();

                var sqlCommand = new SqlCommand(VersionSQL, connection);

                sqlEdition = "n/a";
                sqlVersion = "n/a";
                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        reader.Read();

                        sqlEdition = reader[2].ToString();

                        // Produces text such as "15.0.2000.5 (RTM)" from ProductVersion and
                        // ProductLevel.
                        sqlVersion = $"{reader[3].ToString()} ({reader[4].ToString()})";
                        bRes = true;
                    }
                }
                catch (Exception)
                {
                    bRes = false;
                }
            }

            return bRes;
        }

        public void DataBaseMemoryInfo(out int memSize)
        {
            memSize = 0;

            using (var connection = new SqlConnection(connString))
            {
                connection.Open();

                var sqlCommand = new SqlCommand(MemorySQL, connection);

                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        reader.Read();
                        // The counter reports kilobytes; on any failure memSize stays 0.
                        memSize=Convert.ToInt32(reader[0]);
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows; errors reach the caller.
        /// </summary>
        public void ExecuteNonQuery(string sql)
        {
            using (var connection = new SqlConnection(connString))
            {
                connection.Open();

                var sqlCommand = new SqlCommand(sql, connection);
                // Index builds on a large table take long, as the catalog query does.
                sqlCommand.CommandTimeout = 5400;
                sqlCommand.ExecuteNonQuery();
            }
        }

        public bool UsesTenants()
        {
            bool bRes = false;

            using (var connection = new SqlConnection(connString))
            {
                connection.Open();

                var sqlCommand = new SqlCommand(UsesTenantModeSQL, connection);

                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        reader.Read();
                        // No row, NULL or text that is not a number all end in the catch, so the
                        // result is false.
                        bRes = (Convert.ToInt32(reader[0]) == 1);
                    }
                }
                catch (Exception)
                {

                }
            }

            return bRes;
        }


    }
}
