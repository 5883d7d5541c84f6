/*
 * Handles requests one at a time in an endless loop. Each body is read as UTF-8, passed to
 * HotelHandler.ProcessRequest, and the returned text is sent back as UTF-8 XML. Nothing catches
 * exceptions, so a failing request ends the loop and the program.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Handler
{
    /// <summary>Serves HotelHandler over HTTP: each POSTed body is one request, the answer is written back.</summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            // A prefix given as the first argument must end in '/', as HttpListener requires.
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8080/");
            listener.Start();
            Console.WriteLine("Listening on " + string.Join(", ", listener.Prefixes));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(new HotelHandler().ProcessRequest(body));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
