/*
 * Tests that WelsaRexObject empties its temp work folder and that Init starts a trace log named
 * TaldeNo.log under the user's application data folder.
 */
using System;
using System.IO;
using Xunit;

namespace TaldeNo.Tests
{
    public class WelsaRexObjectTests
    {
        [Fact]
        public void ClearWorkingDirectoryFilesEmptiesTheTempFolder()
        {
            string temp = Audio.NewFolder();
            File.WriteAllText(Path.Combine(temp, "0_clip.wav"), "clip");
            File.WriteAllText(Path.Combine(temp, "1_clip.wav"), "clip");
            WelsaRexObject.SetTmpWorkDirectory(temp);

            WelsaRexObject.ClearWorkingDirectoryFiles();

            Assert.Empty(Directory.GetFiles(temp));
        }

        [Fact]
        public void InitWritesTheTraceToTheLogInTheApplicationDataFolder()
        {
            // Deletes logs left by earlier runs so that exactly one log is expected afterwards.
            foreach (string old in Logs())
                File.Delete(old);

            new WelsaRexObject().Init(null, null);
            WelsaRexObject.SetffMpegFolderPath(Audio.StubsFolder);
            // Triggers a version check after Init so that the trace has an entry to write.
            UseFFMPEG.IsValidffMpeg();

            string[] logs = Logs();
            Assert.Single(logs);
            Assert.Contains("Check Version", File.ReadAllText(logs[0]));
        }

        internal static string[] Logs()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Searches every subfolder because the test does not fix where under application data
            // the log lands, and returns no files if that folder does not exist.
            return Directory.Exists(appData) ? Directory.GetFiles(appData, "TaldeNo.log", SearchOption.AllDirectories) : new string[0];
        }
    }
}
