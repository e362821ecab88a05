// Runs the built server on 127.0.0.1 in a new folder and uploads to it.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

string dir = Directory.CreateTempSubdirectory().FullName, outText = File.ReadAllText("src/out.txt");
File.Copy("src/out.txt", dir + "/out.txt");
using var server = Process.Start(new ProcessStartInfo("dotnet", [Path.GetFullPath("src/bin/Debug/net10.0/server.dll"), "127.0.0.1"])
    { WorkingDirectory = dir, RedirectStandardOutput = true })!;
var lines = new BlockingCollection<string?>();
server.OutputDataReceived += (_, e) => lines.Add(e.Data);
server.BeginOutputReadLine();
int passed = 0, failed = 0;
void Check(string name, bool ok)
{
    if (ok) passed++; else { failed++; Console.WriteLine("FAIL " + name); }
}
try
{
    // Sizes shrink, so bytes left over from a longer earlier upload would fail the stored check.
    foreach (int size in new[] { 5000, 1000, 0 })
    {
        byte[] sent = new byte[size], buf = new byte[4096];
        Random.Shared.NextBytes(sent);
        using var client = new TcpClient();
        // Retries every 100 ms while the server starts up; after 100 failures the filter lets the
        // exception through and finally kills the server.
        for (int i = 0; !client.Connected; i++)
            try { client.Connect("127.0.0.1", 2200); }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        client.Client.Send(sent);
        client.Client.Shutdown(SocketShutdown.Send);
        Check(size + " bytes: prints 1", lines.TryTake(out string? line, 10000) && line == "1");
        var reply = new MemoryStream();
        // A receive that times out throws, which ends the read with whatever arrived so far.
        client.Client.ReceiveTimeout = 500;
        try { for (int n; (n = client.Client.Receive(buf)) > 0;) reply.Write(buf, 0, n); }
        catch (SocketException) { }
        // An empty upload must get no answer.
        Check(size + " bytes: answer", size > 0 ? Encoding.UTF8.GetString(reply.ToArray()).StartsWith(outText) : reply.Length == 0);
        byte[]? stored = null;
        for (int i = 0; stored == null && i < 50; i++)
            try { stored = File.ReadAllBytes(dir + "/C:\\face.jpg"); }
            catch (IOException) { Thread.Sleep(100); } // the server holds it open until it has all
        Check(size + " bytes: stored", stored?.SequenceEqual(sent) == true);
    }
}
finally
{
    server.Kill();
}
Console.WriteLine($"{passed} passed, {failed} failed");
return failed == 0 ? 0 : 1;
