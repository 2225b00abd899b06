/*
 * Fetches the page at the first argument's URL and prints its detected encoding and size. It saves
 * the page's HTML as page.html in the folder given second, then downloads the URL into that folder
 * too.
 */
using System;
using System.IO;
using GaltaVel.api;

namespace GaltaVel.api.Example
{
    // 用法: Example.exe 网页URL 保存目录
    class Program
    {
        static void Main(string[] args)
        {
            string url = args[0];
            string folder = args[1];

            System.Text.Encoding encoding = Comm.GetPageEncoding(url);
            Console.WriteLine("Encoding: " + encoding.WebName);
            Console.WriteLine("GetFileSize: " + Comm.GetFileSize(url));

            string page = Path.Combine(folder, "page.html");
            Comm.WriteFile(page, Comm.Html(url, null), encoding);
            Console.WriteLine("WriteFile: " + page);

            Console.WriteLine("Download: " + Comm.Download(url, folder));
        }
    }
}
