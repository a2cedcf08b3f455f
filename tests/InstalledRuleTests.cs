/*
 * Checks which user profiles make IsQuickLaunchInstalled report true. The test points it at a
 * temporary profiles root through PROFILES_DIRECTORY, then builds fake profiles under that root.
 * The Public and Default User profiles and a profile without the shortcut must not count, a normal
 * profile with the shortcut must count, and a missing root gives false.
 */
using System;
using System.IO;
using Xunit;

namespace ZENVEVAN.QuickLaunch.StubInstaller.Tests
{
    public class InstalledRuleTests
    {
        [Fact]
        public void OnlyARealUserProfileWithTheAppCountsAsInstalled()
        {
            string profiles = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var service = new QuickLaunchDesktopLinkService();
            try
            {
                // The variable is process-wide, so the finally block clears it and deletes the
                // folder.
                Environment.SetEnvironmentVariable("PROFILES_DIRECTORY", profiles);
                InstallApp(profiles, "Public");
                InstallApp(profiles, "Default User");
                Directory.CreateDirectory(Path.Combine(profiles, "bob"));
                // Public and Default User hold the shortcut and bob holds none, so all three
                // together must still give false.
                Assert.False(service.IsQuickLaunchInstalled());

                InstallApp(profiles, "alice");
                Assert.True(service.IsQuickLaunchInstalled());

                Environment.SetEnvironmentVariable("PROFILES_DIRECTORY", Path.Combine(profiles, "missing"));
                // A root that does not exist must give false rather than throw.
                Assert.False(service.IsQuickLaunchInstalled());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PROFILES_DIRECTORY", null);
                Directory.Delete(profiles, true);
            }
        }

        private static void InstallApp(string profiles, string user)
        {
            string programs = Path.Combine(profiles, user, "AppData", "Roaming", "Microsoft", "Windows",
                "Start Menu", "Programs", "QuickLaunch");
            Directory.CreateDirectory(programs);
            // The shortcut is written empty, so the check passes on the file existing and not on
            // its content.
            File.WriteAllText(Path.Combine(programs, "QuickLaunch.appref-ms"), string.Empty);
        }
    }
}
