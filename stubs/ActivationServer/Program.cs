// Stand-in for the activation server (vauth.html) and the connection-check site that
// SharedFunctions calls. It is a licence server's stand-in: it refuses every request.
using System;
using System.Net;
using System.Text;

namespace ActivationServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine(context.Request.RawUrl);
                byte[] body = Encoding.UTF8.GetBytes("REFUSED");
                context.Response.StatusCode = 200;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
