/*
 * Queries a native library for a balance text for a configured phone number, pulls numbers, dates
 * and times out of that text with a pattern, and writes formatted results and spending counters to
 * a registry key. Main runs a fixed sequence: it clears any pending timed start, loads the XML
 * settings, arms the next timed start, queries and parses the text, applies the minus marker,
 * updates the counters and writes the formatted string. Settings and intermediate results live in
 * static fields, so LoadConf must run before Schedule and parsing, and parseResult must run before
 * both registry writers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Globalization;
using System.Windows.Forms;

namespace BSBalance2 {
   class EConfigException : Exception {
   }

   class EConfigNotFoundException : Exception {
   }

   class EFailedException : Exception {
   }

   class Program
   {
      /// <summary>
      /// Sequential layout with eight ushort fields in the Win32 SYSTEMTIME order; being a class,
      /// it is marshalled as a pointer, which lets Main pass null to CeRunAppAtTime.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public class SystemTime
      {
         public ushort wYear;
         public ushort wMonth;
         public ushort wDayOfWeek;
         public ushort wDay;
         public ushort wHour;
         public ushort wMinute;
         public ushort wSecond;
         public ushort wMilliseconds;
      }


      [DllImport("balance.dll")]
      public static extern int getBalance(string phoneNum, out IntPtr pstr);
      [DllImport("coredll.dll", SetLastError = true)]
      static extern bool CeRunAppAtTime(string appName, SystemTime time);

      private const string regKeyBase = @"SOFTWARE\";
      private static string regKeyName = "BSBalance";
      private static string phoneNum;
      private static string result;
      /// <summary>
      /// Default pattern: with no SearchString setting, the first number in the text becomes
      /// balset[0].
      /// </summary>
      private static string searchString = "%f";
      /// <summary>
      /// Default output template: %0 copies balset[0] unchanged into the Balance value.
      /// </summary>
      private static string replaceString = "%0";
      /// <summary>
      /// Index into balset of the value treated as the balance by the minus marker and the
      /// difference counters; when it is out of range both steps are skipped.
      /// </summary>
      private static int balancePos = 0;
      /// <summary>
      /// When true, a rise in balance is also recorded, as a negative difference, instead of being
      /// clamped to zero.
      /// </summary>
      private static bool income = false;
      private static bool haveMinus = false;
      private static decimal balanceDiff = decimal.Zero;
      private static decimal balanceDayDiff = decimal.Zero;
      /// <summary>
      /// Absolute start times read from Update/Time; Schedule rolls each one forward by whole days.
      /// </summary>
      private static List<DateTime> updateTime = new List<DateTime>();
      private static TimeSpan updateEvery = TimeSpan.Zero;

      static void Main(string[] args) {
         // Windows CE starts a program armed by CeRunAppAtTime with the argument "AppRunAtTime".
         // Only such runs count as scheduled, and they show no message boxes.
         bool scheduledRun = args.Length > 0;

         if (scheduledRun) {
            scheduledRun = (args[0] == "AppRunAtTime");
         }

         try {
            // A null time cancels any pending timed start of this executable. Schedule arms a new
            // one later, so only the most recent setting applies.
            CeRunAppAtTime(Assembly.GetExecutingAssembly().Location, null);

            LoadConf();

            // Scheduling happens before the balance query, so a query or parse failure further
            // down still leaves the next run armed.
            Schedule();

            getBalance();

            List<string> balset = new List<string>();

            parseResult(balset);

            // haveMinus is set when the pattern's -(text) marker is found. The balance then gets a
            // '-' prefix unless it is empty or already negative, e.g. "12.50" becomes "-12.50".
            if (haveMinus && balancePos < balset.Count) {
                string v = balset[balancePos];

                if (v.Length > 0 && v[0] != '-') {
                    balset[balancePos] = "-" + v;
                }
            }

            // Must run before replaceResult, which reads the balanceDiff and balanceDayDiff values
            // set here for the %d and %dd tokens.
            writeRegistryDiff(balset);

            string result = replaceResult(balset);

            writeRegistry(result);
         }
         catch (EFailedException) {
            if (!scheduledRun)
               MessageBox.Show("Ошибка получения данных");
         }
         catch (EConfigNotFoundException) {
            if (!scheduledRun)
               MessageBox.Show("Конфигурационный файл не найден");
         }
         catch (EConfigException) {
            if (!scheduledRun)
               MessageBox.Show("Ошибка в конфигурационном файле");
         }
         catch (Exception) {
            if (!scheduledRun)
               throw;
         }
      }

      private static void writeRegistryDiff(List<string> balset) {
         // With no parsed balance, the stored counters and the Current value are left untouched.
         if (balancePos >= balset.Count) {
            return;
         }

         // extractNum already emits '.', but other list entries may hold ','. Invariant parsing
         // needs '.', and the values are stored in invariant form so they read back the same under
         // any regional settings.
         string bal = balset[balancePos].Replace(',', '.');

         Decimal balCurr = Decimal.Parse(bal, NumberStyles.Number, CultureInfo.InvariantCulture);

         RegistryKey k = Registry.LocalMachine.CreateSubKey(regKeyBase + regKeyName);

         Decimal balPrev = Decimal.Parse((string)k.GetValue("Current", "0"), NumberStyles.Number, CultureInfo.InvariantCulture);

         balanceDayDiff = Decimal.Parse((string)k.GetValue("DayDiff", "0"), NumberStyles.Number, CultureInfo.InvariantCulture);

         string startDay = (string)k.GetValue("StartDay", "");

         string today = DateTime.Today.ToString("d", CultureInfo.InvariantCulture);

         // StartDay marks the day the running daily total belongs to. When it differs from today
         // the total restarts at zero before this run's difference is added.
         if (startDay != "") {
            if (startDay != today) {
               balanceDayDiff = decimal.Zero;

               k.SetValue("StartDay", today, RegistryValueKind.String);
            }
         }
         else {
            k.SetValue("StartDay", today, RegistryValueKind.String);
         }

         // Difference is previous minus current. Example: previous 100, current 80 gives 20. With
         // current 120 it gives 0, or -20 when income is set.
         if (income || (balCurr < balPrev)) {
            balanceDiff = balPrev - balCurr;
         }
         else {
            balanceDiff = decimal.Zero;
         }

         balanceDayDiff += balanceDiff;

         k.SetValue("Diff", balanceDiff.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
         k.SetValue("DayDiff", balanceDayDiff.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
         k.SetValue("Current", balCurr.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);

         k.Close();
      }

      private static void writeRegistry(string result) {
         RegistryKey k = Registry.LocalMachine.CreateSubKey(regKeyBase + regKeyName);

         // Holds the output of replaceResult, while the Upd* values record when it was written in
         // several formats.
         k.SetValue("Balance", result, RegistryValueKind.String);

         DateTime d = DateTime.Now;

         k.SetValue("UpdTime", d.ToShortTimeString(), RegistryValueKind.String);
         k.SetValue("UpdDate", d.ToShortDateString(), RegistryValueKind.String);
         k.SetValue("UpdDateDM", d.ToString("dd.MM"), RegistryValueKind.String);
         k.SetValue("UpdDateTime", d.ToString(), RegistryValueKind.String);

         k.Close();
      }

      private static string replaceResult(List<string> balset) {
         // Template tokens follow each '%'. Example: "%0 (%d)" splits into "", "0 (" and "d)";
         // with balset[0] "12.50" and balanceDiff 3 the result is "12.50 (3.00)".
         string[] rs = replaceString.Split('%');

         if (rs.Length == 0) return "";

         string result = rs[0];

         for (int i = 1; i < rs.Length; i++) {
            string p = rs[i];

            // An empty piece comes from "%%", so a literal '%' is written.
            if (p.Length == 0) {
               result += '%';

               // The part after "%%" is literal text.
               if (++i < rs.Length) result += rs[i];
            }
            else if (p.StartsWith("dd")) {
               // "dd" is tested before 'd', so %dd gives the daily total and %d the last
               // difference, each printed with "F" (two decimals in the invariant culture).
               result += balanceDayDiff.ToString("F", CultureInfo.InvariantCulture);
               result += p.Substring(2);
            }
            else if (p[0] == 'd') {
               result += balanceDiff.ToString("F", CultureInfo.InvariantCulture);
               result += p.Substring(1);
            }
            else {
               // Only one digit is read as an index, so %12 means balset[1] followed by the text
               // "2". An index past the list writes nothing but keeps the trailing text.
               int v = int.Parse(p[0].ToString());

               if (v < balset.Count) {
                  result += balset[v];
               }

               result += p.Substring(1);
            }
         }

         return result;
      }

      static int moveTo(string src, string substr, int pos) {
         // Case-insensitive search from pos. When found, the position just past the match is
         // returned; when not found, pos is returned unchanged, so a missing anchor does not stop
         // the scan.
         int p = src.IndexOf(substr, pos, StringComparison.CurrentCultureIgnoreCase);

         if (p >= 0)
            return p + substr.Length;

         return pos;
      }

      /// <summary>
      /// Scans from pos for the first run of digits, keeping a leading '-' directly before a digit
      /// and the first '.' or ',' after a digit as a '.'. Any other character before a digit is seen
      /// restarts the number; after a digit it ends it. Returns "" if no digit is found by the end.
      /// </summary>
      private static string extractNum(string src, string part, ref int pos) {
         int srcLen = src.Length;

         string num = "";

         // cmp allows a '-' only before any digit has been taken, and dot allows a single
         // separator. Example: "x1.2.3" yields "1.2", because the second '.' ends the number.
         bool cmp = true;

         bool dot = true;

         bool exists = false;

         while (pos < srcLen) {
            char r = src[pos];

            if (cmp && (r == '-') && ((pos + 1) < srcLen) && Char.IsDigit(src[pos + 1])) {
               cmp = false;
               num += "-";
               pos++;
            }
            else if (Char.IsDigit(r)) {
               cmp = false;

               exists = true;

               num += r;
               pos++;
            }
            else {
               if (dot && exists && (r == '.' || r == ',')) {
                  dot = false;
                  num += '.';
                  pos++;

                  continue;
               }

               if (exists) {
                  break;
               }

               cmp = true;
               dot = true;
               num = "";

               pos++;
            }
         }

         return num;
      }

      private static string extractDatePart(string src, ref int pos) {
         int srcLen = src.Length;
         int cnt = 0;

         string num = "";

         while (pos < srcLen && Char.IsDigit(src[pos])) {
            num += src[pos];
            pos++;
            cnt++;
         }

         // A date field may have 1, 2 or 4 digits; 3 or more than 4 digits, or none, rejects the
         // whole date.
         if (cnt == 0 || cnt == 3 || cnt > 4) {
            return null;
         }

         return num;
      }

      private static string extractDateDelim(string src, ref int pos) {
         // Callers check pos < src.Length first, since this indexes src[pos] directly.
         char c = src[pos];

         if (c != '.' && c != '-' && c != '/')
            return null;

         pos++;
         return c.ToString();
      }


      /// <summary>
      /// Skips non-digits, then needs the shape part, delimiter, part, delimiter, part. The two
      /// delimiters may differ, e.g. "1.02/2024". Any failure returns "", though pos may already
      /// have moved.
      /// </summary>
      private static string extractDate(string src, string part, ref int pos) {
         int srcLen = src.Length;

         string dateStr = "";

         while (pos < srcLen && !Char.IsDigit(src[pos])) {
            pos++;
         }

         if (pos >= srcLen)
            return "";

         string x = extractDatePart(src, ref pos);
         if (x == null)
            return "";

         dateStr += x;

         if (pos >= srcLen)
            return "";

         x = extractDateDelim(src, ref pos);
         if (x == null)
            return "";

         dateStr += x;

         if (pos >= srcLen)
            return "";

         x = extractDatePart(src, ref pos);
         if (x == null)
            return "";

         dateStr += x;

         if (pos >= srcLen)
            return "";

         x = extractDateDelim(src, ref pos);
         if (x == null)
            return "";

         dateStr += x;

         if (pos >= srcLen)
            return "";

         x = extractDatePart(src, ref pos);
         if (x == null)
            return "";

         dateStr += x;

         return dateStr;
      }

      private static string extractTimePart(string src, ref int pos) {
         int srcLen = src.Length;
         int cnt = 0;

         string num = "";

         while (pos < srcLen && Char.IsDigit(src[pos])) {
            num += src[pos];
            pos++;
            cnt++;
         }

         // Hour and minute fields take one or two digits, so "9:05" and "12:5" pass but "123:00"
         // is rejected.
         if (cnt == 0 || cnt > 2) {
            return null;
         }

         return num;
      }

      /// <summary>
      /// Accepts only hours and minutes joined by ':'. A trailing ":ss" is left for the next
      /// pattern step.
      /// </summary>
      private static string extractTime(string src, string part, ref int pos) {
         int srcLen = src.Length;

         string timeStr = "";

         while (pos < srcLen && !Char.IsDigit(src[pos])) {
            pos++;
         }

         if (pos >= srcLen)
            return "";

         string x = extractTimePart(src, ref pos);
         if (x == null)
            return "";

         timeStr += x;

         if (pos >= srcLen)
            return "";

         char d = src[pos];

         if (d != ':') {
            return "";
         }

         pos++;

         timeStr += d;

         if (pos >= srcLen)
            return "";

         x = extractTimePart(src, ref pos);
         if (x == null)
            return "";

         timeStr += x;

         return timeStr;
      }

      private static void parseResult(List<string> balset) {
         int srcPos = 0;

         // The text before the first '%' is an anchor, and each later piece starts with a token
         // letter followed by literal text to skip. Example: "Bal %f rub" moves past "Bal ",
         // extracts a number, then moves past " rub".
         string[] r = searchString.Split('%');

         if ((r.Length > 0) && r[0] != "") {
            srcPos = moveTo(result, r[0], srcPos);
         }

         for (int i = 1; i < r.Length; i++) {
            string p = r[i];

            if (p.Length == 0) {
               srcPos = moveTo(result, "%", srcPos);

               // The part after "%%" is literal text to move past.
               if (++i < r.Length) srcPos = moveTo(result, r[i], srcPos);
            }
            else if (p.StartsWith("-(")) {
               int rbrp = p.IndexOf(')');

               if (rbrp >= 0) {
                  string subst = p.Substring(2, rbrp - 2);

                  int sp = result.IndexOf(subst, srcPos, StringComparison.CurrentCultureIgnoreCase);

                  if (sp >= 0) {
                     haveMinus = true;
                     srcPos = sp + subst.Length;

                     if ((rbrp + 1) < p.Length) {
                        srcPos = moveTo(result, p.Substring(rbrp + 1), srcPos);
                     }
                  }
               }
            }
            else {
               // f, d and t each add exactly one entry, even an empty one, so the indexes used by
               // ReplaceString and BalancePos follow the order of these tokens. Other letters add
               // nothing.
               if (p[0] == 'f') {
                  balset.Add(extractNum(result, p, ref srcPos));
               }
               else if (p[0] == 'd') {
                  balset.Add(extractDate(result, p, ref srcPos));
               }
               else if (p[0] == 't') {
                  balset.Add(extractTime(result, p, ref srcPos));
               }

               if (p.Length > 1) {
                  srcPos = moveTo(result, p.Substring(1), srcPos);
               }
            }
         }
      }

      private static void getBalance() {

         IntPtr p;

         // A nonzero return means failure. The returned buffer is released with FreeHGlobal only
         // after it has been copied into a managed string.
         if (getBalance(phoneNum, out p) != 0) {
            throw new EFailedException();
         }

         result = Marshal.PtrToStringUni(p);
         
         Marshal.FreeHGlobal(p);

         if (result == null)
            throw new EFailedException();
      }

      private static void LoadConf() {
         XmlReader xml = null;
         try {
            string appPath = Assembly.GetExecutingAssembly().Location;

            string dirPath = Path.GetDirectoryName(appPath);
            if (dirPath[dirPath.Length - 1] != Path.DirectorySeparatorChar)
               dirPath += Path.DirectorySeparatorChar;

            // Settings come from an XML file next to the executable with the same base name, e.g.
            // app.exe reads app.xml.
            xml = XmlReader.Create(dirPath + Path.GetFileNameWithoutExtension(appPath) + ".xml");

            xml.MoveToContent();
            // Steps into the root element; its name is not checked.
            xml.ReadStartElement();

            while (xml.IsStartElement()) {
               if (xml.Name == "PhoneNum") {
                  phoneNum = xml.ReadString();
               }
               else if (xml.Name == "SearchString") {
                  searchString = xml.ReadString();
               }
               else if (xml.Name == "ReplaceString") {
                  replaceString = xml.ReadString();
               }
               else if (xml.Name == "BalancePos") {
                  string ndx = xml.ReadString();

                  try {
                     // A non-numeric BalancePos is ignored, leaving the earlier value (0 by
                     // default).
                     balancePos = Int32.Parse(ndx, NumberStyles.Integer);
                  }
                  catch (FormatException) {
                  }
               }
               else if (xml.Name == "Income") {
                  // Only the exact text "1" turns income on.
                  income = (xml.ReadString() == "1");
               }
               else if (xml.LocalName == "Update") {
                  xml.ReadStartElement();

                  while (xml.IsStartElement()) {
                     if (xml.Name == "Time") {
                        try {
                           DateTime utm = DateTime.Parse(xml.ReadString(), CultureInfo.InvariantCulture);
                           updateTime.Add(utm);
                        }
                        catch (FormatException) {
                        }
                     }
                     else if (xml.Name == "Every") {
                        try {
                           // TimeSpan.Parse reads forms such as "00:30:00". Values under five
                           // minutes are discarded later by Schedule.
                           updateEvery = TimeSpan.Parse(xml.ReadString());
                        }
                        catch (FormatException) {
                        }
                     }
                     else {
                        xml.Skip();
                        continue;
                     }
                     xml.ReadEndElement();
                  }
               }

               if (xml.Name == "RegKey") {
                   regKeyName = xml.ReadString();
               }
               else {
                  xml.Skip();
                  continue;
               }

               xml.ReadEndElement();
            }
         }
         catch (FileNotFoundException) {
            throw new EConfigNotFoundException();
         }
         catch (XmlException) {
            throw new EConfigException();
         }
         finally {
            if (xml != null)
               xml.Close();
         }
      }

      private static void Schedule() {
         // Intervals under five minutes are treated as no interval. The interval adds one entry
         // counted from now, which is later than now plus two minutes, so the rolling loop leaves
         // it as is.
         if (updateEvery.TotalMinutes < 5) {
            updateEvery = TimeSpan.Zero;
         }

         if (updateTime.Count == 0 && updateEvery.Ticks == 0)
            return;

         if (updateEvery.Ticks > 0) {
            updateTime.Add(DateTime.Now.Add(updateEvery));
         }

         DateTime now = DateTime.Now;

         // A two-minute margin keeps a start time from being armed for a moment that will already
         // have passed. Times at or before this point move forward a day at a time.
         now = now.AddMinutes(2);

         DateTime min = DateTime.MaxValue;

         for (int i = 0; i < updateTime.Count; i++) {
            while (updateTime[i].CompareTo(now) <= 0) {
               updateTime[i] = updateTime[i].AddDays(1);
            }

            // The earliest candidate wins. Example: at 10:00 with times 09:00 and 18:00, 09:00
            // becomes 09:00 tomorrow, so 18:00 today is armed.
            if (updateTime[i].CompareTo(min) < 0)
               min = updateTime[i];
         }


         SystemTime st = new SystemTime();

         st.wDay = (ushort)min.Day;
         st.wDayOfWeek = (ushort)min.DayOfWeek;
         st.wHour = (ushort)min.Hour;
         st.wMilliseconds = (ushort)min.Millisecond;
         st.wMinute = (ushort)min.Minute;
         st.wMonth = (ushort)min.Month;
         st.wSecond = (ushort)min.Second;
         st.wYear = (ushort)min.Year;

         CeRunAppAtTime(Assembly.GetExecutingAssembly().Location, st);
      }

   }
}
