using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Folders, configuration and PBX data for the tests.
/// </summary>
public static class TestSetup
{
    public static readonly string RepoRoot = FindRepoRoot();

    private static string FindRepoRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "start")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        }
        return dir;
    }

    /// <summary>
    /// A new folder with a copy of the sample PBX data (pbx.xml) and a pictures folder.
    /// </summary>
    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dctest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "pictures"));
        File.Copy(Path.Combine(RepoRoot, "stubs", "pbx.xml"), Path.Combine(dir, "pbx.xml"));
        File.WriteAllText(Path.Combine(dir, "pictures", "anna-meier.png"), "");
        File.WriteAllText(Path.Combine(dir, "pictures", "administrator.png"), "");
        return dir;
    }

    /// <summary>
    /// Writes dir/datacollector.config with Config.Write: one admin login per PBX data file.
    /// </summary>
    public static string WriteConfig(string dir, params string[] pbxFiles)
    {
        Config config = new Config();
        config.Settings.General.Rows.Add(5, Path.Combine(dir, "pictures"), true, 300, true, true, false, true);
        for (int i = 0; i < pbxFiles.Length; i++)
        {
            config.Settings.Logins.Rows.Add("PBX " + i, "admin", "secret", Path.Combine(dir, pbxFiles[i]), "20" + i, i == 0);
        }
        config.Settings.Filters.Rows.Add(" [extern]");
        config.Settings.Exclusions.Rows.Add("Test#");
        config.Settings.Exclusions.Rows.Add("Fax Server");
        string path = Path.Combine(dir, "datacollector.config");
        Assert.True(config.Write(path));
        return path;
    }

    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }
}
