/*
 * Tests run the built GoogleCalendar.exe through a Stand, which starts stub servers on account
 * JSON assembled from the Calendar, Event and Timed helpers. Each test runs add_account or
 * sync_events and checks the printed lines, using Values, Record and Decode to pull out fields.
 * The using declaration disposes the Stand, which stops the stubs and deletes its folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static GoogleCalendar.Tests.Stand;

namespace GoogleCalendar.Tests;

public class JobTests {
    const string Team = "team@group.calendar.google.com";

    [Fact]
    public void AddAccount_PrintsNamePrimaryCalendarPictureAndTokenFolder() {
        // The team calendar is listed first, yet the second printed field is still the primary
        // calendar's id, so the order of the calendar list does not decide which calendar is
        // primary.
        using var stand = new Stand(Calendar(Team, "Team") + "," + Calendar(Primary, Primary));
        string[] fields = stand.AddAccount();
        // The fourth field is the generated token folder name, so it is compared with itself; the
        // fifth field is expected to be empty.
        Assert.Equal(new[] { "Ann", Primary, "https://pictures.example/ann.png", fields[3], "" }, fields);
        // A refresh_token in the stored token file shows that the sign-in was saved under that
        // folder.
        string token = File.ReadAllText(Path.Combine(stand.AppFolder, "Synchronize/google", fields[3],
            "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user"));
        Assert.Contains("\"refresh_token\"", token);
    }

    [Fact]
    public void AddAccount_WhenTheUserRefusesOrClosesTheBrowser_PrintsWhyAndRemovesTheFolder() {
        // With consent false the stub refuses sign-in, so the first run prints access_denied.
        using var stand = new Stand(Calendar(Primary, Primary), consent: false);
        string folders = Path.Combine(stand.AppFolder, "Synchronize/google");
        Assert.Contains("access_denied", Assert.Single(stand.Run("add_account")));
        Assert.Empty(Directory.GetDirectories(folders));
        // After this, no browser opens, and the second run is expected to report cancellation and
        // also leave no folder behind.
        stand.CloseBrowser();
        Assert.Contains("canceled", Assert.Single(stand.Run("add_account")));
        Assert.Empty(Directory.GetDirectories(folders));
    }

    [Fact]
    public void SyncEvents_PrintsOneRecordPerEventOfTheAccountsCalendars() {
        // The timed event runs from 09:00 to 10:30, giving time 09:00 and duration 90. The all-day
        // event keeps the helper's one-day dates and is printed with time 00:00 and duration -1.
        // Primary's events print before the team calendar's.
        using var stand = new Stand(Calendar(Primary, Primary, Event("a", Timed("Standup", "2026-12-21T09:00:00Z", "2026-12-21T10:30:00Z")))
            + "," + Calendar(Team, "Team", Event("b", "\"summary\": \"Release\"")));
        Assert.Equal(new[] {
            """{"id": "a","summary": "U3RhbmR1cA==","time": "09:00","duration": "90","startTime": "2026-12-21","endTime": "2026-12-21","organizer_name": "","organizer_email": ""}""",
            """{"id": "b","summary": "UmVsZWFzZQ==","time": "00:00","duration": "-1","startTime": "2026-12-24","endTime": "2026-12-25","organizer_name": "","organizer_email": ""}""",
        }, stand.SyncEvents());
    }

    [Fact]
    public void Summary_JoinsDescriptionAndAnOrganizerOtherThanTheOwner() {
        using var stand = new Stand(Calendar(Primary, Primary,
            Event("lunch", """ "summary": "Lunch", "description": "Room 2" """),
            Event("same", """ "summary": "Lunch", "description": "Lunch" """),
            Event("notes", """ "description": "Notes only" """),
            Event("empty", """ "location": "Nowhere" """),
            Event("bob", """ "summary": "Review", "organizer": {"email": "bob@example.com", "displayName": "Bob"}"""),
            Event("unknown", """ "summary": "Import", "organizer": {"email": "unknownorganizer@calendar.google.com"}""")));
        string[] records = stand.SyncEvents();
        // The event with neither a summary nor a description prints no record.
        Assert.Equal(new[] { "lunch", "same", "notes", "bob", "unknown" }, records.Select(r => Values(r, "id")[0]));
        Assert.Equal("Lunch\nRoom 2", Record(records, "lunch").Summary);
        Assert.Equal("Lunch", Record(records, "same").Summary);
        Assert.Equal("Notes only", Record(records, "notes").Summary);
        // An organizer who is not the owner is appended as "From name (email)" and also fills the
        // organizer fields.
        Assert.Equal("Review\nFrom Bob (bob@example.com)", Record(records, "bob").Summary);
        Assert.EndsWith("\"organizer_name\": \"Bob\",\"organizer_email\": \"bob@example.com\"}", Record(records, "bob").Record);
        // The unknownorganizer address adds nothing to the summary and leaves the organizer fields
        // empty.
        Assert.Equal("Import", Record(records, "unknown").Summary);
        Assert.EndsWith("\"organizer_name\": \"\",\"organizer_email\": \"\"}", Record(records, "unknown").Record);
    }

    [Fact]
    public void MultiDaySpansRepeatsAndAttendees() {
        using var stand = new Stand(Calendar(Primary, Primary,
            Event("days", """ "summary": "Trip", "end": {"date": "2027-01-04"}"""),
            Event("weekly", """ "summary": "Run", "recurrence": ["RRULE:FREQ=WEEKLY;BYDAY=TU", "EXDATE;VALUE=DATE:20261229"],""" +
                """ "attendees": [{"email": "a@example.com"}, {"displayName": "No mail"}, {"email": "b@example.com"}]""")));
        string[] records = stand.SyncEvents();
        string[] Of(string id, string key) => Values(Record(records, id).Record, key);
        // An all-day span longer than one day prints no duration key at all.
        Assert.Empty(Of("days", "duration"));
        Assert.Equal("2027-01-04", Of("days", "endTime")[0]);
        Assert.Equal(new[] { "RRULE:FREQ=WEEKLY;BYDAY=TU", "EXDATE;VALUE=DATE:20261229" }, Of("weekly", "rrules"));
        // The attendee without an email is skipped, and each email is followed by a semicolon.
        Assert.Equal("a@example.com;b@example.com;", Decode(Of("weekly", "attendees")[0]));
    }

    [Fact]
    public void Calendars_SkipHolidayAndLunarOnes_AndAreReadPageByPage() {
        // The 501 events on one calendar are meant to be listed across more than one page.
        var many = Enumerable.Range(0, 501).Select(i => Event("p" + i, "\"summary\": \"Page\"")).ToArray();
        using var stand = new Stand(string.Join(",",
            Calendar(Primary, Primary, many),
            Calendar("vi.vietnamese#holiday@group.v.calendar.google.com", "Holidays", Event("h1", "\"summary\": \"Holiday\"")),
            Calendar("lunar1@group.calendar.google.com", "Lịch Âm", Event("h2", "\"summary\": \"Lunar\"")),
            Calendar("lunar2@group.calendar.google.com", "Lịch am", Event("h3", "\"summary\": \"Lunar\"")),
            Calendar("vn@group.calendar.google.com", "Lịch Việt Nam", Event("h4", "\"summary\": \"Vietnam\"")),
            Calendar(Team, "Team", Event("next", "\"summary\": \"Next\""))));
        // The holiday calendar and the three Lịch calendars print nothing, so the output is p0 to
        // p500 followed by next.
        Assert.Equal(many.Select((_, i) => "p" + i).Append("next"), stand.SyncEvents().Select(r => Values(r, "id")[0]));
    }

    [Fact]
    public void AFailingEvent_IsLoggedWhileOthersPrint_AndLogsUnreadFor31DaysAreDeleted() {
        // This raw event has no organizer, unlike those built by Event, and its failure must not
        // stop the good event.
        using var stand = new Stand(Calendar(Primary, Primary,
            """{"id": "bad", "iCalUID": "bad@test", "status": "confirmed", "summary": "No organizer", "start": {"date": "2026-12-24"}, "end": {"date": "2026-12-25"}}""",
            Event("good", "\"summary\": \"Fine\"")));
        string log = Path.Combine(stand.AppFolder, "log");
        File.WriteAllText(Path.Combine(log, "old.log"), "");
        // 32 days since last access is past the 31-day limit, so this log is deleted, while the
        // 30-day log is kept.
        File.SetLastAccessTime(Path.Combine(log, "old.log"), DateTime.Now.AddDays(-32));
        File.WriteAllText(Path.Combine(log, "recent.log"), "");
        File.SetLastAccessTime(Path.Combine(log, "recent.log"), DateTime.Now.AddDays(-30));
        Assert.Equal(new[] { "good" }, stand.SyncEvents().Select(r => Values(r, "id")[0]));
        Assert.Contains("GC error: bad@test has errror:", File.ReadAllText(Path.Combine(log, "dc_" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log")));
        Assert.False(File.Exists(Path.Combine(log, "old.log")));
        Assert.True(File.Exists(Path.Combine(log, "recent.log")));
    }
}
