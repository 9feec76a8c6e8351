/*
 * Test helpers that create new temporary folders, write files into them and drive the engine frame
 * by frame. Downloader points the persistent data path at a new folder, destroys the current
 * downloader, takes Instance again and sends its four callbacks into a shared log list. RunUntil
 * then runs frames until a condition holds. Tests run one at a time because they share this static
 * state.
 */
using System;
using System.IO;
using LuaFramework;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Sets the device up as the example does, on new folders, and runs frames.
/// </summary>
static class Game
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void Write(string folder, string path, string text)
    {
        path = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// A fresh downloader on a new data folder, its reports kept in log.
    /// </summary>
    public static AppUpdateAndDownloader Downloader(System.Collections.Generic.List<string> log)
    {
        Application.persistentDataPath = NewFolder();
        UnityEngine.Object.Destroy(AppUpdateAndDownloader.Instance.gameObject);
        var downloader = AppUpdateAndDownloader.Instance;
        downloader.OnProgress = (float progress) => log.Add("progress");
        downloader.OnComplete = (string app) => log.Add("complete " + app);
        downloader.OnFail = (string app) => log.Add("fail " + app);
        downloader.OnNoUpdate = () => log.Add("no update");
        return downloader;
    }

    public static void RunUntil(Func<bool> done, float seconds = 30f)
    {
        var end = Time.realtimeSinceStartup + seconds;
        while (!done())
        {
            // The deadline is checked before each frame, so a condition that never becomes true
            // fails the test after the given seconds of real time instead of looping forever.
            Assert.True(Time.realtimeSinceStartup < end, "no answer in time");
            Engine.RunFrame();
        }
    }
}
