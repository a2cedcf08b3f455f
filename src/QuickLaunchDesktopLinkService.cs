/*
 * Keeps an all-users desktop shortcut to a QuickLaunch install page present only while no user
 * profile holds the installed QuickLaunch application reference. Start creates a timer and also
 * runs CheckCreateInstallLink at once; the check then repeats every five seconds, probing profile
 * folders and writing or deleting the .url file. Ticks and Stop share a lock, so Stop disables the
 * timer only after any running tick finishes and then removes the shortcut. Most failures are
 * logged through NLog and swallowed, so the probe methods return an empty string or false instead
 * of throwing.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using NLog;

namespace ZENVEVAN.QuickLaunch.StubInstaller
{
    public class QuickLaunchDesktopLinkService : IService
    {
        public const string Name = "QuickLaunch Installer";
        /// <summary>
        /// Milliseconds between checks, so 5000 gives one check every five seconds.
        /// </summary>
        private const int TIMEINTERVAL = 5000;

        /// <summary>
        /// File.Exists returns false for an empty path, so this reports false when GetDesktopLink
        /// could not build a path.
        /// </summary>
        public bool DoesDesktopLinkExist()
        {
            return File.Exists(GetDesktopLink());
        }

        
        /// <summary>
        /// Fills path with the root folder of user profiles; size carries the buffer length in and
        /// the needed length out.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetProfilesDirectory(StringBuilder path, ref int size);

        /// <summary>
        /// Returns the shortcut path on the common desktop, for example
        /// C:\Users\Public\Desktop\Install QuickLaunch.url, or an empty string when that folder is
        /// missing or the lookup throws.
        /// </summary>
        public string GetDesktopLink()
        {
            string sDesktopLink = string.Empty;
            try 
            {
               string sDesktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

               if (Directory.Exists(sDesktopFolder))
               {
                   sDesktopLink = Path.Combine(sDesktopFolder, "Install QuickLaunch.url");
               }
            }
            catch(Exception ex ) {
                _Logger.Log(LogLevel.Fatal, ex);
            }

            return sDesktopLink;
        }

        public static string GetIconPath()
        {
            try
            {
                // CodeBase is a file URI, and LocalPath turns it into a disk path so the icon is
                // looked up beside the running assembly.
                Uri uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
                string sDirectory = Path.GetDirectoryName(uri.LocalPath);

                if (!string.IsNullOrEmpty(sDirectory))
                {
                    return Path.Combine(sDirectory, "QuickLaunch.ico");
                }
            }
            catch (Exception ex) {
                _Logger.Log(LogLevel.Error, ex);
            }

            

            // An empty result makes the File.Exists check in CheckCreateInstallLink fail, so no
            // icon lines are written.
            return string.Empty;
        }

        public string GetUserProfileFolder()
        {
            string sUsers = string.Empty;

            try 
            {
                // The buffer size is passed as the capacity the native call may fill.
                StringBuilder path = new StringBuilder(4096);
                int size = path.Capacity;

                if (GetProfilesDirectory(path, ref size))
                {
                    sUsers = path.ToString();
                }
                else {
                    // Fallback climbs two levels above the common desktop, for example
                    // C:\Users\Public\Desktop resolves to C:\Users.
                    sUsers = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\..\..");
                }
            }
            catch (Exception ex) {
                _Logger.Log(LogLevel.Fatal, ex);
            }

            return sUsers;
        }
        public bool IsQuickLaunchInstalled()
        {
            try
            {
                // An empty profile folder path makes DirectoryInfo throw, which the catch turns
                // into false.
                DirectoryInfo root = new DirectoryInfo(GetUserProfileFolder());

                // Shared and template profiles are skipped, so only real user folders count; one
                // match in any of them means installed.
                return root.GetDirectories().Where(
                    d =>
                  d.Name.Equals("All Users", StringComparison.OrdinalIgnoreCase) == false &&
                  d.Name.Equals("Default", StringComparison.OrdinalIgnoreCase) == false &&
                  d.Name.Equals("Default User", StringComparison.OrdinalIgnoreCase) == false &&
                   d.Name.Equals("Default.migrated", StringComparison.OrdinalIgnoreCase) == false &&
                  d.Name.Equals("Public", StringComparison.OrdinalIgnoreCase) == false).
                            ToList().Any(f => File.Exists(string.Format(@"{0}\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\QuickLaunch\QuickLaunch.appref-ms", f.FullName)));
            }

            catch (Exception ex) {
                _Logger.Log(LogLevel.Error, ex);
            }

            return false;
        }

        public void Start()
        {
            // Start must run before Stop, which reads _Timer without a null check.
            _Timer = new Timer();
            _Timer.Elapsed += new ElapsedEventHandler(HandleTick);
            _Timer.Interval = TIMEINTERVAL;
            _Timer.Enabled = true;

            // Runs the first check now instead of waiting a full interval for the first tick.
            CheckCreateInstallLink();

            _Logger.Log(LogLevel.Info, string.Format("{0} Service Started.", Name));
        }

        public void Stop()
        {
            // The timer is disabled under the tick lock, which waits for a running tick, before the
            // shortcut is deleted so a tick does not create it again during shutdown.
            lock (_TickLock)
            {
                _Timer.Enabled = false;
            }
            _Logger.Log(LogLevel.Info, string.Format("{0} Service Stopped.", Name));

            try
            {
                // When the path is empty, DoesDesktopLinkExist is false and nothing is deleted;
                // any deletion error is ignored.
                string sInstallLink = GetDesktopLink();
                if (DoesDesktopLinkExist())
                {
                    File.Delete(sInstallLink);
                }
            }
            catch { }
        }
        /// <summary>
        /// Creates the shortcut when QuickLaunch is absent and no shortcut exists, deletes it when
        /// both are present, and leaves every other combination alone.
        /// </summary>
        private void CheckCreateInstallLink()
        {
            try
            {
                string sInstallLink = GetDesktopLink();
                string sIconPath = GetIconPath();

                //If not installed and desktop link doesn't exist create it
                if (IsQuickLaunchInstalled() == false && DoesDesktopLinkExist() == false)
                {
                    // An empty link path makes this constructor throw, which lands in the catch
                    // and is logged.
                    using (StreamWriter writer = new StreamWriter(sInstallLink))
                    {
                        // Writes the INI-style InternetShortcut format whose URL key points at the
                        // install address.
                        writer.WriteLine("[InternetShortcut]");
                        writer.WriteLine("IDList=");
                        writer.WriteLine("URL={0}", GetQuickLaunchInstallUrl());
                        writer.WriteLine("IDList =");
                        if(File.Exists(sIconPath))
                        {
                            writer.WriteLine("IconFile = {0}", sIconPath);
                            writer.WriteLine("IconIndex = 0");
                        }
                        
                        writer.Flush();
                    }
                }
                else
                {
                    //if Installed and desktop link exist delete it
                    if (IsQuickLaunchInstalled() == true && DoesDesktopLinkExist() == true)
                    {
                        File.Delete(sInstallLink);
                    }
                }
            }
            catch (Exception ex) {
                _Logger.Log(LogLevel.Error, ex);
            }

        }

        /// <summary>
        /// Returns the non-empty QuickLaunchInstallUrl app setting, or the built-in address when
        /// the setting is missing, empty or unreadable.
        /// </summary>
        private string GetQuickLaunchInstallUrl()
        {

            string sInstallUrl = "http://qlinstall.example/Client/";
            try
            {
                string sConfiguredUrl = ConfigurationManager.AppSettings.Get("QuickLaunchInstallUrl");
                if (!string.IsNullOrEmpty(sConfiguredUrl))
                {
                    sInstallUrl = sConfiguredUrl;
                }
            }
            catch (Exception ex) {
                _Logger.Log(LogLevel.Error, ex);
            }


            return sInstallUrl;
        }

        /// <summary>
        /// Elapsed runs on a pool thread; the lock serializes ticks with Stop, and the Enabled
        /// check drops a tick that was waiting while Stop disabled the timer.
        /// </summary>
        private void HandleTick(object sender, ElapsedEventArgs e)
        {
            lock (_TickLock)
            {
                if (_Timer.Enabled)
                {
                    CheckCreateInstallLink();
                }
            }
        }

        private Timer _Timer;
        /// <summary>
        /// Shared by HandleTick and Stop so a shutdown cannot interleave with a running check.
        /// </summary>
        private readonly object _TickLock = new object();
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();
    }
}
