/*
 * Accepts TCP connections one at a time on port 2200, at the address in the first argument or a
 * default, and saves each connection's incoming bytes to a fixed file. After each chunk received,
 * it sends back the whole of out.txt. When the client closes, it prints "1", closes the file and
 * waits a second before accepting again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace server
{
    class Program
    {
        static void Main(string[] args)
        {
            IPAddress ipAd = IPAddress.Parse(args.Length > 0 ? args[0] : "203.0.113.10"); 
            TcpListener listener = new TcpListener(ipAd, 2200);  
            listener.Start();  
            while(true)
            {
                Socket S = listener.AcceptSocket();  
                NetworkStream strm = new NetworkStream(S);  
                int recv = 0;  
                int length = 1024;  
                byte[] buf = new byte[length];
                lock (S)
                {
                    // File.Create truncates, so each connection replaces the previous connection's
                    // data.
                    Stream sw = File.Create("C:\\face.jpg");
                    try { while (true)  
                    {
                        // Read returns 0 only after the client closes, so the zero-byte write just
                        // before the break adds nothing.
                        recv = strm.Read(buf, 0, length);
                        sw.Write(buf,0,recv);  
                        if (recv == 0) // the client has disconnected from the server
                        {  
                            Console.WriteLine("1");
                            break; 
                        }  

                        using Stream fout = File.OpenRead("out.txt");
                        byte[] reply = new byte[fout.Length];
                        fout.Read(reply, 0, (int)fout.Length);
                        strm.Write(reply,0,reply.GetLength(0));
                    }
                    } catch (IOException) { }
                    sw.Close();
                }

                S = null;
                Thread.Sleep(1000);
            }
        }
    }
}
