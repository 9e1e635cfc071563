/*
 * Runs an ffmpeg executable as a child process with redirected output to check it, measure audio
 * files and cut them into fixed-length pieces. Two static settings, the executable folder and a
 * temporary work folder, are read by every later call, so they are set first through
 * SetffMpegFolderPath and SetTmpWorkDirectory. CutAudioToAudios first asks GetMaxVolume for the
 * peak level and GetAudioDuration for the length, both found by parsing ffmpeg's stderr text. It
 * then runs one ffmpeg cut per piece and returns the new file paths in order. Progress goes to an
 * optional BackgroundWorker as WorkerChanged objects, and an abort flag from WelsaRexObject is
 * checked after each piece.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Globalization;

namespace TaldeNo
{
    /// <summary>
    /// 使用ffmpeg.exe來實作
    /// </summary>
    public class UseFFMPEG
    {
        /// <summary>
        /// Extensions meant for the OutputFormat argument of CutAudioToAudios, which appends the
        /// value to each generated file name as given.
        /// </summary>
        public static string Outputflac = ".flac";
        public static string Outputwav = ".wav";
        public static string Outputpp3 = ".mp3";
        public static string Outputaac = ".aac";

        /// <summary>
        /// Values for VolumeAdjustment in CutAudioToAudios: zero (or any value not above zero other
        /// than -1) lets the measured peak drive the gain, while -1 turns gain off.
        /// </summary>
        public static double AutoAdjustVolume = 0;
        public static double NotAdjustVolume = -1;

        /// <summary>
        /// Sample format names for the SampleRateString argument, which is passed to ffmpeg's
        /// -sample_fmt option.
        /// </summary>
        public static string BitResolution8 = "u8";
        public static string BitResolution16 = "s16";
        public static string BitResolution32 = "s32";
            
        /// <summary>
        /// Preset for the Channels argument, which becomes ffmpeg's -ac option.
        /// </summary>
        public static int Channel1 = 1;

        /// <summary>
        /// Presets for the Frequency argument, which becomes ffmpeg's -ar option.
        /// </summary>
        public static int SampleRate8000 = 8000;
        public static int SampleRate16000 = 16000;
        public static int SampleRate44100 = 44100;

        /// <summary>
        /// 暫存路徑
        /// </summary>
        static string  DirectoryPath = "D:\\SpeechTmp";
        /// <summary>
        /// 設定暫存路徑
        /// </summary>
        public static void SetTmpWorkDirectory(string TmpFolder)
        {
            // Shared by all callers; CutAudioToAudios creates this folder if it is missing and
            // writes every piece into it.
            DirectoryPath = TmpFolder;
        }
        /// <summary>
        /// 取得暫存路徑
        /// </summary>
        public static string GetTmpWorkDirectory()
        { return DirectoryPath; }
       
        /// <summary>
        /// ffmpeg執行檔路徑
        /// </summary>
        static string ffMpegFolderPath = "" ;
        /// <summary>
        /// 設定ffmpeg執行檔的路徑
        /// </summary>
        public static void SetffMpegFolderPath(string FolderPath)
        {
            // A trailing backslash is added so the executable name can be appended directly, e.g.
            // "tools" becomes "tools\" and ffmpeg runs as "tools\ffmpeg.exe".
            ffMpegFolderPath = FolderPath;
            if (!ffMpegFolderPath.EndsWith("\\"))
                ffMpegFolderPath += "\\";
        }

        /// <summary>
        /// 引數中的雙引號跳脫
        /// </summary>
        static string EscapeArgument(string Value)
        {
            // Null becomes an empty string so callers can still wrap the result in quotes.
            if (Value == null)
                return "";
            // Each double quote gets a backslash so a value containing one stays inside the quoted
            // argument that callers build around it.
            return Value.Replace("\"", "\\\"");
        }

        /// <summary>
        /// ffmpeg.exe是否有在指定資料夾之內
        /// </summary>
        public static bool IsffMpegExistInFolder()
        {
            // Only checks that the file exists; IsValidffMpeg also runs it.
            return File.Exists(ffMpegFolderPath+"ffmpeg.exe");
        }
        /// <summary>
        /// 判斷是否有效的ffmpeg.exe
        /// </summary>
        public static bool IsValidffMpeg()
        {
            // Returns false at once when the file is missing, without starting a process.
            if (IsffMpegExistInFolder() == false)
            {
                return false;
            }
            // First step: runs "-version" and requires both the program name and the word version
            // somewhere on stdout.
            MyTracer.WriteLine("Check Version");
            try
            {
                Process execCmd = new Process();
                execCmd.StartInfo.FileName = ffMpegFolderPath + "ffmpeg.exe";
                execCmd.StartInfo.Arguments = "-version";
                execCmd.StartInfo.CreateNoWindow = true;
                execCmd.StartInfo.UseShellExecute = false;
                execCmd.StartInfo.RedirectStandardOutput = true;
                execCmd.StartInfo.RedirectStandardError = true;
                execCmd.EnableRaisingEvents = true;

                execCmd.Start();

                string Output = "";
                bool IsMatchName = false;
                bool IsMatchVersion = false;
                // Stdout is read to its end before WaitForExit, so the child can finish writing
                // before the wait begins.
                while (execCmd.StandardOutput.EndOfStream == false)
                {
                    Output = execCmd.StandardOutput.ReadLine();
                    if ((Output.IndexOf("ffmpeg") != -1) || (Output.IndexOf("FFmpeg") != -1))
                        IsMatchName = true;

                    if ((Output.IndexOf("version") != -1) || (Output.IndexOf("Version") != -1))
                        IsMatchVersion = true;

                    MyTracer.WriteLine(Output);
                }
                execCmd.WaitForExit();
                execCmd.Close();
                if ((IsMatchName == false) || (IsMatchVersion == false))
                {
                    MyTracer.WriteLine("Does not find ffmpeg version string :"+IsMatchName.ToString()+","+ IsMatchVersion.ToString());
                    return false;
                }
            }
            catch (Exception)
            {
                // Any failure to start or read the process counts as an invalid executable rather
                // than an error for the caller.
                return false;
            }
            MyTracer.WriteLine("End Check Version");
            // Second step: each option is passed alone with no value; a working ffmpeg answers on
            // stderr with its banner and an "Invalid argument" line, so all three matches are
            // required for every option.
            List<string> Commands = new List<string>();
            Commands.Add("-i");
            Commands.Add("-f");
            Commands.Add("-af");
            Commands.Add("-ss");
            Commands.Add("-t");
            Commands.Add("-ac");
            Commands.Add("-ar");
            // The first option that fails ends the check with false; true comes only after all
            // seven pass.
            for (int idx = 0; idx < Commands.Count; idx++)
            {
                try
                {

                    Process execCmd = new Process();

                    execCmd.StartInfo.FileName = ffMpegFolderPath + "ffmpeg.exe";
                    execCmd.StartInfo.Arguments = Commands[idx];
                    execCmd.StartInfo.CreateNoWindow = true;
                    execCmd.StartInfo.UseShellExecute = false;
                    execCmd.StartInfo.RedirectStandardOutput = true;
                    execCmd.StartInfo.RedirectStandardError = true;
                    execCmd.EnableRaisingEvents = true;

                    execCmd.Start();

                    string Output = "";
                    bool IsMatchInvalidArgument = false;
                    bool IsMatchName = false;
                    bool IsMatchVersion = false;
                    while (execCmd.StandardError.EndOfStream == false)
                    {
                        Output = execCmd.StandardError.ReadLine();
                        if (Output.IndexOf("Invalid argument") != -1)
                            IsMatchInvalidArgument = true;
                        if ((Output.IndexOf("ffmpeg") != -1) || (Output.IndexOf("FFmpeg") != -1))
                            IsMatchName = true;

                        if ((Output.IndexOf("version") != -1) || (Output.IndexOf("Version") != -1))
                            IsMatchVersion = true;
                        MyTracer.WriteLine(Commands[idx] + "," + Output);
                    }
                    execCmd.WaitForExit();
                    execCmd.Close();
                    if ((IsMatchName == false) || (IsMatchVersion == false) || (IsMatchInvalidArgument == false))
                    {
                        MyTracer.WriteLine("Failure ffMpeg Command :"+Commands[idx] + "," + IsMatchName.ToString() + "," + IsMatchVersion.ToString() + "," + IsMatchInvalidArgument.ToString());
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
          
           
            return true;
        }
        /// <summary>
        /// 取得聲音檔之時長
        /// </summary>
        public static double GetAudioDuration(string AudioFilePath)
        {
            try
            {
                 // Decodes the whole file into the null muxer so that ffmpeg prints progress lines
                 // containing "time=" on stderr.
                 string sCmd = "-i \"" + EscapeArgument(AudioFilePath) + "\" -f null -"; 

                Process execCmd = new Process();
                execCmd.StartInfo.FileName = ffMpegFolderPath + "ffmpeg.exe";
                execCmd.StartInfo.Arguments = sCmd;
                execCmd.StartInfo.CreateNoWindow = true;
                execCmd.StartInfo.UseShellExecute = false;
                execCmd.StartInfo.RedirectStandardOutput = true;
                execCmd.StartInfo.RedirectStandardError = true;
                execCmd.EnableRaisingEvents = true;

                execCmd.Start();
                string Output = "";
                // Keeps the last stderr line so the exception can show what ffmpeg reported when
                // no time was found.
                string LastOutput = "Not Find Duration";
                // -1 marks a part as not found yet; the final check needs all three to be zero or
                // more.
                double Hour = -1;
                double Minute = -1;
                double Second = -1;
                while (execCmd.StandardError.EndOfStream == false)
                {

                    Output = execCmd.StandardError.ReadLine();

                    MyTracer.WriteLine("GetAudioDuration... : " + Output);
                    LastOutput = Output;
                    // Lines that mention Input or Output are skipped before the search for "
                    // time=".
                    if ((Output.IndexOf("Input") != -1) || (Output.IndexOf("Output")!=-1))
                        continue;
                    // Each progress line overwrites the three parts, so the last "time=" value
                    // wins, e.g. "time=00:01:30.50 bitrate=..." gives 0, 1 and 30.5, which is 90.5
                    // seconds.
                    int pos = Output.IndexOf(" time=");
                    if (pos != -1)
                    {
                        // 6 is the length of " time=", so the substring starts at the clock value,
                        // which ends at the next space.
                        Output = Output.Substring(pos + 6);
                        int pos1 = Output.IndexOf(" ");
                        if (pos1 != -1)
                        {
                            Output = Output.Substring(0, pos1);
                            string[] Times = Output.Split(':');
                            if (Times.Length != 3)
                                return -1; //-1 表示時間報錯
                            // ffmpeg always writes a decimal point, whatever the machine's locale.
                            Hour = Double.Parse(Times[0], CultureInfo.InvariantCulture);
                            Minute = Double.Parse(Times[1], CultureInfo.InvariantCulture);
                            Second = Double.Parse(Times[2], CultureInfo.InvariantCulture);
                        }
                    }
                }
                execCmd.WaitForExit();
                execCmd.Close();
                MyTracer.WriteLine("GetAudioDuration... : " + Hour + "," + Minute + "," + Second);
                if ((Hour >= 0) && (Minute >= 0) && (Second >= 0))
                {
                    // Worked example: 01:02:03.5 gives 3600 + 120 + 3.5 = 3723.5 seconds.
                    return Hour * 3600 + Minute * 60 + Second;
                }
                else
                    throw new EvdaNia(LastOutput,SollanoErrorCode.AudioConvert_InvalidAudioFile);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static double GetMaxVolume(string AudioFilePath)
        {
            try
            {
                // The volumedetect filter writes a "max_volume: X dB" line to stderr; the decoded
                // audio itself goes to the null output.
                string sCmd = "-i \"" + EscapeArgument(AudioFilePath) + "\" -af volumedetect -f null -y nul";

                Process execCmd = new Process();
                execCmd.StartInfo.FileName = ffMpegFolderPath + "ffmpeg.exe";
                execCmd.StartInfo.Arguments = sCmd;
                execCmd.StartInfo.CreateNoWindow = true;
                execCmd.StartInfo.UseShellExecute = false;
                execCmd.StartInfo.RedirectStandardOutput = true;
                execCmd.StartInfo.RedirectStandardError = true;
                execCmd.EnableRaisingEvents = true;
                execCmd.Start();
                while (execCmd.StandardError.EndOfStream == false)
                {

                    string Output = execCmd.StandardError.ReadLine();
                    int pos = Output.IndexOf("max_volume:");
                    if (pos != -1)
                    {
                        // 11 is the length of "max_volume:"; the text up to "dB", such as " -5.2
                        // ", parses to -5.2 because the default number style accepts surrounding
                        // spaces.
                        Output = Output.Substring(pos + 11);
                        int pos1 = Output.IndexOf("dB");
                        if (pos1 != -1)
                        {
                            Output = Output.Substring(0, pos1);
                            // The rest of stderr is read so that ffmpeg can end before it is released.
                            double MaxVolume = Double.Parse(Output, CultureInfo.InvariantCulture);
                            execCmd.StandardError.ReadToEnd();
                            execCmd.WaitForExit();
                            execCmd.Close();
                            return MaxVolume;
                        }
                    }
                }
                execCmd.WaitForExit();
                execCmd.Close();
                // No max_volume line makes the call fail; CutAudioToAudios catches that, logs it
                // and keeps its peak at 0.
                throw new Exception("Does Not Fild Max Volume");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static List<string> CutAudioToAudios(
              BackgroundWorker ConvertWorker
            , string AudioFilePath
            , int MaxSeconds
            , string OutputFormat
            , double VolumeAdjustment = 0
            , string SampleRateString = null
            , int Channels = -1
            , int Frequency = -1)
        {
            // MaxSeconds is both the piece length and the divisor for the piece count, so zero or
            // less is rejected.
            if (MaxSeconds <= 0)
                throw new EvdaNia("Invalid Parameter : " + MaxSeconds, SollanoErrorCode.AudioConvert_MaxSecondsError);

            // The executable is only checked for presence here, not run as in IsValidffMpeg.
            if (IsffMpegExistInFolder() == false)
            {
                throw new EvdaNia("ffMpeg Is Not Exist", SollanoErrorCode.FFMpegNotExist);
            }

            // The first report sets handling progress to 0 before any ffmpeg work starts.
            if (ConvertWorker != null)
            {
                WorkerChanged ProgressChanged = new WorkerChanged();
                ProgressChanged.mMessageType = MessageType.ProgressType_AudioHandle;
                ProgressChanged.WorkProgress = 0;
                ConvertWorker.ReportProgress(0, ProgressChanged);
            }
            // Stays 0 when detection fails; 0 is not below zero, so the automatic gain branch is
            // then skipped.
            double MaxVolume = 0;
            try
            {
                MaxVolume = GetMaxVolume(AudioFilePath);
            }
            catch (Exception ex)
            {
                MyTracer.WriteLine("GetMaxVolume Failure...."+ex.Message);
            }
            try
            {
                List<string> OutputFiles = new List<string>();

                MyTracer.WriteLine("GetAudioDuration...");
                double aDuration = GetAudioDuration(AudioFilePath);
                MyTracer.WriteLine("End GetAudioDuration...");
                // A zero length is rejected too, since it would yield no pieces.
                if (aDuration <= 0)
                    throw new EvdaNia("Invalid Audio File Format : Duration = " + aDuration, SollanoErrorCode.AudioConvert_InvalidAudioFile);

                // Reports the total length so the receiver can show it before cutting begins.
                if (ConvertWorker != null)
                {
                    WorkerChanged ProgressChanged = new WorkerChanged();
                    ProgressChanged.mMessageType = MessageType.ProgressType_AudioInfo;
                    ProgressChanged.AudioDuration = aDuration;
                    ConvertWorker.ReportProgress(0, ProgressChanged);
                }

                // Ceiling turns a shorter remainder into its own piece: 125 s with MaxSeconds 60
                // gives 3 pieces starting at 0, 60 and 120.
                int Count = Convert.ToInt32(Math.Ceiling(aDuration / MaxSeconds));

                if (Directory.Exists(DirectoryPath) == false)
                    Directory.CreateDirectory(DirectoryPath);


                int StartSecond = 0;
                for (int idx = 0; idx < Count; idx++)
                {
                    MyTracer.WriteLine("Start To Cut File[" + idx + "]...");
                    int ReTryTime = 0;
                    string OutputFilePath = "";
                    // A new GUID name is drawn while the file exists; after more than 10 retries
                    // the last name is used anyway, and -y lets ffmpeg overwrite it.
                    while (true)
                    {
                        Guid UniqueID = Guid.NewGuid();
                       
                        OutputFilePath = "";

                        // Without a worker the names get a "sub" prefix; otherwise they are just
                        // the piece index and a GUID.
                        if (ConvertWorker == null)
                        {
                            //---測試用
                            OutputFilePath = DirectoryPath + "\\sub" + idx + "_" + UniqueID.ToString() + OutputFormat;
                        }
                        else
                        {
                            OutputFilePath = DirectoryPath + "\\" + idx + "_" + UniqueID.ToString() + OutputFormat;
                        }

                        if ((File.Exists(OutputFilePath) == false) || (ReTryTime > 10))
                            break;
                        MyTracer.WriteLine("ReCreate Because : " + OutputFilePath + ", Current Count :" + ReTryTime);
                        ReTryTime++;

                    }
                    // Paths are added in piece order, so the list lines up with the time windows.
                    OutputFiles.Add(OutputFilePath);

                    // With -ss and -t given before -i, piece idx covers StartSecond up to
                    // StartSecond plus MaxSeconds of the input.
                    string sCmd = "-ss " + StartSecond + " -t " + MaxSeconds + " -i \"" + EscapeArgument(AudioFilePath) + "\"";
                    // Each optional setting is added only when its argument differs from the
                    // default (null or -1).
                    if (SampleRateString != null)
                        sCmd += " -sample_fmt \"" + EscapeArgument(SampleRateString) + "\"";
                    if (Channels != -1)
                        sCmd += " -ac " + Channels;
                    if (Frequency != -1)
                        sCmd += " -ar " + Frequency;
                    // A positive VolumeAdjustment is passed as a plain gain factor; otherwise,
                    // unless it is NotAdjustVolume, a negative measured peak is raised to 0 dB,
                    // e.g. a -5 dB peak gives volume=5dB.
                    if (VolumeAdjustment > 0)
                        sCmd += " -af \"volume=" + VolumeAdjustment.ToString(CultureInfo.InvariantCulture) + "\"";
                    else if ((VolumeAdjustment != NotAdjustVolume) && (MaxVolume < 0))
                    {
                        double nVol = 0 - MaxVolume; //-5=>5,-3=>3
                        sCmd += " -af \"volume=" + nVol.ToString(CultureInfo.InvariantCulture) + "dB\"";
                    }
                    // -y makes ffmpeg overwrite a file already at the output path.
                    sCmd += " -y";

                    sCmd += " \"" + EscapeArgument(OutputFilePath) + "\"";

                    MyTracer.WriteLine("Do : " + sCmd);
                    Process execCmd = new Process();
                    execCmd.StartInfo.FileName = ffMpegFolderPath + "ffmpeg.exe";
                    execCmd.StartInfo.Arguments = sCmd;
                    execCmd.StartInfo.CreateNoWindow = true;
                    execCmd.StartInfo.UseShellExecute = false;
                    execCmd.StartInfo.RedirectStandardOutput = true;
                    execCmd.StartInfo.RedirectStandardError = true;
                    execCmd.EnableRaisingEvents = true;

                    execCmd.Start();
                    // Stderr is read to its end before WaitForExit; a line saying the input has no
                    // stream ends the whole cut with InvalidAudioFile.
                    while (execCmd.StandardError.EndOfStream == false)
                    {
                        string Output = execCmd.StandardError.ReadLine();
                        MyTracer.WriteLine("Cut File[" + idx + "]... : " + Output);
                        if (Output.IndexOf("does not contain any stream") != -1)
                        {
                            //檔案錯誤
                            execCmd.Close();
                            throw new EvdaNia("Invalid Audio File Format : " + Output, SollanoErrorCode.AudioConvert_InvalidAudioFile);
                        }
                    }
                    execCmd.WaitForExit();
                    execCmd.Close();
                    // The next piece starts where this piece's -t window ended.
                    StartSecond += MaxSeconds;

                    // Abort is checked only between pieces, so a running ffmpeg cut finishes first
                    // and the files already written stay on disk.
                    if (WelsaRexObject.GetIsAbort())
                        throw new EvdaNia("PP_Abort", SollanoErrorCode.Abort);
                    if (ConvertWorker != null)
                    {
                        WorkerChanged ProgressChanged = new WorkerChanged();

                        ProgressChanged.mMessageType = MessageType.ProgressType_AudioHandle;
                        // Fraction of pieces done, e.g. after the second of 3 pieces it is 2/3,
                        // about 0.667.
                        ProgressChanged.WorkProgress = (double)(idx + 1) / Count;
                        ConvertWorker.ReportProgress(0, ProgressChanged);
                    }

                    MyTracer.WriteLine("End To Cut File[" + idx + "]...");

                }
                
                // Returns one path per piece, in time order, all inside the work folder.
                return OutputFiles;
            }
            catch (EvdaNia ex)
            {
                throw ex;
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
}
