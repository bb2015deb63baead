/*
 * Runs as a console helper whose first argument picks one of two jobs. add_account signs an
 * account in through the browser and saves its token in a new GUID-named folder. It then prints a
 * Base64 string of the account name, primary calendar id, picture and that folder name.
 * sync_events reopens the token from the folder named in the second argument and prints one record
 * per event. Both jobs decode the client credentials from the last two arguments and build output
 * in the shared static result string. A failure in a single event goes to a daily log file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Runtime.InteropServices;

namespace GoogleCalendar {
    internal class AppUtil {
        public AppUtil() {
        }
        /// <summary>
        /// Per-user data folder under roaming application data. The log and tmp subfolders used
        /// below are not created here, so writes into them need those folders to exist.
        /// </summary>
        public static string strUserAppPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CalendarDC";
    }

    internal class AppLog {
        /// <summary>
        /// Names the log after the current local date in yyyyMMdd form, so each day writes to its
        /// own dc_ file.
        /// </summary>
        public static string getLogFile() {
            string strToday = DateTime.Today.ToString("yyyyMMdd");
            return "dc_" + strToday + ".log";
        }

        /// <summary>
        /// Every call first prunes old logs. It then creates the day's file with a timestamped
        /// first line, or appends a timestamped line to an existing file. The first line puts only
        /// a colon after the time; later lines use a colon and a space.
        /// </summary>
        public static void appendLog(string strLog) {
            deleteOldFile();
            string file = AppUtil.strUserAppPath + "/log/" + getLogFile();
            if (!System.IO.File.Exists(file)) {
                System.IO.File.WriteAllText(file, DateTime.Now.ToString("yyyyMMdd HH:mm:ss") + ":" + strLog);
                System.IO.File.AppendAllText(file, "\n");
            }
            else {
                using (StreamWriter streamWriter = new StreamWriter(file, true)) {
                    streamWriter.WriteLine(DateTime.Now.ToString("yyyyMMdd HH:mm:ss") + ": " + strLog);
                }
            }
        }

        /// <summary>
        /// Deletes any file in the log folder that was last accessed more than 31 days ago. Any
        /// error, such as a missing folder, is swallowed so that logging still goes ahead.
        /// </summary>
        public static void deleteOldFile() {
            try {
                string[] files = Directory.GetFiles(AppUtil.strUserAppPath + "/log");
                DateTime d = DateTime.Now.AddDays(-31);
                foreach (string file in files) {
                    FileInfo fi = new FileInfo(file);
                    if (fi.LastAccessTime < d)
                        fi.Delete();
                }
            }catch(Exception e) { }
        }
    }

    internal class Program {
        private const string AppCallName = "CalendarDC";
        private static string strAppPath = System.AppDomain.CurrentDomain.BaseDirectory;
        private static string strUserAppPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CalendarDC";
        /// <summary>
        /// Parent folder of the per-account token folders. add_account creates a child named by a
        /// fresh GUID, and sync_events must be given that same name.
        /// </summary>
        private static string strGoogleAccountToken = strUserAppPath + "\\Synchronize\\google";
        /// <summary>
        /// Read-only calendar access plus the basic profile, which covers the calendar list, event
        /// and user info calls below.
        /// </summary>
        private static string[] Scopes = {
            CalendarService.Scope.CalendarReadonly,
            Oauth2Service.Scope.UserinfoProfile
        };

        /// <summary>
        /// Shared output buffer: the append helpers add to it and output prints it. GetEvents
        /// resets it to an opening brace for each event, while AddAccount builds on its initial
        /// empty value.
        /// </summary>
        static string result = "";
        /// <summary>
        /// Holds the path of the temp file created by getFileStream, so that GetEvents and
        /// AddAccount can delete it in their finally blocks.
        /// </summary>
        static string fileName = "";
        /// <summary>
        /// Both hold the client credentials exactly as passed on the command line; getSecrets
        /// reverses and Base64-decodes them.
        /// </summary>
        private static string encodedClientId = "";
        private static string encodedClientSecret = "";
        [STAThread]
        private static void Main(string[] args) {
            // Expected layouts are add_account followed by id and secret, or sync_events followed
            // by token folder name, id and secret. Any other first argument does nothing.
            if (args.Length < 1) {
                return;
            }

            if (args[0] == "add_account") {
                encodedClientId = args[1];
                encodedClientSecret = args[2];
                new Program().AddAccount();
            }
            else if (args[0] == "sync_events") {
                encodedClientId = args[2];
                encodedClientSecret = args[3];
                new Program().GetEvents(args[1]);
            }

        }

        private const string DATE_FORMAT = "yyyy-MM-dd";
        private const string DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Returns without printing events when authorization fails. Otherwise each kept calendar
        /// is read in pages of up to 500 events. An event that throws is logged and skipped, so the
        /// remaining events still print.
        /// </summary>
        public void GetEvents(string credFile) {
            try {

                UserCredential credential = null;
                // The temp file stream stays open only while authorization runs and is disposed
                // before any calendar call.
                using (var f = getFileStream()) {
                    string GoogleCredentialsPath = strGoogleAccountToken + "\\" + credFile;
                    var source = new CancellationTokenSource();
                    // After 60 seconds authorization is cancelled. The resulting exception is
                    // caught below, its message is printed and credential stays null.
                    source.CancelAfter(TimeSpan.FromSeconds(60)); //Change the cancellation time according to your need.
                    var cancellationToken = source.Token;

                    try {
                        // Loads the token stored under the given folder. The true flag makes
                        // FileDataStore treat the path as a full path.
                        credential = GoogleWebAuthorizationBroker.AuthorizeAsync(getSecrets(), Scopes, "user", cancellationToken, new FileDataStore(GoogleCredentialsPath, true)).Result;
                    } catch(Exception ex) {
                        output(ex.Message);
                    }
                }
                if (credential == null) {
                    return;
                }
                var cservice = new CalendarService(new BaseClientService.Initializer() {
                    HttpClientInitializer = credential,
                    ApplicationName = AppCallName
                });
                var calendars = cservice.CalendarList.List().Execute().Items;
                string primaryCalendarId = "";
                List<string> calendarInclude = new List<string>();
                foreach (var calendar in calendars) {
                    string calendarId = calendar.Id;
                    // A calendar whose summary equals its own id is taken as the primary one. If
                    // several match, the last one wins; if none match, the id stays empty.
                    if (calendar.Summary.Equals(calendarId)) {
                        primaryCalendarId = calendar.Id;
                    }
                    // The calendars added here are the ones read later. A calendar is left out if
                    // its id ends with the holiday suffix or its lowercased summary contains one
                    // of the three phrases.
                    if (!calendarId.EndsWith("#holiday@group.v.calendar.google.com") && !calendar.Summary.ToLower().Contains("lịch việt") && !calendar.Summary.ToLower().Contains("lịch âm") && !calendar.Summary.ToLower().Contains("lịch am")) {
                        calendarInclude.Add(calendarId);
                    }                    
                }

                // This token is shared across calendars. The do loop only ends once the token is
                // null, so every later calendar starts with a null token, which requests its first
                // page.
                string nextPageToken = "";

                for (int j = 0; j < calendarInclude.Count; j++) {

                    EventsResource.ListRequest request = cservice.Events.List(calendarInclude[j]);
                    request.ShowDeleted = false;
                    request.MaxResults = 500;
                    do {
                        request.PageToken = nextPageToken;
                        Events events = request.Execute();

                        if (events.Items != null && events.Items.Count > 0) {

                            foreach (var eventItem in events.Items) {
                                try {
                                    string summary = eventItem.Summary;
                                    string description = eventItem.Description;
                                    var organizer = eventItem.Organizer;

                                    if (string.IsNullOrEmpty(summary))
                                        summary = "";

                                    // ToString on a Nullable DateTime returns an empty string when
                                    // there is no value. That is how all-day events, which carry
                                    // only a Date, are detected below.
                                    string startDateTimeString = eventItem.Start.DateTime.ToString();
                                    string endDateTimeString = eventItem.End.DateTime.ToString();
                                    var attendees = eventItem.Attendees;
                                    var recurrence = eventItem.Recurrence;
                                    var location = eventItem.Location;
                                    var uid = eventItem.Id;
                                    var organizedByCalendarOwner = eventItem.Organizer.Self;
                                    if (eventItem.Status.Equals("0")) continue;
                                    result = "{";
                                    DateTime start;
                                    if (string.IsNullOrEmpty(startDateTimeString)) {
                                        startDateTimeString = eventItem.Start.Date;
                                        start = ToDate(startDateTimeString, DATE_FORMAT);
                                    }
                                    else {
                                        // Timed values are formatted and then parsed back, which
                                        // drops fractions of a second. All-day dates parse as
                                        // midnight of that date.
                                        startDateTimeString = eventItem.Start.DateTime.Value.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture);
                                        start = ToDate(startDateTimeString, DATETIME_FORMAT);
                                    }

                                    DateTime end;
                                    if (string.IsNullOrEmpty(endDateTimeString)) {
                                        endDateTimeString = eventItem.End.Date;
                                        end = ToDate(endDateTimeString, DATE_FORMAT);
                                    }
                                    else {
                                        endDateTimeString = eventItem.End.DateTime.Value.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture);
                                        end = ToDate(endDateTimeString, DATETIME_FORMAT);
                                    }

                                    // An empty summary takes the description; a null description
                                    // leaves it empty. Otherwise a non-empty description that
                                    // differs from the summary is added on a new line. For
                                    // example, Lunch with description Room 2 becomes Lunch, a
                                    // newline, then Room 2.
                                    if (summary.Equals("")) {
                                        summary += description;
                                    }
                                    else if(description != null && !description.Equals("") && !description.Equals(summary)) {
                                        summary = summary + Environment.NewLine + description;
                                    }

                                    // Events with neither a summary nor a description are not
                                    // printed.
                                    if (summary == null || summary.Equals("")) {
                                        continue;
                                    }
                                    string strOrgEmail = "";
                                    string strOrgName = "";
                                    // Organizer details are added only when the organizer is
                                    // neither the primary calendar's owner nor the placeholder
                                    // address. In every other case both organizer fields are
                                    // printed empty.
                                    if (organizer != null && organizer.Email != null && !organizer.Email.Equals(primaryCalendarId) && !organizer.Email.Equals("unknownorganizer@calendar.google.com")) {
                                        summary = summary + Environment.NewLine + "From " + organizer.DisplayName + " (" + organizer.Email + ")";
                                        strOrgName = organizer.DisplayName;
                                        strOrgEmail = organizer.Email;
                                    }

                                    // Free-text values pass through Base64Encode. The id, times
                                    // and rrules are inserted as they are.
                                    appendJson("id", uid);
                                    appendJson("summary", Base64Encode(summary));
                                    appendJson("time", start.ToString("HH:mm", CultureInfo.InvariantCulture));
                                    // TimeSpan text is hh:mm:ss, or d.hh:mm:ss once a whole day is
                                    // reached. A one-day all-day event gives 1.00:00:00 and a
                                    // duration of -1. A span of 01:30:00 gives 1*60+30 = 90
                                    // minutes. Other spans with a day part get no duration key at
                                    // all.
                                    string[] timeSplit = Convert.ToString(end - start).Split(':');
                                    if (timeSplit[0].StartsWith("1.")) {
                                        appendJson("duration", "-1");
                                    }
                                    else if (!timeSplit[0].Contains(".")) {
                                        long total = long.Parse(timeSplit[0]) * 60 + long.Parse(timeSplit[1]);
                                        appendJson("duration", Convert.ToString(total));
                                    }

                                    if (!string.IsNullOrEmpty(location)) {
                                        appendJson("location", Base64Encode(location));
                                    }

                                    string startDate;
                                    string endDate;
                                    // Each recurrence rule is written as its own rrules key, so
                                    // one record can repeat that key.
                                    if (recurrence != null) {
                                        foreach (string rr in recurrence) {
                                            appendJson("rrules", rr);
                                        }
                                        endDate = "31/12/2050";
                                    }
                                    if (attendees != null) {
                                        string attendeesStr = "";
                                        // Each non-empty email is followed by a semicolon, so the
                                        // joined string ends with one. Attendees without an email
                                        // are left out.
                                        foreach (var attendee in attendees) {
                                            if (!string.IsNullOrEmpty(attendee.Email)) {
                                                attendeesStr = attendeesStr + attendee.Email + ";";
                                            }
                                        }
                                        appendJson("attendees", Base64Encode(attendeesStr));

                                    }

                                    // startTime and endTime carry only the dates. The clock time
                                    // goes in the time key and the length in duration.
                                    startDate = start.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                                    endDate = end.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                                    appendJson("startTime", startDate);
                                    appendJson("endTime", endDate);
                                    appendJson("organizer_name", strOrgName);
                                    appendJson("organizer_email", strOrgEmail);
                                    append("}");
                                    // appendJson leaves a trailing comma and append adds a
                                    // semicolon, so the record ends in ,}; before this replace
                                    // turns that ending into a closing brace.
                                    output(result.Replace(",};", "}"));
                                }
                                catch (Exception ex) {
                                    // A failure in one event, such as a null field or a date
                                    // string that ToDate rejects, is logged with the event's iCal
                                    // UID. The loop then moves on to the next event.
                                    AppLog.appendLog("GC error: " + eventItem.ICalUID + " has errror:" + ex.ToString());
                                }

                            }

                        }

                        // A null NextPageToken marks the last page of the current calendar.
                        nextPageToken = events.NextPageToken;
                    } while (nextPageToken != null);
                }
            }
            catch(Exception e) {
                output(e.Message);
            } finally {
                // Runs even after the early return, removing the temp file made by getFileStream.
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Creates a temp file under tmp named by a GUID and writes the current time and a second
        /// GUID into it. It records the path in fileName and returns the file opened for reading;
        /// the caller must dispose the stream.
        /// </summary>
        public FileStream getFileStream() {
            string randomStr = Guid.NewGuid().ToString();
            fileName = Guid.NewGuid().ToString();
            fileName = strUserAppPath + "/tmp/" + fileName + ".tmp";
            if (System.IO.File.Exists(fileName)) {
                System.IO.File.Delete(fileName);
            }
            using (StreamWriter streamWriter = System.IO.File.CreateText(fileName)) {
                streamWriter.WriteLine(DateTime.Now.ToString() + ": " + randomStr);
            }
            return new FileStream(fileName, FileMode.Open, FileAccess.Read);
        }
        private ClientSecrets getSecrets() {

            // Each argument is reversed and then Base64-decoded with the default ANSI code page. A
            // value must therefore be supplied already Base64-encoded and reversed.
            string clientId = Base64Decode(Reverse(encodedClientId));
            string clientSecret = Base64Decode(Reverse(encodedClientSecret));
            return new ClientSecrets() {
                ClientId = clientId,
                ClientSecret = clientSecret
            };
        }
        /// <summary>
        /// On success, prints one Base64 line of semicolon-terminated fields: the display name,
        /// primary calendar id, picture address and the new token folder name. The caller passes
        /// that folder name back to sync_events. On failure, prints the error's message instead.
        /// </summary>
        public void AddAccount() {
            try {                
                UserCredential credential = null;
                // This GUID becomes both the token folder name and the last printed field.
                string randomStr = Guid.NewGuid().ToString();
                using (var f = getFileStream()) {

                    string GoogleCredentialsPath = strGoogleAccountToken + "\\" + randomStr;
                    var source = new CancellationTokenSource();
                    source.CancelAfter(TimeSpan.FromSeconds(60)); //Change the cancellation time according to your need.
                    var cancellationToken = source.Token;
                    
                    try {
                        // Unlike GetEvents, this passes CustomCodeReceiver, so sign-in runs in the
                        // default browser with a loopback redirect. The token is saved in the new
                        // folder.
                        credential = GoogleWebAuthorizationBroker.AuthorizeAsync(getSecrets(), Scopes, "user", cancellationToken, new FileDataStore(GoogleCredentialsPath, true), new CustomCodeReceiver()).Result;
                    }
                    catch (Exception ex) {
                        // On failure or timeout the error's message is printed, the new folder is
                        // removed and credential stays null, so the method returns. Should this
                        // delete itself throw, the outer catch prints its message too.
                        output(ex.Message);
                        Directory.Delete(GoogleCredentialsPath);
                    }
                }
                                
                if (credential == null) {
                    return;
                }
                var service = new Google.Apis.Oauth2.v2.Oauth2Service(new BaseClientService.Initializer() {
                    HttpClientInitializer = credential,
                    ApplicationName = AppCallName
                });

                Userinfo userInfo = service.Userinfo.Get().Execute();
                var cservice = new CalendarService(new BaseClientService.Initializer() {
                    HttpClientInitializer = credential,
                    ApplicationName = AppCallName
                });
                var calendars = cservice.CalendarList.List().Execute().Items;
                string primaryCalendarId = "";
                foreach(var calendar in calendars) {
                    // Uses the same primary-calendar rule as GetEvents: the last calendar whose
                    // summary equals its id.
                    if (calendar.Summary.Equals(calendar.Id)) {
                        primaryCalendarId = calendar.Id;
                    }
                }
                append(userInfo.Name);
                append(primaryCalendarId);
                append(userInfo.Picture);
                append(randomStr);
                output(Base64Encode(result));
            } catch(Exception e) {
                output(e.Message);
            } finally {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// For example, abc becomes cba; applying it twice returns the original string.
        /// </summary>
        public static string Reverse(string input) {
            char[] charArray = input.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Writes "key": "value", with no escaping. A value containing quotes or backslashes
        /// therefore changes the record's JSON structure.
        /// </summary>
        private static void appendJson(string key, string value) {
            result += ("\"" + key + "\": \"" + value + "\",");
        }

        private static void append(string key, string value) {
            result += (key + ": " + value + ";");
        }

        private static void append(string value) {
            result += (value + ";");
        }

        private static void output(string key, string output) {
            Console.WriteLine(key + ": " + output);
        }
        private static void output(string output) {
            Console.WriteLine(output);
        }

        /// <summary>
        /// Encodes the UTF-8 bytes of the text, unlike Base64Decode, which uses the default code
        /// page.
        /// </summary>
        private static string Base64Encode(string plainText) {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        public static string Base64Decode(string str) {
            return Encoding.Default.GetString(Convert.FromBase64String(str));
        }
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

        /// <summary>
        /// Looks up a top-level window by its exact title. If none is found nothing happens;
        /// otherwise the window is hidden or shown normally.
        /// </summary>
        public static void setConsoleWindowVisibility(bool visible, string title) {
            IntPtr hWnd = FindWindow(null, title);

            if (hWnd != IntPtr.Zero) {
                if (!visible) {
                    ShowWindow(hWnd, 0);  // 0 = SW_HIDE
                }
                else {
                    ShowWindow(hWnd, 1);  // 1 = SW_SHOWNORMAL 
                }
            }
        }

        /// <summary>
        /// Parses with the exact format and the invariant culture, throwing FormatException when
        /// the text does not match. GetEvents catches that exception per event.
        /// </summary>
        public static DateTime ToDate(string value, string strFormat) {
            return DateTime.ParseExact(value, strFormat, CultureInfo.InvariantCulture);
        }
    }
}
