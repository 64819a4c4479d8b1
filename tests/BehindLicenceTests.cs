using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The workers created as DataCollector.Initializer creates them, on DataCollector.ms_Config read from a
/// test config, against the stand-in PBX: the jobs behind the licence check.
/// </summary>
public class WorkerFixture
{
    public string Dir;
    public DataWorker Worker;
    public PBXPhonebookWorker Phonebook;
    public PBXPhonebookWorker EditedPhonebook;
    public UserData Anna;

    public WorkerFixture()
    {
        Dir = TestSetup.NewDir();
        File.Copy(Path.Combine(Dir, "pbx.xml"), Path.Combine(Dir, "pbx-edit.xml"));
        DataCollector.ms_Config = new Config();
        Assert.True(DataCollector.ms_Config.Read(TestSetup.WriteConfig(Dir, "pbx.xml", "pbx-edit.xml")));

        new PictureWorker(DataCollector.ms_Config.Settings.General[0].PicturePath, DataCollector.ms_Config.Settings.General[0].PicturesReloadTime);
        TestSetup.WaitFor(() => DataCollector.ms_lUserPictures.Count == 2);
        Worker = new DataWorker(0);
        Phonebook = new PBXPhonebookWorker(0);
        EditedPhonebook = new PBXPhonebookWorker(1);
        TestSetup.WaitFor(() => Worker.State == DataWorker.ServiceState.Running && Phonebook.isReady && EditedPhonebook.isReady);
        Anna = Worker.Login("anna.meier", "anna123", "nonce");
    }
}

public class BehindLicenceTests : IClassFixture<WorkerFixture>
{
    private WorkerFixture m_Fixture;

    public BehindLicenceTests(WorkerFixture fixture)
    {
        m_Fixture = fixture;
    }

    private string[] Forwardings(string userId)
    {
        return m_Fixture.Worker.GetForwardings(userId).Select(f => f.Id + " " + f.Number + " " + f.WaitTime + " " + f.Selected + " " + f.Enabled).ToArray();
    }

    /// <summary>
    /// Sets a forwarding of the admin and reads them back: the other two stay as they were.
    /// </summary>
    private string SetForwarding(ForwardingEntry entry)
    {
        string[] before = Forwardings("1");
        Assert.True(m_Fixture.Worker.SetForwarding("1", entry));
        string[] after = Forwardings("1");
        for (int i = 0; i < 3; i++)
        {
            if (i != (int)entry.Id)
            {
                Assert.Equal(before[i], after[i]);
            }
        }
        return after[(int)entry.Id];
    }

    private static int Unix(string utc)
    {
        return Common.GetUnixTimestamp(DateTime.Parse(utc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal));
    }

    [Fact]
    public void GetCurrentUserData_HoldsNumbersGroupsAndPrefixesButNoLicence()
    {
        UserData anna = m_Fixture.Anna;
        Assert.Equal("2 anna.meier 49 231 0 00 0 False", anna.UserId + " " + anna.Username + " " + anna.CountryCode + " " + anna.AreaCode + " " + anna.Plap + " " + anna.IntPrefix + " " + anna.LongDistPrefix + " " + anna.IsMobilityUser);
        Assert.Equal("201 +49231555201", anna.UserNumbers.Single().InternalNumber + " " + string.Join(" ", anna.UserNumbers.Single().PublicNumbers));
        Assert.Equal("Sales 250 +49231555250", anna.GroupNumbers.Single().Name + " " + anna.GroupNumbers.Single().InternalNumber + " " + string.Join(" ", anna.GroupNumbers.Single().PublicNumbers));
    }

    [Fact]
    public void GetForwardings_ReadsNumbersVoicemailAndUnsetValues()
    {
        Assert.Equal(new[] { "Busy 202 -1 1 True", "NoReply  20 0 False", "Unconditional  -1 0 False" }, Forwardings("2"));
    }

    [Fact]
    public void SetBusyFwd_TurnsEightZerosIntoPlus()
    {
        Assert.Equal("Busy +491701234 -1 1 True", SetForwarding(new ForwardingEntry(ForwardingEntry.Type.Busy, "00000000491701234", 0, true)));
    }

    [Fact]
    public void SetNoReplyFwd_SetsNumberAndWaitTime()
    {
        Assert.Equal("NoReply 205 30 1 True", SetForwarding(new ForwardingEntry(ForwardingEntry.Type.NoReply, "205", 30, 0, true)));
    }

    [Fact]
    public void SetUnconditionalFwd_ToVoicemail()
    {
        Assert.Equal("Unconditional  -1 0 True", SetForwarding(new ForwardingEntry(ForwardingEntry.Type.Unconditional, "voicemail", 0, true)));
    }

    [Fact]
    public void GetPersonalPhonebook_ListsTheUsersEntries()
    {
        Assert.Equal(new[] { "1 False Dr. Berg 0231778899", "2 True Private 0231112233" },
            m_Fixture.Worker.GetPersonalPhonebook("2").Select(e => e.Id + " " + e.Hide + " " + e.Name + " " + e.Num));
    }

    [Fact]
    public void GetCallerList_NewerUnviewedCallsFilteredAndCanonical()
    {
        CallerList all = m_Fixture.Worker.GetCallerList("2", "0", m_Fixture.Anna);
        Assert.Equal(Unix("2026-12-01T14:00:00Z"), all.Timestamp);
        Assert.Equal(new[] { "bob@voip.example", "+4989123456", "200", "112", "+49231555777", "+49231555123", "+49301234567", "+4930123456" }, all.Data.Select(c => c.Num));
        Assert.Equal(1, all.Data.Single(c => c.Name == "Bakery").Viewed);
        Assert.Equal("Paul Partner 1 2", all.Data.Last().Name + " " + all.Data.Last().State + " " + all.Data.Last().Callback);

        CallerList newer = m_Fixture.Worker.GetCallerList("2", Unix("2026-12-01T12:30:00Z").ToString(), m_Fixture.Anna);
        Assert.Equal(new[] { "Bob", "Munich" }, newer.Data.Select(c => c.Name));
    }

    [Fact]
    public void GetRedialList_NewerEntriesUnfilteredAndCanonical()
    {
        RedialList all = m_Fixture.Worker.GetRedialList("2", "0", m_Fixture.Anna);
        Assert.Equal(Unix("2026-12-02T10:00:00Z"), all.Timestamp);
        Assert.Equal(new[] { "3 Berlin Office +49301234567", "2 Bakery +49231555123", "1 Paul Partner [extern] +4930123456" }, all.Data.Select(r => r.Id + " " + r.Name + " " + r.Num));

        RedialList none = m_Fixture.Worker.GetRedialList("2", all.Timestamp.ToString(), m_Fixture.Anna);
        Assert.Empty(none.Data);
        Assert.Equal(all.Timestamp, none.Timestamp);
    }

    [Fact]
    public void ClearCallerList_EmptiesIt()
    {
        Assert.Single(m_Fixture.Worker.GetCallerList("5", "0", m_Fixture.Anna).Data);
        Assert.True(m_Fixture.Worker.ClearCallerList("5"));
        Assert.Empty(m_Fixture.Worker.GetCallerList("5", "0", m_Fixture.Anna).Data);
    }

    [Fact]
    public void ClearRedialList_EmptiesIt()
    {
        Assert.Single(m_Fixture.Worker.GetRedialList("5", "0", m_Fixture.Anna).Data);
        Assert.True(m_Fixture.Worker.ClearRedialList("5"));
        Assert.Empty(m_Fixture.Worker.GetRedialList("5", "0", m_Fixture.Anna).Data);
    }

    [Fact]
    public void PBXPhonebook_WithoutHiddenExcludedOrNumberlessEntries()
    {
        PBXPhonebook phonebook = m_Fixture.Phonebook.Phonebook;
        Assert.Equal(new[] { "Administrator", "Anna Meier", "Bernd Locked", "Chris+Tablet", "Pizza Service", "Sales" }, phonebook.Data.Select(e => e.Name));

        PBXPhonebookEntry anna = phonebook.Data[1];
        Assert.Equal("201 | +49231555201 +491701234567 | 0 1", string.Join(" ", anna.INum) + " | " + string.Join(" ", anna.PNum) + " | " + anna.StateId + " " + anna.Type);
        Assert.Equal(DataCollector.ms_lUserPictures.IndexOf("anna-meier"), anna.PictureId);
        Assert.Equal("205 3", string.Join(" ", phonebook.Data[3].INum) + " " + phonebook.Data[3].StateId);
        Assert.Equal("+492319876543 0", string.Join(" ", phonebook.Data[4].PNum) + " " + phonebook.Data[4].Type);

        Assert.True(phonebook.Checksum > 0);
        Assert.Equal(phonebook.Checksum, m_Fixture.Phonebook.States.Checksum);
        Assert.Equal(phonebook.Data.Count, m_Fixture.Phonebook.States.States.Count);

        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PBXPhonebook));
        MemoryStream json = new MemoryStream();
        serializer.WriteObject(json, phonebook);
        json.Position = 0;
        PBXPhonebook read = (PBXPhonebook)serializer.ReadObject(json);
        Assert.Equal("201 | +49231555201 +491701234567", string.Join(" ", read.Data[1].INum) + " | " + string.Join(" ", read.Data[1].PNum));
    }

    [Fact]
    public void PBXPhonebook_EditOfTheDataFileReachesItOnReload()
    {
        long checksum = m_Fixture.EditedPhonebook.States.Checksum;
        string file = Path.Combine(m_Fixture.Dir, "pbx-edit.xml");
        string data = File.ReadAllText(file)
            .Replace("state=\"eInCall\"", "state=\"eDoNotDisturb\"")
            .Replace("<external ref=\"1023\" number=\"+491701234567\" />", "")
            .Replace("<group ", "<user id=\"7\" ref=\"107\" name=\"Eva New\" login=\"eva\" password=\"eva\" state=\"eOpen\"><internal ref=\"1071\" number=\"207\" /></user><group ");
        File.WriteAllText(file + ".new", data);
        File.Copy(file + ".new", file, true);

        TestSetup.WaitFor(() => m_Fixture.EditedPhonebook.States.Checksum != checksum);
        PBXPhonebook phonebook = m_Fixture.EditedPhonebook.Phonebook;
        Assert.Equal("207 1", string.Join(" ", phonebook.Data.Single(e => e.Name == "Eva New").INum) + " " + phonebook.Data.Single(e => e.Name == "Eva New").StateId);
        Assert.Equal("+49231555201 3", string.Join(" ", phonebook.Data[1].PNum) + " " + phonebook.Data[1].StateId);
    }

    [Fact]
    public void PBXPhonebook_AFailedFirstBuildIsRetriedOnReload()
    {
        string file = Path.Combine(m_Fixture.Dir, "pbx-retry.xml");
        string data = File.ReadAllText(Path.Combine(m_Fixture.Dir, "pbx.xml"));
        File.WriteAllText(file, data.Replace("name=\"Dora Nonumber\" ", ""));
        DataCollector.ms_Config.Settings.Logins.Rows.Add("PBX retry", "admin", "secret", file, "209", false);
        StringWriter trace = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(trace);
        Trace.Listeners.Add(listener);
        try
        {
            PBXPhonebookWorker worker = new PBXPhonebookWorker(DataCollector.ms_Config.Settings.Logins.Rows.Count - 1);
            TestSetup.WaitFor(() => Regex.Matches(trace.ToString(), "PBXPhonebook building failed!").Count == 2);
            File.WriteAllText(file + ".new", data);
            File.Copy(file + ".new", file, true);
            TestSetup.WaitFor(() => worker.isReady);
            Assert.Equal(m_Fixture.Phonebook.Phonebook.Data.Select(e => e.Name), worker.Phonebook.Data.Select(e => e.Name));
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
    }

    [Fact]
    public void GetPictureList_NamesOfThePictureFiles()
    {
        Assert.Equal(new[] { "administrator", "anna-meier" }, DataCollector.ms_lUserPictures.OrderBy(p => p));
    }

    [Fact]
    public void Config_WriteThenReadGivesTheCredentialsBackAndACorruptFileIsRefused()
    {
        string dir = TestSetup.NewDir();
        string path = TestSetup.WriteConfig(dir, "pbx.xml");
        Assert.DoesNotContain("secret", File.ReadAllText(path));

        Config config = new Config();
        Assert.True(config.Read(path));
        Assert.Equal("admin secret 200", config.Settings.Logins[0].Username + " " + config.Settings.Logins[0].Password + " " + config.IpPbxServerList[0].MemNumber);
        Assert.False(config.Write(Path.Combine(dir, "missing", "datacollector.config")));
        Assert.Equal("admin secret", config.Settings.Logins[0].Username + " " + config.Settings.Logins[0].Password);

        File.WriteAllText(path, File.ReadAllText(path).Replace("<Password>", "<Password>#"));
        Assert.False(new Config().Read(path));
    }
}

public class StartupTests
{
    [Fact]
    public void InitializerStartsTheWorkersAndCloseStopsThem()
    {
        string dir = TestSetup.NewDir();
        TestSetup.WriteConfig(dir, "pbx.xml");
        StringWriter trace = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(trace);
        Trace.Listeners.Add(listener);
        string currentDirectory = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = dir;
            DataCollector.Initializer();
            TestSetup.WaitFor(() => trace.ToString().Contains("DataWorker Init complete") && trace.ToString().Contains("Checksum generated"));
            Assert.Contains("Init completed", trace.ToString());
            DataCollector.Close();
            Assert.Contains("DataCollector stopped!", trace.ToString());
        }
        finally
        {
            Environment.CurrentDirectory = currentDirectory;
            Trace.Listeners.Remove(listener);
        }
    }
}
