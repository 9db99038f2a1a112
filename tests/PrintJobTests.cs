/*
 * Starts a PrintServer for each test from a changed copy of orders.json, and notes the highest
 * CUPS job number. It then runs the program's PrintTask or ReportBLL against that server and
 * checks the ids marked printed, the day's log lines and the CUPS jobs or cups-pdf files that
 * appeared after that number. The log folder is wiped in the constructor and the server is stopped
 * in Dispose, so each test relies on xUnit creating a fresh instance.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelvaRia.BLL;
using PelvaRia.Entity;
using PrintService;
using Xunit;

namespace PelvaRia.Tests
{
    /// <summary>
    /// The program's jobs against the print web service stand-in on the loopback port of this
    /// project's App.config, and the PDF and Label printers that .ci/run makes.
    /// </summary>
    public class PrintJobTests : IDisposable
    {
        private const string Prefix = "http://localhost:8091/print/";
        private static readonly string LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
        private PrintServer server;

        public PrintJobTests()
        {
            // Wiping the folder leaves LogLines only what the current test wrote, which the
            // Assert.Single checks depend on.
            if (Directory.Exists(LogFolder))
                Directory.Delete(LogFolder, true);
        }

        public void Dispose()
        {
            // Closing the listener makes the server's GetContext throw, so its background loop
            // returns and the port is free for the next test.
            server.Stop();
        }

        /// <summary>Serves the shipped orders.json, changed first where a test needs it.</summary>
        private void StartService(Action<JObject> change = null)
        {
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "orders.json")));
            change?.Invoke(data);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, data.ToString());
            server = new PrintServer(Prefix, file);
            server.Start();
        }

        /// <summary>Two passes: the first list call of a new service gets 10012 and refreshes the token.</summary>
        private static void RunPasses()
        {
            PrintTask task = new PrintTask();
            task.PrintNow();
            task.PrintNow();
        }

        private static string[] LogLines()
        {
            return File.ReadAllLines(Path.Combine(LogFolder, DateTime.Now.ToString("yyyyMMdd") + ".log"));
        }

        /// <summary>The jobs that CUPS holds, as lpstat names them: queue-id.</summary>
        private static string[] Jobs()
        {
            ProcessStartInfo info = new ProcessStartInfo("lpstat", "-W all -o") { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process lpstat = Process.Start(info))
            {
                string output = lpstat.StandardOutput.ReadToEnd();
                lpstat.WaitForExit();
                // Keeps the first word of each line that has a hyphen, e.g. "Label-42 user ..."
                // gives "Label-42"; blank lines are dropped.
                return output.Split('\n').Where(line => line.Contains("-")).Select(line => line.Split(' ')[0]).ToArray();
            }
        }

        private static int LastJob()
        {
            // Takes the number after the last hyphen, so "Label-17" gives 17; with no jobs the
            // result is 0, so every job counts as new.
            return Jobs().Select(job => int.Parse(job.Substring(job.LastIndexOf('-') + 1))).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// The page sizes in points of the PDFs that cups-pdf writes for the jobs after afterJob,
        /// once count of them are whole.
        /// </summary>
        private static string[] PageSizes(int afterJob, int count)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            string[] pages = new string[0];
            // Polls every 500 ms for at most 60 rounds, about 30 seconds. A file counts only when
            // its job number is above afterJob and its text ends with %%EOF, so half-written PDFs
            // are skipped.
            for (int wait = 0; wait < 60 && pages.Length < count; wait++)
            {
                Thread.Sleep(500);
                if (!Directory.Exists(folder))
                    continue;
                pages = Directory.GetFiles(folder, "*job_*.pdf")
                    .Where(pdf => int.Parse(Regex.Match(pdf, @"job_(\d+)\.pdf$").Groups[1].Value) > afterJob)
                    .Select(pdf => File.ReadAllText(pdf)).Where(text => text.TrimEnd().EndsWith("%%EOF")).ToArray();
            }
            // Sorting the "width height" strings makes the result independent of job order: "221
            // 172" comes before "595 841", which comes before "683 396".
            return pages.Select(text => Regex.Match(text, @"/MediaBox \[0 0 (\d+ \d+)\]").Groups[1].Value).OrderBy(size => size).ToArray();
        }

        [Fact]
        public void PrintPassPrintsMarksAndLogsEveryOrderType()
        {
            StartService();
            int lastJob = LastJob();
            RunPasses();
            foreach (string id in new[] { "P1001", "P2001", "P3001", "P4001", "P5001", "P6001", "P7001" })
            {
                Assert.Contains(id, server.Printed);
                // One line per order, with a single Order Type field, catches an order that is
                // handled twice.
                string line = Assert.Single(LogLines(), l => l.Contains("PrintID:" + id + ";"));
                Assert.EndsWith("Print Result:Sucess", line);
                Assert.Single(Regex.Matches(line, "Order Type:").Cast<Match>());
            }
            // Six labels of 78 x 61 mm, four notes of 241 x 140 mm and the purchase order of 297 x
            // 210 mm turned by Landscape.
            string[] expected = Enumerable.Repeat("221 172", 6).Concat(new[] { "595 841" }).Concat(Enumerable.Repeat("683 396", 4)).ToArray();
            // Points are mm × 72 / 25.4 with the fraction dropped: 78 mm gives 221.1, so 221, and
            // 61 mm gives 172.9, so 172.
            Assert.Equal(expected, PageSizes(lastJob, 11));
        }

        [Theory]
        [InlineData("P4001")]   // Details "2*5,3": labels of 5, 5 and 3
        [InlineData("P5001")]   // 16 Remark fields, 7 a label
        public void LabelOrderGivesThreeLabelJobs(string printId)
        {
            StartService(data =>
            {
                // With PC01 emptied, the label queue is the only source of jobs, so every new
                // Label job belongs to this order.
                data["queues"]["PC01"] = new JArray();
                data["queues"]["PC01-Label"] = new JArray(printId);
            });
            int lastJob = LastJob();
            RunPasses();
            Assert.Contains(printId, server.Printed);
            // Substring(6) skips "Label-", so "Label-57" gives 57.
            Assert.Equal(3, Jobs().Count(job => job.StartsWith("Label-") && int.Parse(job.Substring(6)) > lastJob));
        }

        [Fact]
        public void FirstCallRefreshesTheTokenForLaterCalls()
        {
            StartService();
            string before = new ReportParameterEntity().Token;
            ReportBLL bll = new ReportBLL { HttpURL = Prefix + "toBePrint/" };
            // The server starts with a random token, so the first call cannot match it and gets
            // 10012; the token request that follows is what fills LastTokenKey.
            Assert.Equal(10012, (int)JObject.Parse(bll.GetReportData(bll.HttpURL + "PC01", "GET"))["state"]);
            // The key is md5 in 32 lower-case hex digits, then the AppId.
            Assert.Matches("^[0-9a-f]{32}pelvaria$", server.LastTokenKey);
            Assert.NotEqual(before, new ReportParameterEntity().Token);
            // The same URL now answers 0, so later calls send the refreshed token.
            Assert.Equal(0, (int)JObject.Parse(bll.GetReportData(bll.HttpURL + "PC01", "GET"))["state"]);
        }

        [Fact]
        public void RegistrationSendsThisMachineAndReturnsTheRefusal()
        {
            StartService();
            ReportBLL bll = new ReportBLL();
            string cpuId = bll.GetCPUID();
            Assert.NotEmpty(cpuId);
            // The server refuses every registration and quotes the idcode and rcode fields in msg,
            // so the check proves the CPU id was sent as idcode.
            JObject answer = JObject.Parse(bll.reg(Prefix, "RC-1"));
            Assert.NotEqual(0, (int)answer["state"]);
            Assert.Contains("Registration of " + cpuId + " with code RC-1", (string)answer["msg"]);
        }

        [Fact]
        public async Task FailingAndUnreportedOrdersStayUnmarkedAndThePassGoesOn()
        {
            StartService(data =>
            {
                data["orders"]["P1000"] = new JObject(new JProperty("order_type", "10"), new JProperty("orderId", "C-1"),
                    new JProperty("custom_name", "Sand"), new JProperty("custom_phone", "B-1"), new JProperty("saleOrderId", "1001"),
                    new JProperty("printType", "0"), new JProperty("list", new JArray(new JObject())));
                // P0000 has no order, so its report call gets state 1 "Not found"; the test
                // expects it to be logged as failed and left unmarked, while P1001 after it still
                // prints.
                data["queues"]["PC01"] = new JArray("P0000", "P1000", "P1001");
                data["orders"]["P4002"] = data["orders"]["P4001"].DeepClone();
                data["orders"]["P4002"]["list"][0]["detail"] = "abc";
                data["queues"]["PC01-Label"] = new JArray("P4002");
            });
            // A label order with bad Details is logged, not held up by a message box.
            Task pass = Task.Run(() => RunPasses());
            // If the pass blocks, the one-minute delay wins and Assert.Same fails, so the test
            // does not hang.
            Assert.Same(pass, await Task.WhenAny(pass, Task.Delay(TimeSpan.FromMinutes(1))));
            Assert.Contains(LogLines(), l => l.Contains("The data abc is wrong"));
            Assert.Contains(LogLines(), l => l.Contains("PrintID:P0000") && l.EndsWith("Print Result:Failed"));
            Assert.DoesNotContain("P0000", server.Printed);
            // Type 10 has no report, so it is not printed, and is logged as failed.
            Assert.Contains(LogLines(), l => l.Contains("PrintID:P1000;") && l.EndsWith("Print Result:Failed"));
            Assert.DoesNotContain("P1000", server.Printed);
            Assert.Contains("P1001", server.Printed);
        }

        [Fact]
        public void TablesFollowTheOrderRules()
        {
            StartService(data =>
            {
                data["orders"]["P7002"] = data["orders"]["P7001"].DeepClone();
                // With printType "0", this clone of P7001 is expected to give an empty developTel.
                data["orders"]["P7002"]["printType"] = "0";
                // The P2001 clone without a list must give a details table with no rows, not an
                // error.
                data["orders"]["P2002"] = data["orders"]["P2001"].DeepClone();
                ((JObject)data["orders"]["P2002"]).Remove("list");
            });
            ReportBLL bll = new ReportBLL { HttpURL = Prefix + "report/" };
            bll.GetReportData(bll.HttpURL + "P1001", "GET");

            // "Central Warehouse" keeps 8 characters.
            Assert.Equal("Central ", bll.GetReportHeader("P1001").Rows[0]["DeliveringWarehouse"]);
            bll.GetReportHeader("P4001");
            DataRow label = bll.GetReportDetailsList("P4001").Rows[0];
            Assert.Equal("123456", label["SalesOrderNo6"]);
            Assert.Equal("Harbor", label["CustName7"]);
            Assert.IsType<byte[]>(label["QRcode"]);
            Assert.StartsWith("采购部Tel:", (string)bll.GetReportHeader("P7001").Rows[0]["purchaseTel"]);
            Assert.Equal("", bll.GetReportHeader("P7002").Rows[0]["developTel"]);
            bll.GetReportHeader("P2002");
            Assert.Empty(bll.GetReportDetailsList("P2002").Rows);
        }
    }
}
