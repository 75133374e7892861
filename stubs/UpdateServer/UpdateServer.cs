// Stand-in for the maker's update web service, which can't be had here. Listens on 127.0.0.1 only.
//   GET  any path:  answers the update feed from the feed file (read at each request), and logs the query
//                   (machine values and reported item states) to the console.
//   POST any path:  accepts a health log file uploaded by libHealth's CPostLogFile (multipart/form-data, gzip)
//                   and writes it to the log folder as <sFileOrig>.gzip.
// Usage: UpdateServer.exe <feed file> <log folder> [port, default 8093]
using System;
using System.IO;
using System.Net;
using System.Text;

namespace UpdateServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string sPathFeed = args[0];
            string sDirLogs = args[1];
            string sPort = (args.Length > 2) ? args[2] : "8093";
            Directory.CreateDirectory(sDirLogs);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + sPort + "/");
            listener.Start();
            Console.WriteLine("Update server stand-in on http://127.0.0.1:{0}/", sPort);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string sResp;
                try
                {
                    Console.WriteLine("{0} {1}", ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery);
                    sResp = (ctx.Request.HttpMethod == "POST") ? SaveLogFile(ctx.Request, sDirLogs) : File.ReadAllText(sPathFeed);
                }
                catch (Exception exc)
                {
                    ctx.Response.StatusCode = 500;
                    sResp = exc.Message;
                }
                byte[] rgbResp = Encoding.UTF8.GetBytes(sResp);
                ctx.Response.OutputStream.Write(rgbResp, 0, rgbResp.Length);
                ctx.Response.Close();
            }
        }

        // The body is one multipart part: boundary line, headers, empty line, file bytes, CRLF boundary "--".
        private static string SaveLogFile(HttpListenerRequest req, string sDirLogs)
        {
            MemoryStream ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            byte[] rgbBody = ms.ToArray();
            string sBody = Encoding.GetEncoding("ISO-8859-1").GetString(rgbBody);
            string sBoundary = "\r\n" + sBody.Substring(0, sBody.IndexOf("\r\n"));
            int nStart = sBody.IndexOf("\r\n\r\n") + 4;
            int nEnd = sBody.IndexOf(sBoundary, nStart);

            string sName = Path.GetFileName(req.QueryString["sFileOrig"]) + ".gzip";
            using (FileStream fs = File.Create(Path.Combine(sDirLogs, sName)))
            {
                fs.Write(rgbBody, nStart, nEnd - nStart);
            }
            Console.WriteLine("saved {0} ({1} bytes)", sName, nEnd - nStart);
            return "<PostFileOk/>";
        }
    }
}
