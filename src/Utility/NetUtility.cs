/*
 * HTTP helpers: ReturnResult and ReturnException write a finished response into an ASP.NET
 * HttpContext, and two client methods send a request with HttpWebRequest and return the response
 * body as text. PostDataToAvailableSite encodes key and value pairs as a form body.
 * GetDataFromAvailableSite takes a prebuilt parameter string and puts it in the query string for
 * GET, or in the body for any other method. Both clients use a 60-second timeout, no proxy and a
 * fixed browser-like user agent, and rethrow any failure to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using System.Web;

namespace FenviVo.Utility
{
    public class NetUtility
    {
        /// <summary>
        /// Writes the text with status 200 and flushes it so the client receives it right away.
        /// </summary>
        public static void ReturnResult(ref HttpContext context, ref String ReturnValue, String ContentType = "text/plain")
        {
            context.Response.ContentType = ContentType;
            context.Response.StatusCode = 200;
            context.Response.Write(ReturnValue);
            context.Response.Flush();
        }
        /// <summary>
        /// Writes the bytes as Base64 text rather than raw bytes, e.g. bytes 1, 2, 3 become AQID,
        /// so the client must decode that text.
        /// </summary>
        public static void ReturnResult(ref HttpContext context, ref Byte[] OutputByteData, String ContentType)
        {
            context.Response.ContentType = ContentType;
            context.Response.StatusCode = 200;
            context.Response.Write(Convert.ToBase64String(OutputByteData));
            context.Response.Flush();
        }
        /// <summary>
        /// Status 500 with the message and stack trace as plain text; unlike ReturnResult, this
        /// does not flush.
        /// </summary>
        public static void ReturnException(ref HttpContext context, ref Exception ex)
        {
            context.Response.ContentType = "text/plain";
            context.Response.StatusCode = 500;
            context.Response.Write(ex.Message + "[例外發生時呼叫堆疊]" + ex.StackTrace);
        }
        
        ///<summary>
        ///送出一組資料至指定網站處理,並回傳值，送出資料格式：application/x-www-form-urlencoded
        ///</summary>
        ///<param name="URL">目標傳輸網址</param>
        ///<param name="Params">送出參數(key,val)，例如："key1=val1&key2=val2&key3=val3..."</param>
        ///<param name="HTTPMethod">HTTP方式，POST or GET</param>
        public static String PostDataToAvailableSite(String URL, IEnumerable<clsKeyValue> Params, String HTTPMethod = "POST")
        {
            
                try
                {
                    String Value = String.Empty;
                    HttpWebRequest HTTPWebReq = (HttpWebRequest)HttpWebRequest.Create(URL);
                    // ParseQueryString on an empty string yields an empty collection whose
                    // ToString builds a URL-encoded key=value&key=value string.
                    System.Collections.Specialized.NameValueCollection Parameter= HttpUtility.ParseQueryString(String.Empty);

                    // Timeout is in milliseconds, so 60000 is 60 seconds.
                    HTTPWebReq.Timeout = 60000;
                    HTTPWebReq.Method = HTTPMethod;
                    HTTPWebReq.ContentType = "application/x-www-form-urlencoded";
                    HTTPWebReq.UserAgent =
                        "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; Windows NT 5.2; Windows NT 6.0; Windows NT 6.1; SV1;" +
                        " .NET CLR 1.1.4322; .NET CLR 2.0.50727; MS-RTC LM 8; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022;" +
                        " .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729; .NET CLR 4.0C; .NET CLR 4.0E)";

                    // A null Proxy sends the request directly instead of through the system
                    // default proxy.
                    HTTPWebReq.Proxy = null;
                    // Closes the connection after the response instead of keeping it for reuse.
                    HTTPWebReq.KeepAlive = false;

                    try
                    {
                        // With no parameters no body is written at all, even for POST.
                        if (Params != null && Params.Count() > 0)
                        {
                            //組成key=value&key=value的字串
                            foreach (clsKeyValue KeyValue in Params)
                            {
                                // Values are converted with ToString and URL-encoded by the
                                // collection, e.g. a=1 and b=x y give a=1&b=x+y.
                                Parameter.Add(KeyValue.strKey, KeyValue.objValue.ToString());
                            }
                            // The form string is sent as UTF-8 bytes.
                            Byte[] PostByteData = System.Text.UTF8Encoding.UTF8.GetBytes(Parameter.ToString());

                            //送出POST
                            using (Stream sm = HTTPWebReq.GetRequestStream())
                            {
                                sm.Write(PostByteData, 0, PostByteData.Length);
                            }
                        }
                        //取得遠端回應
                        using (WebResponse response = HTTPWebReq.GetResponse())
                        {
                            //取得回應內容
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                //讀取處理結果
                                StreamReader Reader = new StreamReader(responseStream);

                                Value = Reader.ReadToEnd();
                                response.Close();

                                return Value;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        // Runs after the response has been read and returned, and ends the request
                        // on both the success and the failure path.
                        if (HTTPWebReq != null) { HTTPWebReq.Abort(); }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    GC.Collect();
                }

           
        }

        ///<summary>
        ///以GET方式送出一組資料至特定網站處理,並回傳值，送出資料格式：application/x-www-form-urlencoded
        ///</summary>
        ///<param name="URL">目標傳輸網址</param>
        ///<param name="Params">送出參數(key,val)，例如："key1=val1&key2=val2&key3=val3..."</param>
        ///<param name="HTTPMethod">HTTP方式，POST or GET</param>
        public static String GetDataFromAvailableSite(String URL, String Params, String HTTPMethod="GET")
        {
           
                try
                {
                    String Value = String.Empty;
                    // With GET the parameters go in the URL's query string; with any other method in the body.
                    Boolean SendAsQuery = String.Equals(HTTPMethod, "GET", StringComparison.OrdinalIgnoreCase) && !String.IsNullOrEmpty(Params);
                    // Example: URL page?a=1 with Params b=2 and GET becomes page?a=1&b=2, and page
                    // alone becomes page?b=2; the GET test ignores case.
                    HttpWebRequest HTTPWebReq = (HttpWebRequest)HttpWebRequest.Create(SendAsQuery ? URL + (URL.Contains("?") ? "&" : "?") + Params : URL);
                    // For methods other than GET, Params goes into the body exactly as given, so
                    // it must already be encoded, and unlike PostDataToAvailableSite no content
                    // type is set.
                    String Parameter = SendAsQuery ? String.Empty : Params;

                    HTTPWebReq.Timeout = 60000;
                    HTTPWebReq.Method = HTTPMethod;
                    HTTPWebReq.UserAgent =
                        "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; Windows NT 5.2; Windows NT 6.0; Windows NT 6.1; SV1;" +
                        " .NET CLR 1.1.4322; .NET CLR 2.0.50727; MS-RTC LM 8; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022;" +
                        " .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729; .NET CLR 4.0C; .NET CLR 4.0E)";

                    HTTPWebReq.Proxy = null;

                    try
                    {
                        if (!String.IsNullOrEmpty(Parameter))
                        {
                            Byte[] PostByteData = System.Text.UTF8Encoding.UTF8.GetBytes(Parameter);

                            //送出POST
                            using (Stream sm = HTTPWebReq.GetRequestStream())
                            {
                                sm.Write(PostByteData, 0, PostByteData.Length);
                            }
                        }
                        //取得遠端回應
                        using (WebResponse response = HTTPWebReq.GetResponse())
                        {
                            //取得回應內容
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                //讀取處理結果
                                StreamReader Reader = new StreamReader(responseStream);

                                Value = Reader.ReadToEnd();
                                response.Close();

                                return Value;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            
        }
    }
}
