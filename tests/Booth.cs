/*
 * Gives each test a fresh temporary folder, points the app's data folder and the FIREBASE_DIR
 * variable into it, starts the app with the given switches and replays text commands through
 * App.Execute. Tests run one at a time because the app and the UI are reached through static
 * instances and an environment variable shared by the whole process. Dispose resets the engine and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using Player;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A start of the app in its own data and Firebase folders, driven by the start's commands.</summary>
public sealed class Booth : IDisposable {
    public static readonly string[] Take = { "click Start", "click Next", "click Next", "click Next", "click Record", "wait 25" };
    public static readonly string[] Form = { "click Next", "click Next", "type Name Ana", "click Next", "click Feminino", "type Age 34", "click Next", "click Lisboa", "click Next", "type Email ana@example.com" };
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "booth-" + Guid.NewGuid().ToString("N"));
    App app;

    public Booth() {
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("FIREBASE_DIR", Firebase);
    }

    public string Data => Path.Combine(Folder, "data");
    public string Firebase => Path.Combine(Folder, "firebase");
    public static AppManager App => AppManager.instance;
    public static UIManager UI => UIManager.instance;

    public Booth Start(params string[] args) {
        // The --data switch is appended after the caller's arguments, so every Start on one Booth
        // shares the same data folder; a second Start sees the files the first run left.
        app = Player.App.Start(args.Concat(new[] { "--data", Data }).ToArray());
        return this;
    }

    /// <summary>Carries out the commands in order and returns the last screen.</summary>
    public string Do(params string[] commands) {
        string screen = null;
        foreach (var command in commands)
            screen = app.Execute(command);
        return screen;
    }

    public void Seed(string file, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    public string Database => File.ReadAllText(Path.Combine(Firebase, "database.json"));

    public void Dispose() {
        Engine.Reset();
        Directory.Delete(Folder, true);
    }
}
