/*
 * Sends a wave file to Baidu's speech recognition service and passes the recognized text or an
 * error to caller-supplied delegates. ConvertAudioToText stores the GUID and handlers in fields,
 * then drives GetBaiduAudioToText. That method fetches an OAuth token, posts the base64 audio as
 * JSON and turns the service's err_no into a result, a retry request or an EvdaNia exception. Web
 * failures are retried after a pause, and one counter limits all retries. Abort, called from
 * another thread, cancels whichever request is live, and the by-ref DynamicMaxTimeoutInMS carries
 * a learned timeout into later requests.
 */
using System;
using System.Threading;
using System.IO;
using System.Text;
using System.Net;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace TaldeNo
{
    internal class BaiduAudioToText
    {
        /// <summary>
        /// 取得Token及語音辨識服務的網址
        /// </summary>
        static string TokenUrl = "https://openapi.baidu.com/oauth/2.0/token";
        /// <summary>
        /// Both URLs are static, so SetServerUrl changes them for every instance; each request URL
        /// is built from them when the request starts, so a change affects only later requests.
        /// </summary>
        static string ServerUrl = "http://vop.baidu.com/server_api";
        /// <summary>
        /// 設定取得Token及語音辨識服務的網址
        /// </summary>
        public static void SetServerUrl(string TokenServerUrl, string SpeechServerUrl)
        {
            TokenUrl = TokenServerUrl;
            ServerUrl = SpeechServerUrl;
        }

        /// <summary>
        /// 語音辨識(英文,中文..)
        /// </summary>
        private string RecognizeLang = "en-US";

        /// <summary>
        /// Handler for response message feedback
        /// </summary>
        private InnerResponseMsgDelegate ResponseMsgHandler;

        /// <summary>
        /// Handler for error message feedback
        /// </summary>
        private ErrorMsgDelegate ErrorMsgHandler;
        /// <summary>
        /// 是否完成.
        /// </summary>
        private bool IsFinishWork;
        /// <summary>
        /// Set by ConvertAudioToText and passed back as the first argument of the response handler,
        /// so the caller can match the text to its request.
        /// </summary>
        private string GUID;


        /// <summary>
        /// req holds the token request and AudioReq the recognition request while each is in
        /// flight; both are reset to null once their reply has been read, so Abort reaches only a
        /// request that is still running.
        /// </summary>
        private HttpWebRequest req;
        private HttpWebRequest AudioReq;
        private WebResponse response;



        /// <summary>
        /// Returns IsFinishWork, which ConvertAudioToText clears on entry and which is set when
        /// text is delivered or a failure ends the call.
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
        /// Copying each field to a local before the null check means a worker thread that resets
        /// the field to null between the check and the call cannot cause a null dereference. The
        /// aborted request throws a WebException with status RequestCanceled in the worker, and
        /// ConvertAudioToText turns that into a quiet return of true.
        /// </summary>
        public void Abort()
        {
            WebRequest Current = req;
            if (Current != null)
            {
                Current.Abort();
            }
            Current = AudioReq;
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

            // Starting pair only: GetBaiduAudioToText replaces it through ref with the key it
            // fetched, so the error reports below name the key actually used.
            BaiduSpeechKey mBaiduKey = new BaiduSpeechKey("", "");
            // tryCount is shared by the 3305 loop and the WebException retries, so both kinds of
            // retry draw on the same limit of five.
            int MaxTryCount = 5;
            int tryCount = 0;
            while (true)
            {
                try
                {
                    // GetBaiduAudioToText returns true only for err_no 3305; the inner loop
                    // repeats the request with no pause until another code comes back or tryCount
                    // reaches MaxTryCount.
                    bool TryFlag = GetBaiduAudioToText(AudioFilePath, Lang, ref mBaiduKey, ref DynamicMaxTimeoutInMS);
                    while (TryFlag && tryCount < MaxTryCount)
                    {
                        TryFlag = GetBaiduAudioToText(AudioFilePath, Lang, ref mBaiduKey, ref DynamicMaxTimeoutInMS);
                        tryCount++;
                    }
                }
                catch (EvdaNia malEx)
                {
                    // EvdaNia comes from GetBaiduAudioToText for every err_no other than 0 and
                    // 3305. Its ErrorCode is the mapped SollanoErrorCode and its Message is the
                    // raw number, and both are copied into the report.
                    IsFinishWork = true;
                    if (malEx.ErrorCode == SollanoErrorCode.Baidu_RecognizeFailure)
                    {
                        return false;
                    }
                    else
                    {
                        if (ErrorMsgHandler != null)
                        {
                            ErrorResponse mErrResponse = new ErrorResponse();
                            mErrResponse.mErrorType = ErrorType.SollaNoError;
                            mErrResponse.ErrorString = malEx.Message;
                            mErrResponse.ErrorCode = (int)malEx.ErrorCode;
                            // The report's key is the API key and the secret key joined by a
                            // colon, taken from the pair fetched last.
                            mErrResponse.ErrorKey = $"{mBaiduKey.APIKey}:{mBaiduKey.SecretKey}";
                            ErrorMsgHandler(null, mErrResponse);
                        }
                    }
                    return true;
                }
                catch (WebException exc)
                {

                    // When the server sent an error body, it is read and logged before the
                    // response is closed, so the service's own explanation appears in the trace.
                    MyTracer.WriteLine("Baidu - Get WebException... : " + exc.Message);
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
                        // Any failure other than a cancel waits five seconds and, while tryCount
                        // is below MaxTryCount, goes round the outer loop again. The pause also
                        // runs after the last failure, so the error report comes five seconds
                        // after it.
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
                        // RequestCanceled is what Abort produces, so the call ends with true and
                        // no callback.
                        return true;
                    }
                    else
                    {

                        if (ErrorMsgHandler != null)
                        {
                            ErrorResponse mErrResponse = new ErrorResponse();
                            mErrResponse.mErrorType = ErrorType.WebError;
                            mErrResponse.ErrorString = exc.Message;
                            // ErrorCode holds the numeric WebExceptionStatus value; for example,
                            // an HTTP error status from the server arrives as ProtocolError.
                            mErrResponse.ErrorCode = (int)exc.Status;
                            mErrResponse.ErrorKey = $"{mBaiduKey.APIKey}:{mBaiduKey.SecretKey}";
                            ErrorMsgHandler(null, mErrResponse);
                        }
                        return true;
                    }
                }
                catch (HttpListenerException httpExc)
                {
                    // HttpListenerException is not retried; it is reported as HttpError with its
                    // own error code.
                    IsFinishWork = true;
                    if (ErrorMsgHandler != null)
                    {
                        ErrorResponse mErrResponse = new ErrorResponse();
                        mErrResponse.mErrorType = ErrorType.HttpError;
                        mErrResponse.ErrorString = httpExc.Message;
                        mErrResponse.ErrorCode = httpExc.ErrorCode;
                        mErrResponse.ErrorKey = $"{mBaiduKey.APIKey}:{mBaiduKey.SecretKey}";
                        ErrorMsgHandler(null, mErrResponse);
                    }
                    return true;
                }
                catch (Exception exc)
                {
                    MyTracer.WriteLine($"Baidu ConvertAudioToText Get Exception Message : {exc.Message}");
                    MyTracer.WriteLine($"Baidu ConvertAudioToText Get Exception StackTrace : {exc.StackTrace}");
                    MyTracer.WriteLine($"Baidu ConvertAudioToText Get Exception Source : {exc.Source}");
                    IsFinishWork = true;
                    if (ErrorMsgHandler != null)
                    {
                        ErrorResponse mErrResponse = new ErrorResponse();
                        mErrResponse.mErrorType = ErrorType.SystemError;
                        mErrResponse.ErrorString = exc.Message;
                        // A Win32Exception, either the exception itself or its inner exception,
                        // supplies a native error code. Anything else is reported as -1 with the
                        // stack trace appended to the message.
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
                        mErrResponse.ErrorKey = $"{mBaiduKey.APIKey}:{mBaiduKey.SecretKey}";
                        ErrorMsgHandler(null, mErrResponse);
                    }
                    return true;
                }
                // Reached only when the try block finished without throwing, so a normal run
                // leaves the loop after one pass and returns false.
                break;
            }

            return false;
        }


        /// <summary>
        /// Makes one token request and one recognition request. Returns false after handing the
        /// text to the response handler and true when the service answers 3305. Every other outcome
        /// throws: WebException and other failures propagate unchanged, and other service codes
        /// become EvdaNia. A new key is fetched on every call.
        /// </summary>
        public bool GetBaiduAudioToText(string AudioFilePath, string Lang, ref BaiduSpeechKey TransBaiduKey, ref int DynamicMaxTimeoutInMS)
        {

            MyTracer.WriteLine("Start To GetBaiduAudioToText...");
            MyTracer.WriteLine("Current DynamicMaxTimeoutInMS : " + DynamicMaxTimeoutInMS);

            // The key is written back through ref before any request starts, so even when either
            // request fails the caller still has the key that was used.
            TransBaiduKey = WelsaRexObject.GetBaiduAPIKey();

            string Cuid = "com.sollano.phone2pc";
            // Client-credentials token request, with the key pair sent in the query string.
            string TokenURL = TokenUrl + "?grant_type=client_credentials&client_id=" +
                TransBaiduKey.APIKey + "&client_secret=" + TransBaiduKey.SecretKey;

            string tokenResult = "";
            MyTracer.WriteLine("Get Baido Token...");
            DateTime PrevReqTime = DateTime.Now;
            //first to get token
            try
            {
                req = (HttpWebRequest)WebRequest.Create(TokenURL);
                // The timeout never drops below 60000 ms, and a larger learned value is kept.
                // Timeout and ReadWriteTimeout both use it, covering the wait for the reply and
                // the reading of its body.
                if (DynamicMaxTimeoutInMS <= 60000)
                {
                    DynamicMaxTimeoutInMS = 60000;
                }
                req.ReadWriteTimeout = DynamicMaxTimeoutInMS;
                req.Timeout = DynamicMaxTimeoutInMS;
                req.Method = "GET";

                using (WebResponse wr = req.GetResponse())
                {
                    using (StreamReader tokenReader = new StreamReader(wr.GetResponseStream(), Encoding.UTF8))
                    {
                        tokenResult = tokenReader.ReadToEnd();
                    }
                }
            }
            catch (WebException webExc)
            {
                throw webExc;
            }
            catch (Exception exc)
            {
                throw exc;
            }

            req.KeepAlive = false;

            // Once req is cleared after the token reply, Abort can reach only AudioReq.
            req = null;
            //parse the token...
            MyTracer.WriteLine("Parse Token...");
            string access_token = "";
            try
            {
                // A reply that parses but has no access_token leaves the token null. Text that is
                // not JSON throws and ends in ConvertAudioToText's general handler.
                access_token = JsonConvert.DeserializeObject<BaiduTokenObject>(tokenResult).access_token;
            }
            catch (Exception exc)
            {
                throw exc;
            }


            BaiduParameter mBaiduParameter = new BaiduParameter();
            FileInfo fileInfo = new FileInfo(AudioFilePath);
            // The whole file is read into memory and base64-encoded into the JSON body, while len
            // holds the raw file size. Example: a 32000-byte file gives len 32000 and a speech
            // string of 42668 characters.
            string SpeechBase64 = Convert.ToBase64String(File.ReadAllBytes(AudioFilePath));

            // format, rate and channel are fixed, so the file must already be WAV with the sample
            // rate and channel count given by the UseFFMPEG constants.
            mBaiduParameter.format = "wav";
            mBaiduParameter.rate = UseFFMPEG.SampleRate16000;
            mBaiduParameter.channel = UseFFMPEG.Channel1;
            mBaiduParameter.token = access_token;
            mBaiduParameter.cuid = Cuid;
            mBaiduParameter.len = (int)fileInfo.Length;
            mBaiduParameter.speech = SpeechBase64;
            mBaiduParameter.lan = Lang;

            string TransJson = JsonConvert.SerializeObject(mBaiduParameter);

            MyTracer.WriteLine("Audio Translate...");
            AudioReq = (HttpWebRequest)WebRequest.Create(ServerUrl);
            if (DynamicMaxTimeoutInMS <= 60000)
            {
                DynamicMaxTimeoutInMS = 60000;
            }
            AudioReq.ReadWriteTimeout = DynamicMaxTimeoutInMS;
            AudioReq.Timeout = DynamicMaxTimeoutInMS;
            AudioReq.Method = "POST";
            AudioReq.ContentType = "application/json; charset=utf-8";

            // The JSON is written as UTF-8, matching the charset declared in ContentType.
            Stream reqStream = AudioReq.GetRequestStream();
            byte[] byteArray = Encoding.UTF8.GetBytes(TransJson);
            reqStream.Write(byteArray, 0, byteArray.Length);

            reqStream.Close();

            response = AudioReq.GetResponse();
            reqStream = response.GetResponseStream();

            StreamReader sr = new StreamReader(reqStream);

            string TranResult = sr.ReadToEnd();

            // The new timeout is the time since the token request began, raised to at least 30000
            // ms, plus 30000 ms. Example: 12000 ms elapsed gives 30000 + 30000 = 60000; 45000 ms
            // gives 75000, which the next request keeps because it is above the 60000 floor.
            double RealWorkTime = (DateTime.Now - PrevReqTime).TotalMilliseconds;
            if (RealWorkTime < 30000)
            {
                RealWorkTime = 30000;
            }
            RealWorkTime = RealWorkTime + 30000;
            MyTracer.WriteLine($"New Work Time : {RealWorkTime}");
            DynamicMaxTimeoutInMS = (int)RealWorkTime;
            MyTracer.WriteLine("Parse Translate result...");
            string SimpleText = "";
            // Only the first entry of result is used, and an absent or empty list leaves the text
            // empty; err_no alone decides what happens next.
            BaiduResponse mBaiduResponse = JsonConvert.DeserializeObject<BaiduResponse>(TranResult);
            int ErrorCode = mBaiduResponse.err_no;
            if (mBaiduResponse.result != null && mBaiduResponse.result.Count > 0)
            {
                SimpleText = mBaiduResponse.result[0];
            }




            // The reply is closed and AudioReq cleared before the code is acted on, so neither the
            // early returns nor the throw leave the response open or Abort pointing at a finished
            // request.
            sr.Close();
            reqStream.Close();
            response.Close();
            response = null;

            AudioReq.KeepAlive = false;
            AudioReq = null;


            MyTracer.WriteLine($"ErrorCode : {ErrorCode}");
            SollanoErrorCode mErrorCode;
            // Code 0 delivers the text and returns false. Code 3305 returns true to ask the caller
            // to retry. Every other code is mapped and thrown as EvdaNia, with the numeric code
            // as the message.
            switch (ErrorCode)
            {
                case 0:
                    IsFinishWork = true;
                    if (ResponseMsgHandler != null)
                    {
                        ResponseMsgHandler(GUID, SimpleText, AudioFilePath);
                    }
                    return false;
                case 3300: mErrorCode = SollanoErrorCode.Baidu_ParamError; break;
                // 3301 maps to Baidu_RecognizeFailure, which ConvertAudioToText turns into a false
                // return with no error report.
                case 3301: mErrorCode = SollanoErrorCode.Baidu_RecognizeFailure; break;
                case 3302: mErrorCode = SollanoErrorCode.Baidu_VeriFailure; break;
                case 3303: mErrorCode = SollanoErrorCode.Baidu_ServerError; break;
                case 3304: mErrorCode = SollanoErrorCode.Baidu_GPSError; break;
                case 3305:
                    return true;
                default: mErrorCode = SollanoErrorCode.Baidu_Unknown; break;
            }
            throw new EvdaNia(ErrorCode.ToString(), mErrorCode);
        }

        /// <summary>
        /// Shape of the token reply for JsonConvert; only access_token is read.
        /// </summary>
        public class BaiduTokenObject
        {
            public string access_token { get; set; }
            public string session_key { get; set; }
            public string scope { get; set; }
            public string refresh_token { get; set; }
            public string session_secret { get; set; }
            public int expires_in { get; set; }
        }

        /// <summary>
        /// Serialized as the recognition request body. JsonConvert uses the property names as JSON
        /// keys, so renaming a property changes what the service receives.
        /// </summary>
        public class BaiduParameter
        {
            public string format { get; set; }
            public int rate { get; set; }
            public int channel { get; set; }
            public string token { get; set; }
            public string cuid { get; set; }
            public int len { get; set; }
            public string speech { get; set; }
            public string lan { get; set; }
        }

        /// <summary>
        /// Shape of the recognition reply. err_no selects the outcome, and result holds candidate
        /// texts, of which only the first is used.
        /// </summary>
        public class BaiduResponse
        {
            public string corpus_no { get; set; }
            public string err_msg { get; set; }
            public int err_no { get; set; }
            public List<string> result { get; set; }
            public string sn { get; set; }
        }
    }
}
