/*
 * Runs the WeltaLin program end to end against a SQLite file served by
 * SqlServerStandIn.TdsListener, then reads the resulting rows directly. The test seeds labels.db
 * and starts the listener on a free port. It then points the registry database connection string
 * at that port and invokes Main by reflection with console output captured. A second run, from a
 * fresh directory whose translations file repeats a label under a unique index, checks that the
 * failure leaves the earlier rows in place.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvovel.Tests
{
    public class WeltaLinTests
    {
        /// <summary>
        /// Order matters: the listener and registry value must exist before Main runs, and the
        /// index is added only after the first run succeeds.
        /// </summary>
        [Fact]
        public void MainReplacesTheContextsLabelsInTheDatabase()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string file = Path.Combine(dir, "labels.db");
            // Deleting first makes each run start from the schema and two seeded rows; File.Delete
            // does nothing when the file is absent.
            File.Delete(file);
            using (SqliteConnection db = new SqliteConnection("Data Source=" + file))
            {
                db.Open();
                // One row sits in the elink context and one in other, so the assertions can tell
                // replaced labels from untouched ones.
                new SqliteCommand(File.ReadAllText(Path.Combine(dir, "Labels.sql")) +
                    "insert into Labels values (1033, 'en', 'Old', 'old', 'elink'); insert into Labels values (1033, 'en', 'Kept', 'kept', 'other');", db).ExecuteNonQuery();
            }
            int port = Ports.Free();
            new Thread(() => SqlServerStandIn.TdsListener.Main(new[] { port.ToString(), file })) { IsBackground = true }.Start();
            // Gives the listener thread time to bind the port before Main tries to connect.
            Thread.Sleep(500);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\MSCRMIntegration\RALVOVEL")
                .SetValue("database", "Data Source=127.0.0.1," + port + ";User ID=sa;Password=any");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            Environment.CurrentDirectory = dir;
            // Main is static and non-public, so only reflection reaches it.
            MethodInfo main = Assembly.Load("WeltaLin").GetType("WeltaLin.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                main.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Restoring in finally stops later output from going to the StringWriter even if
                // Main throws.
                Console.SetOut(console);
            }
            Assert.Contains("Updated context: elink", output.ToString());
            Assert.Contains("Finished updating translations to database", output.ToString());
            using (SqliteConnection db = new SqliteConnection("Data Source=" + file))
            {
                db.Open();
                Assert.Equal(6L, new SqliteCommand("select count(*) from Labels where Context = 'elink'", db).ExecuteScalar());
                Assert.Equal("Absenden", new SqliteCommand("select Display from Labels where Name = 'LblBtnSubmit' and LanguageId = 1031", db).ExecuteScalar());
                // The seeded Old row is gone while the other context keeps its one row, so only
                // the updated context was replaced.
                Assert.Equal(0L, new SqliteCommand("select count(*) from Labels where Name = 'Old'", db).ExecuteScalar());
                Assert.Equal(1L, new SqliteCommand("select count(*) from Labels where Context = 'other'", db).ExecuteScalar());

                // A label twice in a keyed table: the context's insert fails, and its labels stay.
                new SqliteCommand("create unique index LabelKey on Labels (LanguageId, Name, Context)", db).ExecuteNonQuery();
                Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(dir, "twice")).FullName;
                // Both entries share LanguageId 1033, Name LblBtnSubmit and Context elink, the
                // exact key of the new index.
                File.WriteAllText("ralvovel_translations.xml", "<translations><context name='elink'><labels name='LblBtnSubmit'>" +
                    "<label lcid='1033' lang='en' display='Go' /><label lcid='1033' lang='en' display='Go' /></labels></context></translations>");
                Console.SetOut(output = new StringWriter());
                new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
                // Polls every 100 ms for at most 100 tries, about 10 seconds, and stops once the
                // output mentions SqlException; Main's thread is never joined.
                for (int i = 0; i < 100 && !output.ToString().Contains("SqlException"); i++) Thread.Sleep(100);
                Console.SetOut(console);
                Assert.Contains("UNIQUE constraint failed", output.ToString());
                Assert.Equal(6L, new SqliteCommand("select count(*) from Labels where Context = 'elink'", db).ExecuteScalar());
            }
        }
    }
}
