// Stand-in for the ntfy server, for runs and tests on this machine: it listens on 127.0.0.1 at the
// port (or http:// address) it is given, takes POST /<topic> with the message as the request body,
// prints the topic and the message as a subscriber would see them, and answers 200.
using System;
using System.IO;
using System.Net;

class Program
{
    static void Main(string[] args)
    {
        string address = args.Length > 0 ? args[0] : "8080";
        if (!address.StartsWith("http://"))
            address = $"http://127.0.0.1:{address}/";

        var listener = new HttpListener();
        listener.Prefixes.Add(address.TrimEnd('/') + "/");
        listener.Start();
        Console.WriteLine($"ntfy stand-in listening on {address}");

        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            using var reader = new StreamReader(context.Request.InputStream);
            Console.WriteLine($"Topic: {context.Request.Url.AbsolutePath.TrimStart('/')}\n{reader.ReadToEnd()}\n");
            context.Response.Close();
        }
    }
}
