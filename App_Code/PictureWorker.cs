/*
 * Keeps DataCollector.ms_lUserPictures filled with the base names of the .png files in a picture
 * directory, refreshing it on a timer. When LoadPictures is enabled in General[0], the constructor
 * converts the reload time from seconds to milliseconds and starts a one-shot timer that fires
 * after 10 ms. Each run rebuilds the list under a lock and then re-arms the timer with the reload
 * interval. When the feature is off, no timer is created and this class never touches the list.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;


using SWConfigDataSharedLib.Tracing;

using System.Timers;

// Set Log Level
// 0 = Error - Log only critical errors
// 1 = Warning - Log errors and warnings
// 2 = Info - Log Errors, Warnings and Information (Default)
// 3 = Verbose - Log everything to find problems
public class PictureWorker
{
    private static STraceInfo ms_cLog = new STraceInfo(new TraceSwitch("PicWorker", "PictureWorker", "2"), typeof(PictureWorker));

    private string m_Path;
    private int m_ReloadTime;

    public System.Timers.Timer m_PictureWorkerTimer;

    #region Constructors
    public PictureWorker(string picturePath, int reloadTime)
    {
        if (DataCollector.ms_Config.Settings.General[0].LoadPictures)
        {
            m_Path = picturePath;
            m_ReloadTime = reloadTime;

            // Examples: 999999 gives 1000 ms, 600 gives 600000 ms, and 120 or any value below 300
            // gives 300000 ms.
            if (m_ReloadTime == 999999)
                m_ReloadTime = 1000;
            else if (m_ReloadTime >= 300) //300 sec = 5 min the min load time is 5 min
                m_ReloadTime = m_ReloadTime * 1000; // milli seconds
            else
                m_ReloadTime = 300000; // 5 min

            m_PictureWorkerTimer = new System.Timers.Timer(10);
            m_PictureWorkerTimer.Elapsed += LoadPictures;
            // With AutoReset off a run cannot overlap the next one; LoadPictures restarts the
            // timer itself when it finishes.
            m_PictureWorkerTimer.AutoReset = false;
            m_PictureWorkerTimer.Start();

        }
        else
        {
            ms_cLog.TraceWarning("ctor", "No PictureWorker required -> Feature switched off! No user pictures will be loaded!");
        }
    }
    ~PictureWorker()
    {
        ms_cLog.Trace("dtor", "Stopping PictureWorker...");
    }
    #endregion Constructors

    private void LoadPictures(Object sender, ElapsedEventArgs e)
    {
        int filecounter = 0;
        if (Directory.Exists(m_Path))
        {
            try
            {

                DirectoryInfo di = new DirectoryInfo(m_Path);
                FileInfo[] files = di.GetFiles("*.png");
                // Clearing and refilling happen under a lock on the list itself, so code that
                // locks the same list sees either the old or the complete new contents.
                lock (DataCollector.ms_lUserPictures)
                {
                    DataCollector.ms_lUserPictures.Clear();
                    foreach (FileInfo file in files)
                    {
                        // Replace removes every ".png" in the name, e.g. "123.png" gives "123".
                        DataCollector.ms_lUserPictures.Add(file.Name.Replace(".png", ""));
                        ms_cLog.TraceVerbose("Load", file.Name);
                        filecounter++;
                    }
                }
                ms_cLog.TraceInfo("Load", filecounter.ToString() + " user pictures found (Thread closed)");
            }
            catch (Exception ex)
            { ms_cLog.TraceException(ex, true); }
        }
        else
        {
            ms_cLog.TraceError("Load", "User Picture Directory does not exists!");
        }
        // Re-armed after every run, including a missing directory or a caught exception, so
        // loading retries at the reload interval.
        m_PictureWorkerTimer.Interval = m_ReloadTime;
        m_PictureWorkerTimer.Start();
    }

}
