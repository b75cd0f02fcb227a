/*
 * Checks that CommonInfo's values match the store that Installation.Create(0) writes, and that the
 * reboot settings follow CustomMessages.xml when that file is rewritten.
 */
using System.IO;
using Xunit;

namespace Deployment.Tests
{
    public class CommonInfoTests
    {
        [Fact]
        public void SettingsComeFromTheStoreAndTheRebootMessageIsReread()
        {
            Installation.Create(0);

            // The expected paths are relative, so they resolve against the test's working
            // directory.
            Assert.Equal(@"Data\Policies", CommonInfo.PoliciesFolderPath);
            Assert.Equal(@".\Agent", CommonInfo.AgentFolderPath);
            Assert.Equal("1033", CommonInfo.LanguageId);
            Assert.Equal(4, CommonInfo.CurrentVersion);
            Assert.Equal(120, CommonInfo.CurrentBuild);

            // With show="0", the test expects no forced reboot and the element's text as the
            // reboot message.
            File.WriteAllText(Path.Combine("Data", "CustomMessages.xml"),
                "<CustomMessages><RebootMessage show=\"0\">Later</RebootMessage></CustomMessages>");
            Assert.False(CommonInfo.RebootAfterInstall);
            Assert.Equal("Later", CommonInfo.RebootMessage);

            // Unreadable messages keep the last values.
            File.Delete(Path.Combine("Data", "CustomMessages.xml"));
            Assert.False(CommonInfo.RebootAfterInstall);
            Assert.Equal("Later", CommonInfo.RebootMessage);
        }
    }
}
