/*
 * Posts audio to Google's speech endpoint and passes the recognized text or an error to
 * caller-supplied delegates. ConvertAudioToText stores the GUID and handlers, then sends the whole
 * file through GetGoogleAudioToText, whose reply goes to WriteResponseResult for transcript
 * extraction and delivery. After repeated web failures it cuts the file with UseFFMPEG, recognizes
 * the first two pieces through GetGoogleAudioToText_half and joins their texts itself. Abort
 * cancels the live request from another thread, and the by-ref DynamicMaxTimeoutInMS carries a
 * learned timeout between requests.
 */
using System;
using System.Threading;
using System.IO;
using System.Net;
using System.Collections.Generic;


namespace TaldeNo
{
    internal class GoogleFreeAudioToText
    {
        /// <summary>
        /// 語音辨識服務的網址
        /// </summary>
        static string ServerUrl = "https://www.google.com/speech-api/v2/recognize";
        /// <summary>
        /// 設定語音辨識服務的網址
        /// </summary>
        public static void SetServerUrl(string Url)
        {
            ServerUrl = Url;
        }

        /// <summary>
        /// 語音辨識(英文,中文,日文)
        /// </summary>
        private string RecognizeLang = "en-US";
        /// <summary>
        /// 是否完成.
        /// </summary>
        private bool IsFinishWork;

        /// <summary>
        /// Handler for response message feedback
        /// </summary>
        private InnerResponseMsgDelegate ResponseMsgHandler;

        /// <summary>
        /// Handler for error message feedback
        /// </summary>
        private ErrorMsgDelegate ErrorMsgHandler;
        /// <summary>
        /// Passed back as the first argument of the response handler and of the no-text error
        /// report, so the caller can match outcomes to its request.
        /// </summary>
        private string GUID;

        /// <summary>
        /// Holds the request in flight and is reset to null after each reply is read, so Abort
        /// reaches only a request that is still running.
        /// </summary>
        private WebRequest request;
        private WebResponse response;

        /// <summary>
        /// Returns IsFinishWork, which is cleared when ConvertAudioToText starts and set when text
        /// or an error report is delivered.
        /// </summary>
        public bool IsFinished()
        {
            return IsFinishWork;
        }

        /// <summary>
        /// Initial
        /// </summary>
        public void Init()
        {

        }

        public void UnInit()
        {

        }

        /// <summary>
        /// Copying the field to a local before the null check means a concurrent reset to null
        /// cannot cause a null dereference. The aborted request throws a WebException with status
        /// RequestCanceled in the worker thread, which ConvertAudioToText ends quietly.
        /// </summary>
        public void Abort()
        {
            WebRequest Current = request;
            if (Current != null)
            {
                Current.Abort();
            }
        }


        /// <summary>
        /// 語音轉文字
        /// </summary>
        /// <param name="AudioFilePath">語音檔</param>
        /// <param name="Lang"></param>
        /// <param name="ResponseHandle"></param>
        /// <param name="ErrorHandle"></param>
        /// <returns></returns>
        public bool ConvertAudioToText(string ResponseGUID, string AudioFilePath, string Lang, InnerResponseMsgDelegate ResponseHandle, ErrorMsgDelegate ErrorHandle, ref int DynamicMaxTimeoutInMS)
        {
            GUID = ResponseGUID;
            RecognizeLang = Lang;
            ResponseMsgHandler = ResponseHandle;
            ErrorMsgHandler = ErrorHandle;

            IsFinishWork = false;

            // Filled through ref with the key used by the latest request, so error reports can
            // name it.
            string mKey = "";

            // Only WebException retries raise tryCount. Attempts at tryCount 0 to 3 send the whole
            // file and attempts at 4 and 5 use the split pieces, so an unbroken run of failures
            // gives four whole-file tries, then two split tries, then the error report.
            int MaxTryCount = 5;
            int tryCount = 0;
            // The split paths are kept across loop passes and reused while both files still exist,
            // so a second split attempt does not cut the audio again.
            string Sub_AudioFilePath1 = "";
            string Sub_AudioFilePath2 = "";
            while (true)
            {
                try
                {
                    // GetGoogleAudioToText delivers its own result through WriteResponseResult, so
                    // this branch needs no handling after the call returns.
                    if (tryCount <= 3)
                    {
                        GetGoogleAudioToText(AudioFilePath, RecognizeLang, ref mKey, ref DynamicMaxTimeoutInMS);
                    }
                    else
                    {

                        if (Sub_AudioFilePath1 == null || Sub_AudioFilePath1.Length == 0 ||
                            Sub_AudioFilePath2 == null || Sub_AudioFilePath2.Length == 0 ||
                            !File.Exists(Sub_AudioFilePath1) ||
                            !File.Exists(Sub_AudioFilePath2))
                        {
                            MyTracer.WriteLine("create new two by split AudioFilePath");
                            // Cuts the file through UseFFMPEG into WAV with one channel, the 16000
                            // sample-rate constant and automatic volume. Only the first two
                            // returned paths are kept, so any later pieces are never sent. If
                            // fewer than two come back, the missing path stays empty and that half
                            // is skipped below.
                            List<string> mList = UseFFMPEG.CutAudioToAudios(null, AudioFilePath, 15,
                                OutputFormat: UseFFMPEG.Outputwav,
                                VolumeAdjustment: UseFFMPEG.AutoAdjustVolume,
                                SampleRateString: UseFFMPEG.BitResolution16,
                                Channels: UseFFMPEG.Channel1,
                                Frequency: UseFFMPEG.SampleRate16000);
                            if (mList.Count >= 0)
                            {
                                if (mList.Count >= 1)
                                {
                                    Sub_AudioFilePath1 = mList[0];
                                }
                                if (mList.Count >= 2)
                                {
                                    Sub_AudioFilePath2 = mList[1];
                                }
                            }
                            else
                            {
                                //分割轉檔失敗...
                                MyTracer.WriteLine($"Create splite failure.... Count : {mList.Count}");
                            }
                        }

                        MyTracer.WriteLine("Prev GetGoogleAudioToText_half");
                        string mHalfResult1 = "";
                        // A missing piece is logged and contributes an empty string; it does not
                        // fail the attempt.
                        if (Sub_AudioFilePath1 != null && Sub_AudioFilePath1.Length > 0 && File.Exists(Sub_AudioFilePath1))
                        {
                            mHalfResult1 = GetGoogleAudioToText_half(Sub_AudioFilePath1, RecognizeLang, ref mKey, ref DynamicMaxTimeoutInMS);
                        }
                        else
                        {
                            MyTracer.WriteLine("Sub_AudioFilePath1 is not exist : " + Sub_AudioFilePath1);
                        }
                        // Five-second pause between the two half requests.
                        Thread.Sleep(5000);
                        MyTracer.WriteLine("Post GetGoogleAudioToText_half");
                        string mHalfResult2 = "";
                        if (Sub_AudioFilePath2 != null && Sub_AudioFilePath2.Length > 0 && File.Exists(Sub_AudioFilePath2))
                        {
                            mHalfResult2 = GetGoogleAudioToText_half(Sub_AudioFilePath2, RecognizeLang, ref mKey, ref DynamicMaxTimeoutInMS);
                        }
                        else
                        {
                            MyTracer.WriteLine("Sub_AudioFilePath2 is not exist : " + Sub_AudioFilePath2);
                        }

                        // The halves are joined with a space. If both are empty the trimmed result
                        // is empty, and a Google_NoAudioText report is sent with GUID and the
                        // blank text in place of a result. Example: "hello" and "" give "hello ",
                        // which is delivered unchanged.
                        string mResult = mHalfResult1 + " " + mHalfResult2;

                        IsFinishWork = true;
                        if (mResult.Trim().Length == 0)
                        {
                            ErrorResponse mErrResponse = new ErrorResponse();
                            mErrResponse.ErrorKey = mKey;
                            mErrResponse.mErrorType = ErrorType.SollaNoError;
                            mErrResponse.ErrorCode = (int)SollanoErrorCode.Google_NoAudioText;
                            mErrResponse.ErrorString = mResult;
                            ErrorMsgHandler(GUID, mErrResponse);

                        }
                        else
                        {
                            if (this.ResponseMsgHandler != null)
                            {
                                ResponseMsgHandler(GUID, mResult, AudioFilePath);
                            }
                        }
                    }
                }
                catch (WebException exc)
                {

                    // When an error body is present it is logged, and a non-empty body adds five
                    // seconds on top of the pause below, so such a failure waits ten seconds
                    // before the next try.
                    MyTracer.WriteLine("Get WebException... : " + exc.Message);
                    MyTracer.WriteLine($"WebException Status : {exc.Status}");
                    WebResponse wrs = exc.Response;
                    if (wrs != null)
                    {
                        MyTracer.WriteLine($"WebException Response ResponseUri : {wrs.ResponseUri?.GetLeftPart(UriPartial.Path)}");
                        Stream mdStream = wrs.GetResponseStream();
                        if (mdStream != null)
                        {
                            StreamReader mrdr = new StreamReader(mdStream);
                            string ResStream = mrdr.ReadToEnd();
                            mrdr.Close();
                            mrdr.Dispose();
                            mdStream.Close();
                            mdStream.Dispose();
                            wrs.Close();
                            MyTracer.WriteLine("ResStream : " + ResStream);
                            if (ResStream != null && ResStream.Length > 0)
                            {
                                Thread.Sleep(5000);
                            }
                        }
                        else
                        {
                            wrs.Close();
                            MyTracer.WriteLine("ResStream is NULL");
                        }
                    }
                    else
                    {
                        MyTracer.WriteLine("WebException Response is NULL");
                    }

                    /// 判斷是否該結束
                    if (exc.Status != WebExceptionStatus.RequestCanceled)
                    {
                        // Failures other than a cancel pause and loop again while tryCount is
                        // below MaxTryCount; the pause also runs before the final error report.
                        Thread.Sleep(5000);
                        if (tryCount < MaxTryCount)
                        {
                            tryCount++;
                            continue;
                        }
                    }

                    IsFinishWork = true;

                    /// 若是被我砍掉的
                    if (exc.Status == WebExceptionStatus.RequestCanceled)
                    {
                        // A cancel caused by Abort ends the call quietly, with no callback.
                        return true;
                    }
                    else
                    {
                        if (ErrorMsgHandler != null)
                        {
                            ErrorResponse mErrResponse = new ErrorResponse();
                            mErrResponse.mErrorType = ErrorType.WebError;
                            mErrResponse.ErrorString = exc.Message;
                            // ErrorCode is the numeric WebExceptionStatus and ErrorKey is the
                            // plain key from the last request; the GUID argument is null here.
                            mErrResponse.ErrorCode = (int)exc.Status;
                            mErrResponse.ErrorKey = mKey;
                            ErrorMsgHandler(null, mErrResponse);
                        }
                        return true;

                    }

                }
                catch (Exception exc)
                {
                    MyTracer.WriteLine($"Google ConvertAudioToText Get Exception Message : {exc.Message}");
                    MyTracer.WriteLine($"Google ConvertAudioToText Get Exception StackTrace : {exc.StackTrace}");
                    MyTracer.WriteLine($"Google ConvertAudioToText Get Exception Source : {exc.Source}");
                    // Any other exception ends the call with no retry. This includes IO errors
                    // from reading the file and exceptions thrown by the handlers called inside
                    // the try block.
                    IsFinishWork = true;
                    if (ErrorMsgHandler != null)
                    {
                        ErrorResponse mErrResponse = new ErrorResponse();
                        mErrResponse.mErrorType = ErrorType.SystemError;
                        mErrResponse.ErrorString = exc.Message;
                        // A Win32Exception, either the exception itself or its inner exception,
                        // supplies a native error code; otherwise the code is -1 and the stack
                        // trace is appended to the message.
                        System.ComponentModel.Win32Exception win32Exception = exc as System.ComponentModel.Win32Exception;
                        if (win32Exception == null)
                        {
                            win32Exception = exc.InnerException as System.ComponentModel.Win32Exception;
                        }
                        if (win32Exception != null)
                        {
                            mErrResponse.ErrorCode = win32Exception.NativeErrorCode;
                        }
                        else
                        {
                            mErrResponse.ErrorCode = -1; //手動定義的
                            mErrResponse.ErrorString = $"{mErrResponse.ErrorString}\n{exc.StackTrace}";
                        }
                        mErrResponse.ErrorKey = mKey;
                        ErrorMsgHandler(null, mErrResponse);
                    }
                    return true;
                }
                // Reached only when the try block completed, so the loop ends after a delivered
                // result or a no-text report.
                break;
            }
            return false;
        }

        /// <summary>
        /// 取得語音轉文字
        /// </summary>
        public void GetGoogleAudioToText(string FilePath, string Lang, ref string TransGoogleKey, ref int DynamicMaxTimeoutInMS)
        {
            // Posts the whole file as one request, updates DynamicMaxTimeoutInMS from the measured
            // time and hands the reply to WriteResponseResult, which delivers the outcome. Every
            // exception, WebException included, propagates to ConvertAudioToText.
            MyTracer.WriteLine("GetGoogleAudioToText...start");
            MyTracer.WriteLine("Current DynamicMaxTimeoutInMS : " + DynamicMaxTimeoutInMS);

            String Key = WelsaRexObject.GetGoogleAPIKey();
            TransGoogleKey = Key;
            // A fresh key is fetched for each request and sent in the query string; the trace logs
            // the URL only up to &key=, so the key stays out of the log.
            string url = ServerUrl + "?output=json&lang=" + Lang + "&key=" + Key;


            request = WebRequest.Create(url);
            MyTracer.WriteLine("RequestUrl : " + url.Substring(0, url.IndexOf("&key=")));
            // The timeout never drops below 60000 ms, and larger learned values are kept.
            if (DynamicMaxTimeoutInMS <= 60000)
            {
                DynamicMaxTimeoutInMS = 60000;
            }
            request.Timeout = DynamicMaxTimeoutInMS; //TimeOut也須反應到GetRequestStream和GetResponse上
            request.Method = "POST";

            FileInfo fileInfo = new FileInfo(FilePath);
            MyTracer.WriteLine("Request File  : " + FilePath);
            // The body is declared as 16-bit linear PCM at the rate in UseFFMPEG.SampleRate16000.
            // ContentLength is the file size, so exactly that many bytes must be written before
            // the reply is requested.
            request.ContentType = "audio/l16; rate=" + UseFFMPEG.SampleRate16000;
            request.ContentLength = fileInfo.Length;
            MyTracer.WriteLine("Request File Length  : " + fileInfo.Length);


            MyTracer.WriteLine("Start To  GetRequestStream");
            // Timing starts before the upload, so the learned timeout covers sending the audio as
            // well as waiting for recognition.
            DateTime PrevReqTime = DateTime.Now;
            Stream requestStream = request.GetRequestStream();
            //DynamicMaxTimeoutInMS 是給 GetResponse 和 GetRequestStream 參考
            // 而上面的 request.Timeout 是 WebRequest.Timeout 
            if (DynamicMaxTimeoutInMS <= 60000)
            {
                DynamicMaxTimeoutInMS = 60000;
            }
            // ReadTimeout and WriteTimeout on the upload stream limit how long writing the file
            // body may take.
            requestStream.ReadTimeout = DynamicMaxTimeoutInMS;
            requestStream.WriteTimeout = DynamicMaxTimeoutInMS;




            // FileShare.ReadWrite lets the file open while another handle has it open for writing.
            // It is copied in 1024-byte chunks, so it is never held in memory whole.
            using (FileStream fileStream = new FileStream(FilePath,
                                                          FileMode.Open,
                                                          FileAccess.Read,
                                                          FileShare.ReadWrite))
            {
                fileStream.Seek(0, SeekOrigin.Begin);
                int count = 1024;
                byte[] buffer = new byte[count];
                int bytes = -1;
                while ((bytes = fileStream.Read(buffer, 0, count)) > 0)
                {
                    requestStream.Write(buffer, 0, bytes);
                }
            }
            requestStream.Close();

            MyTracer.WriteLine("GetRequestStream...end");
            MyTracer.WriteLine("Start To  GetResponse");
            response = request.GetResponse();
            // The reply is read through the same variable that held the upload stream, with the
            // same timeouts applied.
            requestStream = response.GetResponseStream();
            //DynamicMaxTimeoutInMS 是給 GetResponse 和 GetRequestStream 參考
            // 而上面的 request.Timeout 是 WebRequest.Timeout 
            if (DynamicMaxTimeoutInMS <= 60000)
            {
                DynamicMaxTimeoutInMS = 60000;
            }
            requestStream.ReadTimeout = DynamicMaxTimeoutInMS;
            requestStream.WriteTimeout = DynamicMaxTimeoutInMS;

            StreamReader sr = new StreamReader(requestStream);

            string GoogleResponse = sr.ReadToEnd();
            // New timeout: the elapsed time, raised to at least 30000 ms, plus 30000 ms. Example:
            // 50000 ms elapsed gives 80000, which the next request uses unchanged because it
            // exceeds the 60000 floor.
            double RealWorkTime = (DateTime.Now - PrevReqTime).TotalMilliseconds;
            if (RealWorkTime < 30000)
            {
                RealWorkTime = 30000;
            }
            RealWorkTime = RealWorkTime + 30000;
            MyTracer.WriteLine($"New Work Time : {RealWorkTime}");
            DynamicMaxTimeoutInMS = (int)RealWorkTime;

            sr.Close();
            requestStream.Close();
            response.Close();
            MyTracer.WriteLine("GetResponse...end");
            // Both fields are cleared before the reply is processed, so Abort has nothing to
            // cancel while the result is delivered.
            response = null;
            request = null;
            WriteResponseResult(GoogleResponse, Key, FilePath);
        }



        /// <summary>
        /// Makes the same upload as GetGoogleAudioToText for one split piece, but returns the
        /// extracted transcript, or an empty string, and delivers nothing. DynamicMaxTimeoutInMS
        /// changes only through the 60000 floor.
        /// </summary>
        public string GetGoogleAudioToText_half(string FilePath, string Lang, ref string TransGoogleKey, ref int DynamicMaxTimeoutInMS)
        {
            MyTracer.WriteLine("GetGoogleAudioToText_half...start");
            MyTracer.WriteLine("Current DynamicMaxTimeoutInMS : " + DynamicMaxTimeoutInMS);

            String Key = WelsaRexObject.GetGoogleAPIKey();
            TransGoogleKey = Key;
            string url = ServerUrl + "?output=json&lang=" + Lang + "&key=" + Key;


            request = WebRequest.Create(url);

            if (DynamicMaxTimeoutInMS <= 60000)
            {
                DynamicMaxTimeoutInMS = 60000;
            }
            request.Timeout = DynamicMaxTimeoutInMS; //TimeOut也須反應到GetRequestStream和GetResponse上
            request.Method = "POST";

            FileInfo fileInfo = new FileInfo(FilePath);
            MyTracer.WriteLine("Request File  : " + FilePath);
            request.ContentType = "audio/l16; rate=" + UseFFMPEG.SampleRate16000;
            request.ContentLength = fileInfo.Length;
            MyTracer.WriteLine("Request File Length  : " + fileInfo.Length);


            MyTracer.WriteLine("Start To  GetRequestStream");
            DateTime PrevReqTime = DateTime.Now;
            Stream requestStream = request.GetRequestStream();
            //DynamicMaxTimeoutInMS 是給 GetResponse 和 GetRequestStream 參考
            // 而上面的 request.Timeout 是 WebRequest.Timeout 
            if (DynamicMaxTimeoutInMS <= 60000)
            {
                DynamicMaxTimeoutInMS = 60000;
            }
            requestStream.ReadTimeout = DynamicMaxTimeoutInMS;
            requestStream.WriteTimeout = DynamicMaxTimeoutInMS;


            using (FileStream fileStream = new FileStream(FilePath,
                                                          FileMode.Open,
                                                          FileAccess.Read,
                                                          FileShare.ReadWrite))
            {
                fileStream.Seek(0, SeekOrigin.Begin);
                byte[] buffer = new byte[1024];
                int bytes = -1;
                while ((bytes = fileStream.Read(buffer, 0, 1024)) > 0)
                {
                    requestStream.Write(buffer, 0, bytes);
                }
            }
            requestStream.Close();

            MyTracer.WriteLine("GetRequestStream...end");
            MyTracer.WriteLine("Start To  GetResponse");
            response = request.GetResponse();
            requestStream = response.GetResponseStream();
            //DynamicMaxTimeoutInMS 是給 GetResponse 和 GetRequestStream 參考
            // 而上面的 request.Timeout 是 WebRequest.Timeout 
            if (DynamicMaxTimeoutInMS <= 60000)
            {
                DynamicMaxTimeoutInMS = 60000;
            }
            requestStream.ReadTimeout = DynamicMaxTimeoutInMS;
            requestStream.WriteTimeout = DynamicMaxTimeoutInMS;


            StreamReader sr = new StreamReader(requestStream);

            string GoogleResponse = sr.ReadToEnd();
            //這一半的辨識不能修改到等候時間..
            double RealWorkTime = (DateTime.Now - PrevReqTime).TotalMilliseconds;
            if (RealWorkTime < 30000)
            {
                RealWorkTime = 30000;
            }
            RealWorkTime = RealWorkTime + 30000;
            MyTracer.WriteLine($"New Work Time ( don't update) : {RealWorkTime}");

            sr.Close();
            requestStream.Close();
            response.Close();
            MyTracer.WriteLine("GetResponse...end");
            response = null;
            request = null;

            // Extraction keeps the text between the first transcript":" and the next double quote.
            // Example: {"transcript":"hello world","confidence":0.9} yields hello world. A missing
            // marker, a missing closing quote or any exception gives an empty string.
            string Result = GoogleResponse;

            try
            {
                string strToken = "transcript\":\"";
                int i = GoogleResponse.IndexOf(strToken);
                if (i != -1)
                {
                    string strTemp = GoogleResponse.Substring(i + strToken.Length);
                    int j = strTemp.IndexOf("\"");
                    if (j != -1)
                    {
                        if (strTemp != null && strTemp.Length > 0)
                        {
                            strTemp = strTemp.Substring(0, j);
                            Result = strTemp;
                        }
                    }
                    else
                    {
                        Result = "";
                    }
                }
                else
                {
                    Result = "";
                }
            }
            catch (Exception)
            {
                Result = "";
            }

            return Result;
        }

        /// <summary>
        /// Returns a fixed literal; the requests here take their key from
        /// WelsaRexObject.GetGoogleAPIKey instead.
        /// </summary>
        public string SubscriptionKey
        {
            get { return "YOUR_GOOGLE_API_KEY"; }
        }


        /// <summary>
        /// Extracts the transcript the same way as GetGoogleAudioToText_half, then delivers either
        /// the text or a Google_NoAudioText report whose ErrorString is the whole raw reply. Both
        /// handlers receive GUID here, unlike the failure reports in ConvertAudioToText.
        /// </summary>
        void WriteResponseResult(string GoogleResponse, string mKey, string AudioFilePath)
        {
            string Result = GoogleResponse;

            try
            {
                string strToken = "transcript\":\"";
                int i = GoogleResponse.IndexOf(strToken);
                if (i != -1)
                {
                    string strTemp = GoogleResponse.Substring(i + strToken.Length);
                    int j = strTemp.IndexOf("\"");
                    if (j != -1)
                    {
                        if (strTemp != null && strTemp.Length > 0)
                        {
                            strTemp = strTemp.Substring(0, j);
                            Result = strTemp;
                        }
                    }
                    else
                    {
                        Result = "";
                    }
                }
                else
                {
                    Result = "";
                }
            }
            catch (Exception)
            {
                Result = "";
            }

            // IsFinishWork is set before either handler runs, so a caller polling IsFinished can
            // see true while the handler is still running.
            IsFinishWork = true;
            if (Result.Length == 0)
            {
                ErrorResponse mErrResponse = new ErrorResponse();
                mErrResponse.ErrorKey = mKey;
                mErrResponse.mErrorType = ErrorType.SollaNoError;
                mErrResponse.ErrorCode = (int)SollanoErrorCode.Google_NoAudioText;
                mErrResponse.ErrorString = GoogleResponse;
                ErrorMsgHandler(GUID, mErrResponse);
            }
            else
            {
                if (this.ResponseMsgHandler != null)
                {
                    ResponseMsgHandler(GUID, Result, AudioFilePath);
                }
            }
        }




    }

}
