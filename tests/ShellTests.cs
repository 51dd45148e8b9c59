/*
 * Runs the shell against a loopback listener and checks the first line of the HTTP request it
 * sends, which shows the address it chose and whether demo=1 was added to the query.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class ShellTests
{
    [Fact]
    public void LastHttpAddressWinsAndDemoFlagAddsDemoToTheQuery()
    {
        // An ftp address, two http ones and an upper-case flag: only the last http address is
        // loaded, and the flag still counts.
        string request = Open("LMU Trainer.exe", "ftp://127.0.0.1/x http://127.0.0.1:{0}/first --DEMO http://127.0.0.1:{0}/second");
        // The trailing space ends the path and query, so nothing else may follow demo=1.
        Assert.StartsWith("GET /second?demo=1 ", request);
    }

    [Fact]
    public void DemoInTheExeNameAddsDemoToTheQuery()
    {
        string copy = Path.Combine(Programs.Folder, "LMU Trainer Demo.exe");
        // Overwriting is allowed, so a copy left behind by an aborted run does not fail the test.
        File.Copy(Path.Combine(Programs.Folder, "LMU Trainer.exe"), copy, true);
        try
        {
            Assert.StartsWith("GET /page?demo=1 ", Open("LMU Trainer Demo.exe", "http://127.0.0.1:{0}/page"));
        }
        finally
        {
            File.Delete(copy);
        }
    }

    [Fact]
    public void WithoutDemoTheAddressIsKeptAsGiven()
    {
        Assert.StartsWith("GET /page?a=b ", Open("LMU Trainer.exe", "http://127.0.0.1:{0}/page?a=b"));
    }

    // Starts the shell with the arguments ({0} is the port of a listener on 127.0.0.1), answers
    // its first request and returns that request's first line.
    private static string Open(string exe, string arguments)
    {
        string home = Programs.NewFolder();
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var shell = Programs.Start(exe, string.Format(arguments, ((IPEndPoint)listener.LocalEndpoint).Port), home, Path.Combine(home, "data"));
        try
        {
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(60000), "The shell sent no request.");
            using (TcpClient client = accept.Result)
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            {
                string request = reader.ReadLine();
                // A minimal complete answer, so the shell's load finishes normally before the
                // shell is killed.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/html\r\n\r\nserved by the test");
                client.GetStream().Write(answer, 0, answer.Length);
                return request;
            }
        }
        finally
        {
            Programs.End(shell.Id);
            listener.Stop();
            Directory.Delete(home, true);
        }
    }
}
