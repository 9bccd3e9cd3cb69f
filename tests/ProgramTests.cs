/*
 * Integration tests that run the built BSBalance2.exe as a separate process and check what it
 * leaves behind. Each test copies the build output into a fresh temporary folder, writes a
 * BSBalance2.xml config and optionally a reply file, then starts the program with the registry
 * redirected into that folder. Results come from two places: the values.xml that Mono writes for
 * the registry key, and the CeRunAppAtTime lines the program prints to stderr. The config has to
 * be written before each run, because the program reads it at start-up.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BSBalance2.Tests {
   /// <summary>
   /// Each test runs the built program under Mono in a temporary folder of its own, with its own
   /// config, reply file and registry, and reads Mono's values.xml and the stand-ins' stderr.
   /// </summary>
   public class ProgramTests : IDisposable
   {
      /// <summary>
      /// Climbs four folders from the test binaries to the main project's Debug net48 output.
      /// </summary>
      private static readonly string output = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48"));
      private readonly string dir = Directory.CreateTempSubdirectory("bsbalance").FullName;

      /// <summary>
      /// xUnit builds a new instance for each test, so every test gets its own copy of the program.
      /// </summary>
      public ProgramTests() {
         foreach (string f in Directory.GetFiles(output))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
      }

      public void Dispose() {
         Directory.Delete(dir, true);
      }

      /// <summary>
      /// The folder Value reads is the lower-case form of regKey: "Test" is read as "test", and
      /// "MyKey" as "mykey".
      /// </summary>
      private void Config(string body, string regKey = "Test") {
         File.WriteAllText(Path.Combine(dir, "BSBalance2.xml"),
            "<BSBalance><PhoneNum>*100#</PhoneNum>" + body + "<RegKey>" + regKey + "</RegKey></BSBalance>");
      }

      private Process Start(string reply, string command, params string[] args) {
         ProcessStartInfo si = new ProcessStartInfo(command) { WorkingDirectory = dir, RedirectStandardError = true };
         foreach (string a in args)
            si.ArgumentList.Add(a);
         si.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "reg");
         // Drops any inherited BSBALANCE_REPLY, so a null reply really means the program gets no
         // reply file.
         si.Environment.Remove("BSBALANCE_REPLY");
         if (reply != null) {
            File.WriteAllText(Path.Combine(dir, "reply.txt"), reply);
            si.Environment["BSBALANCE_REPLY"] = Path.Combine(dir, "reply.txt");
         }
         return Process.Start(si);
      }

      /// <summary>A scheduled run; returns the CeRunAppAtTime lines the stand-in printed.</summary>
      private string[] Run(string reply) {
         // Stderr is read to the end before WaitForExit; waiting first could deadlock if the pipe
         // buffer fills.
         Process p = Start(reply, "mono", "BSBalance2.exe", "AppRunAtTime");
         string err = p.StandardError.ReadToEnd();
         p.WaitForExit();
         // Every scheduled run must exit with 0, including the failing ones in
         // ScheduledRunSwallowsErrors.
         Assert.Equal(0, p.ExitCode);
         return err.Split('\n').Where(l => l.StartsWith("CeRunAppAtTime ")).ToArray();
      }

      private string Value(string name, string regKey = "test") {
         string f = Path.Combine(dir, "reg/LocalMachine/software", regKey, "values.xml");
         // Returns null when the key was never written, which ScheduledRunSwallowsErrors relies
         // on.
         if (!File.Exists(f))
            return null;
         return XDocument.Load(f).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
      }

      private string Balance(string search, string replace, string reply) {
         Config("<SearchString>" + search + "</SearchString><ReplaceString>" + replace + "</ReplaceString>");
         Run(reply);
         return Value("Balance");
      }

      private static DateTime Scheduled(string line) {
         // The timestamp is the last 19 characters: "2010-05-12 09:05:00" is exactly 19 long.
         return DateTime.ParseExact(line.Substring(line.Length - 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
      }

      [Fact]
      public void PublishWritesFormattedBalanceAndUpdateTime() {
         Config("<SearchString>Остаток %f р. на %d</SearchString><ReplaceString>%0 р. (%1)</ReplaceString>", "MyKey");
         Run("Остаток 100,50 р. на 12.05.2010");

         Assert.Equal("100.50 р. (12.05.2010)", Value("Balance", "mykey"));
         Assert.NotEmpty(Value("UpdDate", "mykey"));
         Assert.NotEmpty(Value("UpdTime", "mykey"));
      }

      [Fact]
      public void SpendingTracksDiffDayDiffIncomeAndNewDay() {
         Config("");
         Run("100,50");
         Run("98,20");
         Assert.Equal("2.30", Value("Diff"));
         Assert.Equal("2.30", Value("DayDiff"));
         Assert.Equal("98.20", Value("Current"));

         Config("<Income>1</Income>");
         // With Income set, Diff is 98.20 - 99.00 = -0.80, while DayDiff is 100.50 - 99.00 = 1.50.
         Run("99,00");
         Assert.Equal("-0.80", Value("Diff"));
         Assert.Equal("1.50", Value("DayDiff"));

         string values = Path.Combine(dir, "reg/LocalMachine/software/test/values.xml");
         string today = DateTime.Today.ToString("d", CultureInfo.InvariantCulture);
         // Rewrites today's MM/dd/yyyy date to an earlier day, so the next run sees a new day.
         // DayDiff restarts at 99.00 - 97.00 = 2.00.
         File.WriteAllText(values, File.ReadAllText(values).Replace(today, "01/01/2000"));
         Run("97,00");
         Assert.Equal("2.00", Value("DayDiff"));
         Assert.Equal(today, Value("StartDay"));
      }

      [Fact]
      public void ScheduleCancelsThenRegistersNextRun() {
         Config("<Update><Every>01:00:00</Every></Update>");
         // One second earlier because the printed time has no fractions of a second.
         DateTime before = DateTime.Now.AddSeconds(-1);
         string[] calls = Run("1");
         DateTime after = DateTime.Now;

         Assert.Equal(2, calls.Length);
         Assert.EndsWith("BSBalance2.exe cancel", calls[0]);
         Assert.InRange(Scheduled(calls[1]), before.AddHours(1), after.AddHours(1));

         Config("<Update><Every>00:04:59</Every></Update>");
         // An interval under five minutes leaves only the cancel call.
         Assert.Single(Run("1"));
      }

      [Fact]
      public void ScheduledRunSwallowsErrors() {
         Config("");
         // Covers three failures in turn: no reply file, a config that is not valid XML, and no
         // config at all.
         Run(null);
         File.WriteAllText(Path.Combine(dir, "BSBalance2.xml"), "<BSBalance><PhoneNum>*100#</BSBalance>");
         Run("1");
         File.Delete(Path.Combine(dir, "BSBalance2.xml"));
         Run("1");

         Assert.Null(Value("Balance"));
      }

      [Fact]
      public void BrokenConfigShowsMessageInsteadOfCrashing() {
         File.WriteAllText(Path.Combine(dir, "BSBalance2.xml"), "<BSBalance><PhoneNum>*100#</BSBalance>");
         // The message box keeps the program waiting until timeout ends it (124); an unhandled
         // exception would end it at once.
         Process p = Start("1", "xvfb-run", "-a", "timeout", "5", "mono", "BSBalance2.exe");
         string err = p.StandardError.ReadToEnd();
         p.WaitForExit();

         Assert.Equal(124, p.ExitCode);
         Assert.DoesNotContain("XmlException", err);
      }

      [Fact]
      public void EmptyBalancePosKeepsFirstField() {
         Config("<SearchString>%f %f</SearchString><BalancePos></BalancePos>");
         Run("1,00 2,00");

         Assert.Equal("1.00", Value("Current"));
      }

      [Fact]
      public void ReplyRules() {
         // A reply containing "минус" makes the value negative. A doubled %% matches and prints a
         // literal percent, and %f also accepts a dot decimal inside other text.
         Assert.Equal("-5.00", Balance("%-(минус)%f", "%0", "Баланс: минус 5,00 р."));
         Assert.Equal("10 (%) 12.05.2010 9:05", Balance("Discount%f%%till%d at%t", "%0 (%%) %1 %2", "Discount 10% till 12.05.2010 at 9:05"));
         Assert.Equal("150.00", Balance("%f", "%0", "Bal.150.00r"));
      }

      [Fact]
      public void DatedTimeInThePastMovesToTheNextDay() {
         Config("<Update><Time>2020-01-01 08:00</Time></Update>");
         DateTime before = DateTime.Now;
         DateTime next = Scheduled(Run("1")[1]);

         // A past dated time keeps only its time of day, so the next run is 08:00 within the
         // coming day.
         Assert.InRange(next, before, before.AddDays(1).AddMinutes(3));
         Assert.Equal(new TimeSpan(8, 0, 0), next.TimeOfDay);
      }
   }
}
