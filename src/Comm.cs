/*
 * Fetches web pages and files over HTTP and saves them to disk. Html reads a page as text and,
 * when no encoding is given, first asks GetPageEncoding to guess one from the response header or a
 * meta tag. Both Download overloads first call GetCurrentPath to turn the URL into a folder tree
 * under the target directory. They then use IsInsideFolder to refuse any target that resolves
 * outside the directory the caller passed. WriteFile saves text with a chosen encoding, and
 * GetFileSize reads a remote file's Content-Length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Net;
using System.IO;

namespace GaltaVel.api
{
    /// <summary>
    /// 这个公共方法，提供输入URL获取网页代码
    /// 提供输入地址和编码格式，保存到指定路径和文件
    /// 提供输入文件地址，和保存文件名，指定编码格式，保存到指定目录
    /// </summary>
    public class Comm
    {
        /// <summary>
        /// 输入URL地址，返回这个网页的所有HTML代码
        /// </summary>
        /// <param name="strLink">需要访问的网页URL地址</param>
        /// 
        /// <param name="encoding">访问网页的编码格式</param>
        /// <returns></returns>
        public static string Html(string strLink,System.Text.Encoding encoding)
        {

            // Stays unassigned until the body is read or the catch sets it, so callers get either
            // the full text or an empty string.
            string finalResult;
            try
            {
                // A null encoding triggers detection, which issues its own request, so the page is
                // fetched twice.
                if (encoding == null)
                {
                    encoding = GetPageEncoding(strLink);
                }

                //用WebRequest创建对象，这个变量后面要用到
                WebRequest request = WebRequest.Create(strLink);

                // Any failure here or in detection, such as a bad URL, DNS or HTTP error, lands in
                // the catch and yields "" rather than an exception.
                WebResponse response = request.GetResponse();
                using (Stream s = response.GetResponseStream())
                {
                        using (StreamReader sr = new StreamReader(s, encoding))
                        {
                            // The whole body is buffered into one string, so memory use grows with
                            // page size.
                            finalResult = sr.ReadToEnd();
                            sr.Close();
                            s.Close();
                            response.Close();
                        }
                }
            
            }
            catch
            {
                //捕捉异常
                finalResult = "";
            }
            // An empty string means either an empty page or a failure; callers cannot tell the two
            // apart.
            return finalResult;
            
        }

        /// <summary>
        /// 把代码写到同目录下的指定的文件中
        /// </summary>
        /// <param name="Path">保存网页的物理路径</param>
        /// <param name="Strings">网页代码</param>
        /// <param name="encode">保存网页的编码</param>
        public static void WriteFile(string Path,string Strings,System.Text.Encoding encode)
        {
            // The file is created first only when missing; the writer below opens it either way.
            if (!File.Exists(Path))
            {
                //如果文件不存在则使用File.Create方法创建该文件,Crreate方法创建文件后会打开它,因此使用close将其关闭
                FileStream f = File.Create(Path);
                f.Close();
            }
            ////使用StreamWriter将网页内容写入指定文件
            StreamWriter FileWriter = new StreamWriter(Path, false, encode);
            // The writer was opened with append set to false, so any earlier contents are
            // replaced, not extended.
            FileWriter.Write(Strings);
            FileWriter.Close();
            FileWriter.Dispose();
        }


        /// <summary>
        /// 从Url得到相应的文件
        /// </summary>
        /// <param name="url">需要下载的文件的网络地址</param>
        /// <param name="dir">需要保存到服务器上的物理路径</param>
        /// <returns></returns>
        public static bool Download(string url, string dir)
        {
            // The caller's directory is kept before GetCurrentPath extends it, so the containment
            // check is made against what was actually passed.
            string baseDir = dir;
            GetCurrentPath(ref url,ref dir);
            WebClient wc = new WebClient();
            try
            {

                string filename = url.Substring(url.LastIndexOf("/") + 1);

                // A file name that resolves elsewhere once combined, such as one holding "..\"
                // segments, makes the method return false without downloading.
                if (!IsInsideFolder(baseDir, dir + filename))
                {
                    wc.Dispose();
                    return false;
                }
                // The target is the host-and-path folder built by GetCurrentPath plus the file
                // name, e.g. "D:\save\example.com\a\b\file.jpg".
                wc.DownloadFile(url, dir + filename); //通过WebClient对象下载文件
                wc.Dispose();
                return true;
            }
            catch
            {
                wc.Dispose();
                return false;
            }
        }

        /// <summary>
        /// 从Url得到相应的文件
        /// </summary>
        /// <param name="url">需要下载的文件的网络地址</param>
        /// <param name="dir">需要保存到服务器上的物理路径</param>
        /// <param name="filename">保存到服务器的文件名</param>
        /// <returns></returns>
        public static bool Download(string url, string dir,string filename)
        {
            // As in the other overload, but the caller supplies the file name, so only
            // IsInsideFolder decides whether it may escape the folder tree.
            string baseDir = dir;
            GetCurrentPath(ref url, ref dir);
            WebClient wc = new WebClient();
            try
            {
                if (!IsInsideFolder(baseDir, dir + filename))
                {
                    wc.Dispose();
                    return false;
                }
                wc.DownloadFile(url, dir + filename); //通过WebClient对象下载文件
                wc.Dispose();
                return true;
            }
            catch 
            {
                wc.Dispose();
                return false;
            }
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            // A null base means the current directory, because GetFullPath resolves "." against
            // it.
            baseDir = baseDir ?? ".";
            // Forward slashes become backslashes and a trailing backslash is added so "C:\save" does not
            // accept paths under "C:\saved".
            if (!baseDir.EndsWith(@"\"))
            {
                baseDir = baseDir.Replace("/", @"\") + @"\";
            }
            // GetFullPath collapses "." and ".." segments, so both sides are compared in resolved
            // form.
            string root = Path.GetFullPath(baseDir);
            // Appends the separator again if the resolved root lacks one, so the prefix test keeps
            // ending on a folder boundary.
            if (!root.EndsWith(@"\"))
            {
                root += @"\";
            }
            // The comparison ignores case, so "D:\Save\" and "d:\save\" are treated as the same
            // root.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void GetCurrentPath(ref string url, ref string dir)
        {
            // Every exception is swallowed, so any changes to url or dir made before the failure
            // stay, and the caller carries on with them.
            try
            {

                if (url.Contains("?"))
                {
                    // Drops everything from the first "?" onward, so the query string takes no
                    // part in the file name or folders.
                    url = url.Remove(url.IndexOf("?"), url.Length - url.IndexOf("?"));
                }
                if (!dir.EndsWith(@"\"))
                {
                    dir = dir.Replace("/", @"\") + @"\";
                }
                Uri uri = new Uri(url);
                string host = uri.Host + "\\";
                // Removing "//" leaves "http:example.com/a/b/file.jpg", so the first remaining
                // slash is the one just after the host.
                string others = url.Replace("//", "");
                int begin = others.IndexOf("/");
                int end = others.LastIndexOf("/");
                // Keeps the text from after that slash up to and including the last one, e.g.
                // "a/b/"; for a URL with no path segments it yields an empty string.
                others = others.Substring(begin + 1, end - begin);
                others = others.Replace("/", @"\"); ////值如： BusinessContentFile/2008-02-20/
                dir = dir + host + others;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);// 如果不存在，自动创建
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// 输入URL地址，返回相应的编码格式，如果无法识别，则默认为ASCII
        /// </summary>
        /// <param name="url">需要查看的网站的URL地址，通常为PHP格式</param>
        /// <returns>指定网站的编码格式，通常为UTF-8和GB2312格式</returns>
        public static System.Text.Encoding GetPageEncoding(string url)
        {

            // Unlike Html, failures here are not caught, so a bad URL or HTTP error throws to the
            // caller.
            WebRequest webrequest = WebRequest.Create(url);
            WebResponse webresponse = webrequest.GetResponse();
            // The response is released even when reading its body fails partway.
            using (webresponse)
            {
                string strcharSet = null;
                string contentType = webresponse.Headers["content-type"];
                if (contentType != null)
                {
                    contentType = contentType.ToLower(); 
                    // The charset is taken from the first "=" onward, e.g. "text/html;
                    // charset=utf-8" gives "utf-8"; this branch runs only when "charset" is not at
                    // the very start.
                    if (contentType.IndexOf("charset") > 0)                
                    {
                        strcharSet = contentType.Substring(contentType.IndexOf("=") + 1);
                    }
                }
                if (strcharSet == null)
                {
                    // Reached only when the header named no charset; the body is then scanned line
                    // by line, so a meta tag split across lines is not found.
                    Stream streamReceive = webresponse.GetResponseStream();
                    StreamReader streamReaderReceive = new StreamReader(streamReceive);
                    string read;
                    // For content="text/html; charset=gb2312" the named group captures "gb2312",
                    // stopping before the closing quote that matches the opening one.
                    System.Text.RegularExpressions.Regex regexCharSet = new System.Text.RegularExpressions.Regex("<meta.*? content=(['\"]?).*?charset=(?<code>[^\\s]+)\\1.*?>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    while ((read = streamReaderReceive.ReadLine()) != null)
                    {
                        if (regexCharSet.IsMatch(read))
                        {
                            System.Text.RegularExpressions.Match match = regexCharSet.Match(read);
                            strcharSet = match.Groups["code"].Value;
                            break;
                        }
                    }
                }

                // ASCII is the result when no charset was found and when the found name is
                // unknown, since GetEncoding throws for names it does not recognise.
                System.Text.Encoding charSetEncoding = System.Text.Encoding.ASCII;
                if (strcharSet != null)
                {
                    try
                    {
                        charSetEncoding = System.Text.Encoding.GetEncoding(strcharSet);
                    }
                    catch
                    {
                        charSetEncoding = System.Text.Encoding.ASCII;
                    }
                }
                try
                {
                    // Closing early is harmless; the using block disposes the response again on
                    // exit.
                    webresponse.Close();
                }
                catch (Exception) { }
                return charSetEncoding;
            }
        }

        /// <summary>
        /// 提供配置好的HttpWebRequest对象
        /// </summary>
        /// <param name="url">访问的URL地址</param>
        /// <returns></returns>
        private static HttpWebRequest GetRequest(string url)
        {
            HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create(url);
            // Sends the credentials of the current security context, so servers that require
            // Windows authentication may accept the request.
            req.Credentials = CredentialCache.DefaultCredentials; //设置身份验证信息
            return req;
        }

        /// <summary>
        /// 返回远程文件的长度
        /// </summary>
        /// <param name="url">访问URL地址，直接访问文件即可</param>
        /// <returns>返回文件大小,两种情况会返回0:1、操作无权限  2、连接失败</returns>
        public static long GetFileSize(string url)
        {
            HttpWebResponse response = null;
            // Always overwritten or bypassed, since success assigns ContentLength and failure
            // returns 0.
            long fileSize = -1;
            try
            {
                response = (HttpWebResponse)GetRequest(url).GetResponse();
                // HttpWebResponse reports -1 when the server sends no Content-Length, so callers
                // can see -1, 0 or the real size.
                fileSize = response.ContentLength;
            }
            catch
            {
                // The finally block still runs after this return, so a response that was obtained
                // is closed.
                return 0;
            }
            finally
            {
                if (response != null)
                {
                    response.Close(); //释放对象
                }
            }
            return fileSize;
        }
    }
}
