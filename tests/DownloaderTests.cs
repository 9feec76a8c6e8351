/*
 * Runs the downloader against a local HTTP Site: each test puts lists, files or zips in the site
 * folder, starts an update or download, pumps the game until the shared log ends in complete or
 * fail, and then checks the data folder and the site's requests. The constructor sets the config
 * and UpdateMode before creating the downloader, and Dispose turns UpdateMode off and stops the
 * site, so each test starts from the same settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using LuaFramework;
using UnityEngine;
using Xunit;

public class DownloaderTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the Site has already set
    /// AppConst.DownloadHost and WEB_MIRROR when Game.Downloader is called.
    /// </summary>
    readonly Site site = new Site();
    readonly List<string> log = new List<string>();
    readonly AppUpdateAndDownloader downloader;

    public DownloaderTests()
    {
        AppConst.SetConfig("{\"wrapVersion\": 1}");
        AppConst.UpdateMode = true;
        downloader = Game.Downloader(log);
    }

    public void Dispose()
    {
        AppConst.UpdateMode = false;
        site.Dispose();
    }

    static string Data(string path)
    {
        return Path.Combine(Application.persistentDataPath, path);
    }

    /// <summary>
    /// Starts an operation and pumps the game until a log line begins with complete or fail; the
    /// log is cleared first because a terminal line left by an earlier call would end the wait at
    /// once.
    /// </summary>
    void Run(Action call)
    {
        log.Clear();
        call();
        Game.RunUntil(() => log.Exists((string line) => line.StartsWith("complete") || line.StartsWith("fail")));
    }

    /// <summary>
    /// Zips a fresh folder into the site at path, where each entry holds its own relative path as
    /// text, e.g. entry story/s.lua contains story/s.lua.
    /// </summary>
    void Zip(string path, params string[] files)
    {
        var from = Game.NewFolder();
        foreach (var file in files)
        {
            Game.Write(from, file, file);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(site.folder + "/" + path));
        ZipFile.CreateFromDirectory(from, site.folder + "/" + path);
    }

    [Fact]
    public void UpdateGameDownloadsWhatChangedThenFindsNoUpdate()
    {
        site.App("mainapp", 1, Site.Hosting, "a.lua", "b/c.lua");
        // Adds a list entry whose path climbs out with ../; the check on /x below expects that
        // entry never to be requested.
        File.AppendAllText(site.folder + "/storyapp-mainapp-test-1" + Site.Hosting + "mainapp.txt", "../x|" + Site.Md5("x") + "\n");

        Run(() => downloader.UpdateGame("mainapp", 1));
        Assert.Equal("complete mainapp", log[log.Count - 1]);
        Assert.Equal("b/c.lua", File.ReadAllText(Data("b/c.lua")));
        Assert.False(File.Exists(Data("b/c.lua_")));
        Assert.Contains("a.lua|" + Site.Md5("a.lua"), File.ReadAllText(Data("mainapp.txt")));
        Assert.False(site.Requested("/x"));

        // Nothing changed since the first run, so this run expects exactly no update followed by
        // complete.
        Run(() => downloader.UpdateGame("mainapp", 1));
        Assert.Equal(new[] { "no update", "complete mainapp" }, log);

        AppConst.UpdateMode = false;
        Run(() => downloader.UpdateGame("mainapp", 1));
        Assert.Equal(new[] { "complete mainapp" }, log);
    }

    [Fact]
    public void StoryAppIsDownloadedAndUnpackedInUpdateModeOnly()
    {
        site.App("story", 3, Site.Hosting);
        Zip("3" + Site.Hosting + "story.zip", "story.txt", "story/s.lua");

        Run(() => downloader.DownloadSonApp("story", 3));
        Assert.Equal("complete story", log[log.Count - 1]);
        Assert.True(downloader.IsAppIsInstalled("story"));
        Assert.Equal("story/s.lua", File.ReadAllText(Data("story/s.lua")));

        AppConst.UpdateMode = false;
        Run(() => downloader.DownloadSonApp("story", 3));
        Assert.Equal(new[] { "fail story" }, log);
    }

    [Fact]
    public void DownloadAFileMovesItInPlaceFromItsTempFile()
    {
        // The file exists on the site only under 4 plus the Hosting suffix while the call names
        // 4/dir/f.bin, so the content check expects the server suffix to be added after the first
        // path segment.
        Game.Write(site.folder, "4" + Site.Hosting + "dir/f.bin", "content");
        var done = false;
        var progress = 0f;

        downloader.DownloadAFile("mainapp", "4/dir/f.bin", "local/f.bin", (float p) => progress = p, () => done = true);
        Game.RunUntil(() => done);
        Assert.Equal("content", File.ReadAllText(Data("local/f.bin")));
        Assert.False(File.Exists(Data("local/f.bin_")));
        Assert.Equal(1f, progress);
    }

    [Fact]
    public void DeleteAppRemovesItsListFoldersAndZips()
    {
        foreach (var path in new[] { "story.txt", "story/a", "storyraw/b", "story.zip", "storylua.zip", "storyraw.zip" })
        {
            Game.Write(Application.persistentDataPath, path, path);
        }

        // The name is given capitalised while the entries are lower case, and every entry, folders
        // included, is expected to go.
        downloader.DeleteApp("Story");
        Assert.False(downloader.IsAppIsInstalled("story"));
        Assert.Empty(Directory.GetFileSystemEntries(Application.persistentDataPath));
    }

    /// <summary>
    /// With one server up that one is used; with test_cloudflare set, CloudFlare wins over Hosting;
    /// in the zh-CN culture AliYun wins over Hosting; with none up the update fails.
    /// </summary>
    [Theory]
    [InlineData(false, false, Site.Hosting, Site.Hosting)]
    [InlineData(false, false, Site.CloudFlare, Site.CloudFlare)]
    [InlineData(false, true, Site.Hosting + " " + Site.CloudFlare, Site.CloudFlare)]
    [InlineData(true, false, Site.Hosting + " " + Site.AliYun, Site.AliYun)]
    [InlineData(false, false, "", null)]
    public void ServerIsChosenBySettingRegionAndWhatAnswers(bool inCN, bool testCloudFlare, string serversUp, string expected)
    {
        AppConst.SetConfig("{\"wrapVersion\": 1, \"test_cloudflare\": " + (testCloudFlare ? "true" : "false") + "}");
        foreach (var server in serversUp.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            site.App("mainapp", 1, server, "f.lua");
        }

        var culture = CultureInfo.CurrentCulture;
        // The culture is restored in finally so later tests run under their own culture.
        CultureInfo.CurrentCulture = new CultureInfo(inCN ? "zh-CN" : "en-US");
        try
        {
            Run(() => downloader.UpdateGame("mainapp", 1));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        if (expected == null)
            Assert.Equal(new[] { "fail mainapp" }, log);
        else
            Assert.True(site.Requested("/1" + expected + "f.lua"));
    }

    [Fact]
    public void AFailedFileIsRetriedOnceThenFails()
    {
        site.App("mainapp", 1, Site.Hosting, "f.lua");
        // The list still names f.lua but the file is gone, so each attempt gets a 404; two
        // requests for the list show the update was tried twice before failing.
        File.Delete(site.folder + "/1" + Site.Hosting + "f.lua");

        Run(() => downloader.UpdateGame("mainapp", 1));
        Assert.Equal(new[] { "fail mainapp" }, log);
        Assert.Equal(2, site.requests.FindAll((string path) => path.EndsWith("/mainapp.txt")).Count);
    }

    [Fact]
    public void AnUnchangedZipIsNotFetchedAgain()
    {
        // The check file holds the MD5 of the local p.zip content, so the zip is expected to be
        // judged unchanged and only the check file requested.
        Game.Write(site.folder, "5" + Site.Hosting + "p.zip.txt", Site.Md5("zip") + "|3");
        Game.Write(Application.persistentDataPath, "p.zip", "zip");
        var done = false;

        downloader.DownloadAFile("mainapp", "5/p.zip", "p.zip", null, () => done = true, null, true);
        Game.RunUntil(() => done);
        Assert.True(site.Requested("/5" + Site.Hosting + "p.zip.txt"));
        Assert.False(site.Requested("/5" + Site.Hosting + "p.zip"));
    }

    [Fact]
    public void MainappWithMoreThanTwentyChangesIsUnpackedFromUpdateZip()
    {
        var files = new string[21];
        for (var i = 0; i < files.Length; i++)
        {
            files[i] = "lua/f" + i + ".lua";
        }

        site.App("mainapp", 1, Site.Hosting, files);
        // With the loose files removed, update.zip is the only source, so reading f20 back shows
        // the 21 changes came from it, and the zip must be gone afterwards.
        Directory.Delete(site.folder + "/1" + Site.Hosting + "lua", true);
        Zip("1" + Site.Hosting + "update.zip", files);

        Run(() => downloader.UpdateGame("mainapp", 1));
        Assert.Equal("complete mainapp", log[log.Count - 1]);
        Assert.Equal("lua/f20.lua", File.ReadAllText(Data("lua/f20.lua")));
        Assert.False(File.Exists(Data("update.zip")));
    }
}
