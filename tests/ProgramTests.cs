using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GetPath.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainPrintsThePathOfEachConnectionString()
        {
            TextWriter output = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            Console.SetIn(new StringReader(""));

            try
            {
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(output);
            }

            string[] lines = printed.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(10, lines.Length);
            Assert.Equal(@"\\10.7.2.149\ufportal$", lines[0]);
            Assert.Equal(@"\\host1.example\ufportal$", lines[1]);
            Assert.Equal(@"\\\ufportal$", lines[4]);
            Assert.Equal(@"\\10.7.2.149\ufportal$", lines[5]);
            Assert.Equal(@"\\host1.example\ufportal$", lines[8]);
        }

        [Fact]
        public void InstanceAndPortAreDroppedFromTheMachineName()
        {
            Assert.Equal(@"\\db7\ufportal$", Program.GetSharedPath(@"data source=db7\sql2019;password=x;user id=sa", "ufportal"));
            Assert.Equal(@"\\db7\ufportal$", Program.GetSharedPath("data source=db7,1533;password=x;user id=sa", "ufportal"));
        }

        [Fact]
        public void LocalServerGivesTheFolderOfTheDataFile()
        {
            int port;
            using (Process server = StartServer(out port))
            {
                try
                {
                    string byName = "data source=" + Dns.GetHostName() + "," + port + ";password=x;user id=sa;connect timeout=2";
                    string byAddress = "data source=127.0.0.1," + port + ";password=x;user id=sa;connect timeout=2";

                    Assert.Equal(@"C:\Data\sales", Program.GetSharedPath(byName, "sales"));
                    Assert.Equal(@"D:\SQL\hr", Program.GetSharedPath(byName, "hr"));
                    Assert.Equal(@"D:\SQL\hr", Program.GetSharedPath(byAddress, "hr"));
                }
                finally
                {
                    server.Kill();
                }
            }
        }

        [Fact]
        public void LocalServerWithoutTheDatabaseGivesTheDatabaseAlone()
        {
            int port;
            using (Process server = StartServer(out port))
            {
                try
                {
                    Assert.Equal(@"\payroll", Program.GetSharedPath("data source=127.0.0.1," + port + ";password=x;user id=sa;connect timeout=2", "payroll"));
                }
                finally
                {
                    server.Kill();
                }
            }

            TcpListener unused = new TcpListener(IPAddress.Any, 0);
            unused.Start();
            int closed = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            Assert.Equal(@"\sales", Program.GetSharedPath("data source=127.0.0.1," + closed + ";password=x;user id=sa;connect timeout=2", "sales"));
        }

        // Starts the SQL Server stand-in on a free port, holding two databases.
        static Process StartServer(out int port)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(SqlServerStub.Program).Assembly.Location);
            start.ArgumentList.Add("0");
            start.ArgumentList.Add(@"sales=C:\Data\sales.mdf");
            start.ArgumentList.Add(@"hr=D:\SQL\hr_data.mdf");
            Process server = Process.Start(start);
            port = int.Parse(server.StandardOutput.ReadLine().Substring("listening on port ".Length));
            return server;
        }
    }
}
