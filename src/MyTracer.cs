/*
 * Writes debug messages to a log file in a folder under the user's application-data folder, and
 * prefixes each line with the local time in brackets. MyTracer keeps the on flag and one listener
 * as static state. Until DebugOn has created the folder and the file, WriteLine returns without
 * writing, and an IOException in DebugOn leaves tracing off. Each message goes both to Trace and
 * directly to the listener, which reopens the file for appending on every write and closes it
 * again.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace TaldeNo
{
    internal class MyTraceListener : TextWriterTraceListener
    {
        private TextWriter sw;
        private string logPath;

        public MyTraceListener(string s)
        {
            logPath = s;
            // Opening without append empties or creates the file, so each new listener starts with
            // an empty log.
            sw = new StreamWriter(logPath);
            sw.Close();
            sw = null;
        }

        /// <summary>
        /// Opens, appends and closes as WriteLine does, with no line end.
        /// </summary>
        public override void Write(string s)
        {
            if (sw == null)
            {
                sw = new StreamWriter(logPath, true);
            }
            // Ends with a comma instead of a line break, so successive Write calls share one line.
            sw.Write("[" + DateTime.Now + "] " + s + ",");
            sw.Close();
            sw = null;
        }

        public override void WriteLine(string s)
        {
            if (sw == null)
            {
                sw = new StreamWriter(logPath, true);
            }
            sw.WriteLine("[" + DateTime.Now + "] " + s);
            sw.Close();
            sw = null;
        }

        public override void Close()
        {
        }

        ~MyTraceListener()
        {
            Close();
        }
    }

    class MyTracer
    {
        public static bool IsDebugMode()
        {
            return bOn;
        }

        public static void DebugOn()
        {
            try
            {
                System.IO.Directory.CreateDirectory(DebugInfoFolder);
                myListener = new MyTraceListener(DebugInfoFolder + "\\TaldeNo.log");
                bOn = true;
            }
            catch (System.IO.IOException)
            {
            }
        }
        
        public static void WriteLine(string message)
        {
            try
            {
                if (!bOn)
                    return;

                Trace.WriteLine(message);
                myListener.WriteLine(message);
            }
            catch (Exception)
            {
            }
        }
        
        public static void DebugOff()
        {
            bOn = false;

            if (myListener != null)
                myListener.Close();
        }
        
        private static MyTraceListener myListener = null;
        private static bool bOn = false;
        private static string DebugInfoFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Sollano\Phone2PC\_debuginfo";
    }
}
