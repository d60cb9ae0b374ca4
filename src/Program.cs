/*
 * Works out a folder path for a database from a SQL Server connection string. GetSharedPath gets
 * the server host from GetDatabaseMachine and checks whether that host is this computer, by host
 * name or by the addresses the local name resolves to. For a local server it asks the server,
 * through GetDatabasePath, for the folder of the database's file and appends the database name.
 * For a remote server it builds a UNC path to a share named after the database with a trailing
 * "$". Main prints the result for sample connection strings, then waits for Enter.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Net;

namespace GetPath
{
    public class Program
    {
        static void Main(string[] args)
        {
            // The samples cover the "data source=" and "server=" keys, braces around the host, and
            // the key placed first or last.
            Console.WriteLine(GetSharedPath("data source=10.7.2.149;password=<password>;user id=sa", "ufportal"));
            Console.WriteLine(GetSharedPath("data source=host1.example;password=<password>;user id=sa", "ufportal"));
            Console.WriteLine(GetSharedPath("data source=10.7.2.170;password=<password>;user id=sa", "ufportal"));
            Console.WriteLine(GetSharedPath("data source=host2.example;password=<password>;user id=sa", "ufportal"));
            Console.WriteLine(GetSharedPath("server=host1.example;pwd=<password>;uid=sa;database=ufsystem", "ufportal"));
            Console.WriteLine(GetSharedPath("server={10.7.2.149};password=<password>;user id=sa", "ufportal"));

            Console.WriteLine(GetSharedPath("password=<password>;user id=sa;data source=host1.example", "ufportal"));
            Console.WriteLine(GetSharedPath("password=<password>;user id=sa;data source=10.7.2.149", "ufportal"));
            Console.WriteLine(GetSharedPath("password=<password>;user id=sa;server={host1.example}", "ufportal"));
            Console.WriteLine(GetSharedPath("password=<password>;user id=sa;server={10.7.2.149}", "ufportal"));
           
            Console.ReadLine();
        }

        /// <summary>
        /// Puts the host part of the data source into machineName and always returns true, so
        /// callers learn of a missing host only because machineName is left unchanged.
        /// </summary>
        static bool GetDatabaseMachine(string connectionString, ref string machineName)
        {
            // Lower-casing makes key matching case-insensitive, but the host handed back is lower
            // case as well.
            string connString = connectionString.ToLower();
            string data_source = string.Empty;
            string strDataSource = "data source=";
            int endIndex = -1;

            // 数据库处于本机：data source=127.0.0.1;password=<password>;user id=sa
            // 数据库处于远端：data source=10.7.2.149;password=<password>;user id=sa
            int startIndex = connString.IndexOf(strDataSource, 0);
            
            // Only the "data source=" key, or the "server=" key below (braces dropped), is recognised.
            // Without either, data_source stays empty and machineName keeps the value it was
            // passed in with.
            if (startIndex >= 0)
            {
                startIndex += strDataSource.Length;
                endIndex = connString.IndexOf(';', startIndex);

                // When the key is the last pair, no ';' follows and the value runs to the end of
                // the string.
                if (endIndex < 0)
                {
                    endIndex = connString.Length;
                }

                data_source = connString.Substring(startIndex, endIndex - startIndex);
            }
            else
            {
                // 数据库处于集群状态：server={10.7.2.149};password=<password>;user id=sa
                string strServer = "server=";
                startIndex = connString.IndexOf(strServer);

                if (startIndex >= 0)
                {
                    startIndex += strServer.Length;
                    endIndex = connString.IndexOf(';', startIndex);

                    if (endIndex < 0)
                    {
                        endIndex = connString.Length;
                    }

                    data_source = connString.Substring(startIndex, endIndex - startIndex).Trim('{', '}');
                }
            }
           
            string machine_name = string.Empty;
            if (data_source.Length > 0)
            {
                // A named instance such as "host\inst" keeps "host". A port form such as
                // "host,1433" (checked only when there is no backslash) also keeps "host".
                endIndex = data_source.IndexOf('\\');

                if (endIndex >= 0)
                {
                    machine_name = data_source.Substring(0, endIndex);
                }
                else
                {
                    endIndex = data_source.IndexOf(',');

                    if (endIndex >= 0)
                    {
                        machine_name = data_source.Substring(0, endIndex);
                    }
                    else
                    {
                        machine_name = data_source;
                    }
                }
            }

            if (machine_name.Length > 0)
            {
                machineName = machine_name;
            }

            return true;
        }

        static bool GetDatabasePath(string connString, string database, ref string path)
        {
            SqlConnection ODbConnection = null;
            SqlCommand sqlCommand = null;

            SqlDataReader dataReader = null;

            try
            {
                ODbConnection = new SqlConnection(connString);
                ODbConnection.Open();

                sqlCommand = ODbConnection.CreateCommand();
                sqlCommand.CommandText = "SELECT filename FROM master..sysdatabases WHERE name = @name";
                // A null name is sent as DBNull. The comparison "name = NULL" matches no row, so
                // the method returns false.
                sqlCommand.Parameters.AddWithValue("@name", (object)database ?? DBNull.Value);
                sqlCommand.CommandType = System.Data.CommandType.Text;

                dataReader = sqlCommand.ExecuteReader();

                if (dataReader.Read())
                {
                    path = dataReader.GetString(0);

                    // If the filename holds no backslash, pos is -1 and Substring throws. The
                    // catch then returns false, with path still holding the full filename.
                    int pos = path.LastIndexOf('\\');

                    path = path.Substring(0, pos);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The finally block also runs on both early "return false" paths, so the reader
                // and connection are closed in every case.
                if (dataReader != null)
                {
                    dataReader.Close();
                }

                if (ODbConnection != null)
                {
                    ODbConnection.Close();
                }
            }

            return true;
        }

        public static string GetSharedPath(string connString, string database)
        {
            string path = string.Empty;
            string data_source = string.Empty;
            string machineName = Dns.GetHostName();
            bool bLocalDB_flag = false;
            GetDatabaseMachine(connString, ref data_source);

            IPAddress dbip = null;

            // 如果是名称
            if (!IPAddress.TryParse(data_source, out dbip))
            {
                // The compare ignores case, which matters because the host from the connection
                // string was lower-cased.
                if (string.Compare(machineName, data_source, true) == 0)
                {
                    bLocalDB_flag = true;
                }
            }
            else
            {
                // 如果是 ip地址
                IPAddress[] ipEntry = Dns.GetHostAddresses(machineName);

                // An address counts as local only when it equals one of the addresses that the
                // local host name resolves to.
                foreach (var ip in ipEntry)
                {
                    if (dbip.Equals(ip))
                    {
                        bLocalDB_flag = true;
                        break;
                    }
                }
            }

            // 数据库若是本机的, 那么要通过数据库连接获得共享路径
            if (bLocalDB_flag)
            {
                GetDatabasePath(connString, database, ref path);

                path = path + "\\" + database;
            }
            else
            {
                // 如果不是本机数据库的 , 那么直接拼接隐藏共享路径
                path = "\\\\" + data_source + "\\" + database + "$";
            }

            return path;
        }
    }
}
