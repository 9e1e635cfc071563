/*
 * Builds each test recording at run time in the caller's folder: speech, a tone or silence, all 16
 * kHz mono wav. It also locates the stubs folder that the library is pointed at for ffmpeg. Each
 * helper waits for its program to exit and fails the test on a nonzero exit code. The assembly
 * attribute stops tests running in parallel, since the converter's keys, addresses and folders are
 * static settings that every test overwrites.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeNo.Tests
{
    /// <summary>
    /// Makes the test recordings at run time with espeak-ng and ffmpeg, and finds stubs/.
    /// </summary>
    static class Audio
    {
        public static readonly string StubsFolder = FindStubs();

        static string FindStubs()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the test binaries' folder to the first ancestor holding
            // stubs/ffmpeg.exe. Past the root, Parent is null and the next test of the loop throws
            // NullReferenceException.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "ffmpeg.exe")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        public static string NewFolder()
        {
            // A new GUID per call keeps each conversion's files and clips apart from other runs.
            string folder = Path.Combine(Path.GetTempPath(), "taldeno-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        const string Text = "The quick brown fox jumps over the lazy dog. She sells sea shells by the sea shore. "
            + "Peter Piper picked a peck of pickled peppers. How much wood would a woodchuck chuck if a woodchuck "
            + "could chuck wood. A stitch in time saves nine. All that glitters is not gold. Every cloud has a "
            + "silver lining. The early bird catches the worm. Actions speak louder than words.";

        /// <summary>Spoken English cut to the given length (up to about 25 seconds), 16 kHz mono.</summary>
        public static string Speech(string folder, double seconds)
        {
            string raw = Path.Combine(folder, "speech-raw.wav");
            // espeak-ng speaks all the sentences at 140 words a minute into one wav file.
            Run("espeak-ng", "-s 140 -w \"" + raw + "\" \"" + Text + "\"");
            // apad pads the speech with endless silence and -t cuts it, so the file has exactly
            // the length asked. For example, 12 gives speech-12.wav of 12 seconds.
            return Ffmpeg(folder, "speech-" + seconds + ".wav", "-i \"" + raw + "\" -af apad -t " + seconds + " -ar 16000 -ac 1");
        }

        /// <summary>A 440 Hz tone at half of full scale, so its peak is -6 dB.</summary>
        public static string Tone(string folder, double seconds)
        {
            return Ffmpeg(folder, "tone-" + seconds + ".wav", "-f lavfi -i \"aevalsrc=0.5*sin(2*PI*440*t):s=16000:d=" + seconds + "\"");
        }

        public static string Silence(string folder, double seconds)
        {
            // anullsrc never ends, so -t alone sets the length.
            return Ffmpeg(folder, "silence-" + seconds + ".wav", "-f lavfi -i \"anullsrc=r=16000:cl=mono\" -t " + seconds);
        }

        static string Ffmpeg(string folder, string name, string input)
        {
            string path = Path.Combine(folder, name);
            Run("ffmpeg", "-v error -y " + input + " \"" + path + "\"");
            return path;
        }

        static void Run(string exe, string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
            {
                process.WaitForExit();
                // A failing tool fails the test here, not later through a missing or empty file.
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
