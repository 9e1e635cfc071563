/*
 * Tests for the static ffmpeg wrapper: locating a valid ffmpeg, reading a recording's duration and
 * peak volume, cutting it into clips with format and gain options, and the error codes it raises.
 * The ffmpeg folder and temp work directory are static settings shared across calls, so every test
 * sets them before doing anything else. The recordings come from Audio.Tone and are expected to
 * peak at -6 dB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;

namespace TaldeNo.Tests
{
    public class UseFFMPEGTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own fresh folder.
        /// </summary>
        readonly string Folder = Audio.NewFolder();

        [Fact]
        public void FindsAValidFfmpegOnlyInAFolderThatHoldsIt()
        {
            UseFFMPEG.SetffMpegFolderPath(Audio.StubsFolder);
            Assert.True(UseFFMPEG.IsffMpegExistInFolder());
            Assert.True(UseFFMPEG.IsValidffMpeg());

            // The new folder holds no ffmpeg, so both checks must now fail.
            UseFFMPEG.SetffMpegFolderPath(Folder);
            Assert.False(UseFFMPEG.IsffMpegExistInFolder());
            Assert.False(UseFFMPEG.IsValidffMpeg());
        }

        [Fact]
        public void CutsARecordingIntoLevelledClipsInTheTempFolder()
        {
            UseFFMPEG.SetffMpegFolderPath(Audio.StubsFolder);
            string recording = Audio.Tone(Folder, 25);
            string temp = Path.Combine(Folder, "clips");
            UseFFMPEG.SetTmpWorkDirectory(temp);

            // The precision argument of 1 compares after rounding to one decimal place.
            Assert.Equal(25, UseFFMPEG.GetAudioDuration(recording), 1);
            Assert.Equal(-6, UseFFMPEG.GetMaxVolume(recording), 0);

            List<string> clips = UseFFMPEG.CutAudioToAudios(null, recording, 10, UseFFMPEG.Outputwav,
                UseFFMPEG.AutoAdjustVolume, UseFFMPEG.BitResolution16, UseFFMPEG.Channel1, UseFFMPEG.SampleRate16000);

            // 25 seconds cut into clips of at most 10 seconds gives 10 + 10 + 5, so three clips,
            // all written to the temp folder.
            Assert.Equal(3, clips.Count);
            Assert.Equal(3, Directory.GetFiles(temp).Length);
            double total = 0;
            foreach (string clip in clips)
            {
                byte[] wav = File.ReadAllBytes(clip);
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
                // In a standard WAV header, offset 22 holds the channel count, 24 the sample rate
                // and 34 the bits per sample.
                Assert.Equal(1, BitConverter.ToInt16(wav, 22));
                Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
                Assert.Equal(16, BitConverter.ToInt16(wav, 34));
                // The automatic gain lifts the -6 dB peak to full scale.
                Assert.Equal(0, UseFFMPEG.GetMaxVolume(clip), 0);
                total += UseFFMPEG.GetAudioDuration(clip);
            }
            // The clip durations add back up to the whole recording, so no audio is lost or
            // doubled at the cuts.
            Assert.Equal(25, total, 1);
        }

        [Fact]
        public void ReadsAndWritesFfmpegsDecimalPointsUnderACommaLocale()
        {
            UseFFMPEG.SetffMpegFolderPath(Audio.StubsFolder);
            UseFFMPEG.SetTmpWorkDirectory(Folder);
            string recording = Audio.Tone(Folder, 4.5);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German formatting uses a comma as the decimal separator, which breaks any parsing or
            // formatting of ffmpeg values that relies on the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(4.5, UseFFMPEG.GetAudioDuration(recording), 1);
                Assert.Equal(-6, UseFFMPEG.GetMaxVolume(recording), 0);

                // A gain of 1.5 lifts the -6 dB peak by 3.5 dB.
                string clip = Assert.Single(UseFFMPEG.CutAudioToAudios(null, recording, 10, UseFFMPEG.Outputwav, 1.5));
                Assert.Equal(-2.5, UseFFMPEG.GetMaxVolume(clip), 0);
            }
            finally
            {
                // Restores the culture so later tests on this thread are unaffected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RefusesABadClipLengthAFileThatIsNotAudioAndAMissingFfmpeg()
        {
            UseFFMPEG.SetffMpegFolderPath(Audio.StubsFolder);
            UseFFMPEG.SetTmpWorkDirectory(Folder);
            string text = Path.Combine(Folder, "notes.wav");
            File.WriteAllText(text, "this is not audio");

            // A maximum of 0 seconds is rejected even for valid audio.
            Assert.Equal(SollanoErrorCode.AudioConvert_MaxSecondsError, CutError(Audio.Tone(Folder, 2), 0));
            // The file has a .wav name but text content, so the check looks at the content and not
            // the extension.
            Assert.Equal(SollanoErrorCode.AudioConvert_InvalidAudioFile, CutError(text, 10));
            UseFFMPEG.SetffMpegFolderPath(Path.Combine(Folder, "empty"));
            // The same text file now yields FFMpegNotExist, so the missing ffmpeg is reported
            // before the file is checked.
            Assert.Equal(SollanoErrorCode.FFMpegNotExist, CutError(text, 10));
        }

        static SollanoErrorCode CutError(string recording, int maxSeconds)
        {
            return Assert.Throws<EvdaNia>(() => UseFFMPEG.CutAudioToAudios(null, recording, maxSeconds, UseFFMPEG.Outputwav)).ErrorCode;
        }
    }
}
