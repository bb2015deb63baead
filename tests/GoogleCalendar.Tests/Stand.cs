using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GoogleCalendar.Tests;

/// <summary>
/// Starts the stand-ins of stubs/ on account data that a test writes, in a folder of its own, and
/// runs GoogleCalendar.exe under Mono the way the calling app does: encoded id and secret, with the
/// tmp and log folders prepared.
/// </summary>
sealed class Stand : IDisposable {
    public const string ClientId = "42-test.apps.googleusercontent.com", ClientSecret = "test-secret";
    public const string Primary = "ann@example.com";
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string Exe = Path.Combine(Root, "src/GoogleCalendar/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/GoogleCalendar.exe");

    readonly string dir = Directory.CreateTempSubdirectory("gc-test").FullName;
    readonly Dictionary<string, string> env = new();
    public string AppFolder => Path.Combine(env["XDG_CONFIG_HOME"], "CalendarDC");

    public Stand(string calendarsJson, bool consent = true) {
        File.WriteAllText(Path.Combine(dir, "account.json"), $$"""
            {"client_id": "{{ClientId}}", "client_secret": "{{ClientSecret}}", "consent": {{(consent ? "true" : "false")}},
             "user": {"name": "Ann", "picture": "https://pictures.example/ann.png"}, "calendars": [{{calendarsJson}}]}
            """);
        var names = new[] { "https_proxy", "PATH", "XDG_CONFIG_HOME", "STUB_CA", "STUB_PID" };
        string printed = RunProcess("bash", new[] { "-c", ". stubs/start \"$0\" \"$1\" && printf '%s\\n' "
            + string.Join(" ", names.Select(n => "\"$" + n + "\"")), Path.Combine(dir, "account.json"), dir }, Root);
        foreach (var (name, value) in names.Zip(printed.Split('\n')))
            env[name] = value;
        env["MONO_IOMAP"] = "all";
        env["TZ"] = "UTC";
        Directory.CreateDirectory(Path.Combine(AppFolder, "tmp"));
        Directory.CreateDirectory(Path.Combine(AppFolder, "log"));
    }

    /// <summary>From now on the browser opens nothing, as when the user closes it before signing in.</summary>
    public void CloseBrowser() {
        File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\n");
        File.SetUnixFileMode(Path.Combine(dir, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        env["PATH"] = dir + ":" + env["PATH"];
    }

    public static string Calendar(string id, string summary, params string[] events) =>
        $$"""{"id": "{{id}}", "summary": "{{summary}}", "events": [{{string.Join(",", events)}}]}""";

    /// <summary>
    /// A one-day all-day event organized by the primary calendar's owner. The given fields come
    /// last, and the server's JSON reader keeps the last of a repeated key, so they can replace those.
    /// </summary>
    public static string Event(string id, string fields) =>
        $$"""{"id": "{{id}}", "iCalUID": "{{id}}@test", "status": "confirmed", "organizer": {"email": "{{Primary}}", "self": true},""" +
        $$""" "start": {"date": "2026-12-24"}, "end": {"date": "2026-12-25"}, {{fields}}}""";

    public static string Timed(string summary, string start, string end) =>
        $$"""  "summary": "{{summary}}", "start": {"dateTime": "{{start}}"}, "end": {"dateTime": "{{end}}"}""";

    public string[] Run(params string[] args) {
        string Encode(string value) => new string(Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).Reverse().ToArray());
        string printed = RunProcess("mono", args.Append(Encode(ClientId)).Append(Encode(ClientSecret)).Prepend(Exe), Root, env);
        return printed.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Runs add_account and returns the fields of its decoded line.</summary>
    public string[] AddAccount() =>
        Run("add_account").Select(line => Decode(line)).SingleOrDefault()?.Split(';');

    public string[] SyncEvents() => Run("sync_events", AddAccount()[3]);

    public static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

    /// <summary>Every value of the key in one printed record, in order.</summary>
    public static string[] Values(string record, string key) =>
        Regex.Matches(record, "\"" + key + "\": \"([^\"]*)\"").Select(m => m.Groups[1].Value).ToArray();

    /// <summary>The printed record of the event with that id, with its summary decoded.</summary>
    public static (string Record, string Summary) Record(string[] records, string id) {
        string record = records.Single(r => Values(r, "id").SequenceEqual(new[] { id }));
        return (record, Decode(Values(record, "summary")[0]));
    }

    static string RunProcess(string file, IEnumerable<string> args, string workDir, Dictionary<string, string> env = null) {
        var start = new ProcessStartInfo(file) { WorkingDirectory = workDir, RedirectStandardOutput = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in env ?? new()) start.Environment[name] = value;
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(120_000)) process.Kill(true);
        return output.Result;
    }

    static string FindRoot(string from) =>
        File.Exists(Path.Combine(from, "stubs/start")) ? from : FindRoot(Path.GetDirectoryName(from.TrimEnd('/')));

    public void Dispose() {
        if (env.TryGetValue("STUB_PID", out var pid)) Process.GetProcessById(int.Parse(pid)).Kill();
        Directory.Delete(dir, true);
    }
}
