/*
 * Tests Comm against a real local HTTP server. A static constructor starts an HttpListener on a
 * free loopback port. Each test registers its responses through Serve before calling Comm, so the
 * listener thread and the tests share the Pages table. Paths that were never registered get a 404,
 * which the tests use to check Comm's empty, false and zero results. Download tests write under a
 * relative dl folder with Windows separators and delete the expected files first, so a stale copy
 * from an earlier run cannot pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GaltaVel.api;
using Xunit;

namespace GaltaVel.api.Tests
{
    public class CommTests
    {
        // 测试自己在 127.0.0.1 的空闲端口上起一个 HttpListener，按路径返回各测试设定的内容，其余为 404
        static readonly Dictionary<string, Tuple<string, byte[]>> Pages = new Dictionary<string, Tuple<string, byte[]>>();
        /// <summary>
        /// Field initializers run in textual order before the static constructor body, so Root
        /// already holds the chosen port when it is added as the listener prefix.
        /// </summary>
        static readonly string Root = "http://127.0.0.1:" + FreePort() + "/";
        static readonly Encoding Gb2312 = Encoding.GetEncoding("gb2312");

        static CommTests()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Root);
            listener.Start();
            // Requests are answered one at a time on a background thread, which does not keep the
            // test process alive after the tests finish.
            new Thread(() => { while (true) Respond(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port. The probe is stopped at once so
        /// HttpListener can take the port, or so nothing listens on it in
        /// GetFileSize_ReturnsContentLengthElseZero.
        /// </summary>
        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static void Respond(HttpListenerContext context)
        {
            Tuple<string, byte[]> page;
            // The lock is needed because Serve adds entries from test threads while this listener
            // thread reads them; an unregistered path leaves page null.
            lock (Pages) Pages.TryGetValue(context.Request.Url.AbsolutePath, out page);
            if (page == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                context.Response.ContentType = page.Item1;
                // Content length is set before the body is written, and GetFileSize expects it
                // back, for example 5 for a five-byte body.
                context.Response.ContentLength64 = page.Item2.Length;
                context.Response.OutputStream.Write(page.Item2, 0, page.Item2.Length);
            }
            context.Response.Close();
        }

        static string Serve(string path, string contentType, byte[] body)
        {
            lock (Pages) Pages[path] = Tuple.Create(contentType, body);
            // Turns the path into a URL: "/gb.html" becomes Root + "gb.html", since Root already
            // ends with a slash.
            return Root + path.Substring(1);
        }

        [Fact]
        public void Html_ReadsPageInDetectedOrGivenEncoding()
        {
            string page = "<html><head>\n<meta http-equiv=\"Content-Type\" content=\"text/html; charset=gb2312\">\n</head><body>中文网页</body></html>";
            string url = Serve("/gb.html", "text/html", Gb2312.GetBytes(page));

            Assert.Equal(page, Comm.Html(url, null));
            // A 404 is expected to give an empty string, whether an encoding is passed or left
            // null.
            Assert.Equal("", Comm.Html(Root + "missing.html", Encoding.UTF8));
            Assert.Equal("", Comm.Html(Root + "missing.html", null));
        }

        [Fact]
        public void GetPageEncoding_TakesHeaderCharsetElseAscii()
        {
            Assert.Equal(Encoding.UTF8.WebName, Comm.GetPageEncoding(Serve("/utf8.html", "text/html; charset=utf-8", new byte[0])).WebName);
            // With no charset in the header, Encoding.ASCII is expected; an unknown charset name
            // below must give the same result.
            Assert.Equal(Encoding.ASCII, Comm.GetPageEncoding(Serve("/plain.html", "text/html", Encoding.ASCII.GetBytes("<html></html>"))));
            Assert.Equal(Encoding.ASCII, Comm.GetPageEncoding(Serve("/unknown.html", "text/html; charset=no-such-charset", new byte[0])));
        }

        [Fact]
        public void WriteFile_CreatesOrOverwritesInGivenEncoding()
        {
            string path = Path.Combine(Path.GetTempPath(), "comm-writefile.txt");
            File.Delete(path);

            Comm.WriteFile(path, "中文内容", Gb2312);
            Assert.Equal(Gb2312.GetBytes("中文内容"), File.ReadAllBytes(path));

            // The shorter second write is compared as whole-file bytes, so any leftover from the
            // eight gb2312 bytes written above would fail it.
            Comm.WriteFile(path, "ab", Encoding.ASCII);
            Assert.Equal(Encoding.ASCII.GetBytes("ab"), File.ReadAllBytes(path));
        }

        [Fact]
        public void Download_SavesUnderHostAndPathFolders()
        {
            byte[] body = Encoding.ASCII.GetBytes("file a");
            string url = Serve("/files/a.txt", "text/plain", body);
            string saved = @"dl\127.0.0.1\files\a.txt";
            File.Delete(saved);

            // The query string must not appear in the saved name, which is why saved has no ?v=1.
            Assert.True(Comm.Download(url + "?v=1", "dl"));
            Assert.Equal(body, File.ReadAllBytes(saved));
            Assert.False(Comm.Download(Root + "files/missing.txt", "dl"));

            // 目录中的 "/" 换成 "\"，不被删掉
            File.Delete(@"dl\sub\127.0.0.1\files\a.txt");
            Assert.True(Comm.Download(url, "dl/sub"));
            Assert.Equal(body, File.ReadAllBytes(@"dl\sub\127.0.0.1\files\a.txt"));
        }

        [Fact]
        public void Download_WithFilename_SavesUnderNameInsideFolderOnly()
        {
            byte[] body = Encoding.ASCII.GetBytes("file b");
            string url = Serve("/files/b.txt", "text/plain", body);
            string saved = @"dl\127.0.0.1\files\renamed.txt";
            File.Delete(saved);

            Assert.True(Comm.Download(url, "dl", "renamed.txt"));
            Assert.Equal(body, File.ReadAllBytes(saved));
            // A name that climbs out of the folder is expected to be refused, and no file may
            // appear at the resolved path.
            Assert.False(Comm.Download(url, "dl", "../../x.txt"));
            Assert.False(File.Exists(Path.GetFullPath(@"dl\127.0.0.1\files\../../x.txt")));
        }

        [Fact]
        public void GetFileSize_ReturnsContentLengthElseZero()
        {
            Assert.Equal(5, Comm.GetFileSize(Serve("/size.bin", "application/octet-stream", new byte[5])));
            Assert.Equal(0, Comm.GetFileSize(Root + "missing.bin"));
            Assert.Equal(0, Comm.GetFileSize("http://127.0.0.1:" + FreePort() + "/size.bin"));
        }
    }
}
