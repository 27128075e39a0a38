/*
 * Performs HTTP GET requests through a replaceable HttpClient and tracks the page address the
 * session is on. Each DownloadString overload funnels into UploadData, which clones the client,
 * applies the referer and extra headers, and downloads the bytes. On a WebException it calls
 * itself again, up to three more times. After a successful download, ReGetCurrentUrl updates Url,
 * and that Url is the default referer of the next request, so calls made in sequence act like
 * navigating from page to page. The bytes are decoded with HtmEncoding and kept in CurHtml.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Web;
using System.Security.Cryptography;
using HouseClient;
using System.Threading;

namespace HouseClient
{
    [Serializable]
    public class SimpleHousePostData
    {
        /// <summary>
        /// Per-instance random source for the short pause before each request.
        /// </summary>
        private System.Random ran = new Random();
        public SimpleHousePostData(HttpClient wc)
            : this(Encoding.UTF8, wc)
        {

        }
        public SimpleHousePostData(Encoding encoding,HttpClient wc)
            : this("application/x-www-form-urlencoded", encoding,wc)
        {

        }

        public SimpleHousePostData(string formContentType, Encoding encoding,HttpClient wc)
        {
            _wc = wc;
            // Must come after the _wc assignment, because the setter also writes the encoding into
            // BrowseModel, which would still be null before it.
            HtmEncoding = encoding; 
            _formContentType = formContentType;
        }

        private Encoding _encoding = Encoding.UTF8;
        private string _formContentType;
        private object _uploadLock = new object();
        /// <summary>
        /// Address of the most recent request. A successful download can replace it with the
        /// redirect target or response URI, and it serves as the referer when none is passed.
        /// </summary>
        public string Url = "";


        public string CurHtml = null;

        /// <summary>
        /// 显性的浏览模式
        /// 可以改变更新
        /// </summary>
        public HttpClient BrowseModel { get { return _wc; } set { _wc = value; } }


        private HttpClient _wc;
        /// <summary>
        /// Built from the current clock ticks in hex, so each read can return a different value.
        /// </summary>
        public string Boundary
        {
            get
            {
                return "----------------------------" + DateTime.Now.Ticks.ToString("x");
            }
        }

        /// <summary>
        /// 设置或获取最后访问的网页时所使用的编码。
        /// </summary>
        public Encoding HtmEncoding
        {
            get
            {
                return this._encoding;
            }

            set
            {
                this._encoding = value;
                this.BrowseModel.Encoding =  value;
            }
        }
        private bool isResponse = true;
        /// <summary>
        /// When false, a successful download returns right after the bytes arrive, without updating
        /// Url from the response.
        /// </summary>
        public bool IsResponse
        {
            get { return isResponse; }
            set { isResponse = value; }
        }
        /// <summary>GET请求并获取返回的Html</summary>
        /// <param name="url">需要请求的URL</param>
        /// <returns>返回的Html</returns>
        public string DownloadString(string url)
        {
            return this.DownloadString(url, Url);
        }

        /// <summary>GET请求并获取返回的Html</summary>
        /// <param name="url">需要请求的URL</param>
        /// <returns>返回的Html</returns>
        public string DownloadString(string url, string referer)
        {
            string sHtm = null;
            string msg = null;
            // Headers are null here, so UploadData sets the client's user agent to null. The
            // success flag and message are dropped and only the body is returned.
            this.DownloadString(url, referer, null,out sHtm,out msg);
            return sHtm;
        }
        /// <summary>GET请求并获取返回的Html</summary>
        /// <param name="url">需要请求的URL</param>
        /// <param name="responseBody">返回的正确的Html页面,只有在正确返回成功时才有值</param>
        /// <param name="msg">返回的消息，如果方法出现表错误，则这里返回错误消息</param>
        /// <returns>是否返回正确的Html</returns>
        public bool DownloadString(string url, string referer,Dictionary<string,string> heads,out string responseBody, out string msg)
        {
            return this.DownloadString(new Uri(url), referer, heads, out responseBody, out msg);
        }
        /// <summary>GET请求并获取返回的Html</summary>
        /// <param name="url">需要请求的URL</param>
        /// <param name="responseBody">返回的正确的Html页面,只有在正确返回成功时才有值</param>
        /// <param name="msg">返回的消息，如果方法出现表错误，则这里返回错误消息</param>
        /// <returns>是否返回正确的Html</returns>
        public bool DownloadString(Uri url, string referer, Dictionary<string, string> heads, out string responseBody, out string msg)
        {
            // responseData can also hold an error response body read in UploadData, so
            // responseBody can be non-null when the result is false. CurHtml is overwritten on
            // every call, with null when no bytes came back.
            byte[] responseData = null;
            responseBody = null;
            bool bFlag = UploadData(url, referer, heads, out responseData, out msg,0);
            if (responseData != null)
            {
                responseBody = _encoding.GetString(responseData);
            }
            CurHtml = responseBody;
            return bFlag;
        }

       
        /// <summary>
        /// reTryCount is 0 on the first call and rises by one after each WebException.
        /// </summary>
        private bool UploadData(Uri uploadUrl, string referer, Dictionary<string, string> heads, out byte[] responseBytes, out string msg,int reTryCount)
        {
            Url = uploadUrl.AbsoluteUri;
            // Waits a random 30 to 99 milliseconds before each attempt, retries included.
            System.Threading.Thread.Sleep(ran.Next(30,100));
            bool bFlag = false;
            msg = "";
            responseBytes = null;
            // The clone also replaces _wc, so the header and user-agent settings below are applied
            // to the client that BrowseModel and later calls see.
            HttpClient clone = _wc.Clone();
            _wc = clone;
            // On the first retry the IsGip flag is cleared on the client used for that attempt.
            if (reTryCount == 1)
            {
                clone.IsGip = false;
            }
            
            if (!string.IsNullOrEmpty(referer))
            {
                // A trailing CRLF is added to the referer before it is set, and a value the client
                // rejects is ignored.
                if (!referer.EndsWith("\r\n"))
                {
                    referer = referer + "\r\n";
                }
                try
                {
                    _wc.Headers["Referer"] = referer;
                }
                catch
                { }
            }
            // A User-Agent entry goes to the UserAgent property and every other entry to Headers.
            // With no heads the user agent is set to null.
            if (heads != null)
            {
                foreach (var item in heads)
                {
                    if (item.Key == "User-Agent")
                    {
                        _wc.UserAgent = item.Value;
                        continue;
                    }
                    _wc.Headers[item.Key] = item.Value;
                }
            }
            else
            {
                _wc.UserAgent = null;
            }
            

            try
            {
                LogManager.Error("Get:" + uploadUrl);
                responseBytes = _wc.DownloadData(uploadUrl);
                if (!this.IsResponse)
                {
                    return true;
                }
                ReGetCurrentUrl();
                bFlag = true;
            }
            catch (WebException webEx)
            {
                // When the server sent an error response with a positive ContentLength, that many
                // bytes of its body are read into responseBytes before the response is closed.
                // With an unknown or zero length nothing is read.
                if (webEx != null && webEx.Response != null)
                {
                    var errReader = webEx.Response.GetResponseStream();
                    long length = webEx.Response.ContentLength;
                    if (length > 0)
                    {
                        responseBytes = new System.IO.BinaryReader(errReader).ReadBytes((int)length);
                    }
                    var httpResponse = (webEx.Response as HttpWebResponse);
                    LogManager.Error("触发了WebException类型的异常,状态码:" + httpResponse.StatusCode + ",描述:" + httpResponse.StatusDescription + Environment.NewLine + ",地址:" + uploadUrl.ToString() + Environment.NewLine + ",错误:" + webEx.ToString() + Environment.NewLine);
                    webEx.Response.Close();
                }
                msg = webEx.Message;
                // The first failure raises the count to 1 and recurses, and the fourth raises it
                // to 4 and falls through to return false. A request is therefore tried at most
                // four times, and the caller gets the last attempt's msg and bytes.
                reTryCount ++;
                LogManager.Error("触发了WebException类型的异常,地址:" + uploadUrl.ToString() + Environment.NewLine + ",错误:" + webEx.ToString());
                //请求失败时重新连接,最多重试三次。
                if (reTryCount < 4)
                {
                    return UploadData(uploadUrl, referer, heads, out responseBytes, out msg,reTryCount);
                }
            }
            catch (Exception ex)
            {
                // Other exceptions are not retried; the method returns false with the exception
                // message.
                msg = ex.Message;
                LogManager.Error("地址为：" + uploadUrl + "，错误：" + ex.ToString());
            }
            return bFlag;
        }

        private string ReGetCurrentUrl()
        {
            string url = _wc.Response.Headers["Location"];
            if (!string.IsNullOrEmpty(url))
            {
                //相对地址
                if (url.StartsWith("/"))
                {
                    Uri reqUrl = new Uri(Url);
                    url = reqUrl.Scheme + "://" + reqUrl.Authority + url;
                }
                Url = url;
            }
            else if (_wc.Response.ResponseUri != null && !string.IsNullOrEmpty(_wc.Response.ResponseUri.AbsoluteUri))
            {
                Url = _wc.Response.ResponseUri.AbsoluteUri;
            }
            LogManager.Error("Re Location:" + Url);
            return url;
        }
    }
}
