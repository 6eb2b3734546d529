/*
 * Runs the wrapper exe as a separate mono process that listens on a localhost HTTP prefix, posts
 * JSON requests to it by action name, and checks the raw reply text. Through IClassFixture, xUnit
 * shares one Server among all ServerTests, so every test talks to the same process, which is
 * killed when the class finishes. Post retries while the process is still starting. Open sends a
 * partial raw request, so tests can drop a connection in the middle of a request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace HQLLanguageServiceWrapper.Tests
{
    /// <summary>
    /// Starts the built exe under mono on a free localhost prefix, as its users do.
    /// </summary>
    public class Server : IDisposable
    {
        /// <summary>
        /// Climbs from the test output folder to the exe's build folder; the failure test also
        /// counts log files here.
        /// </summary>
        public static readonly string ExeDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../bin/Debug/net48"));
        readonly HttpClient client = new HttpClient();
        readonly Process process;
        readonly string prefix;

        public Server()
        {
            // Port 0 makes the OS pick a free port; the probe is stopped at once so the child
            // process can bind that port instead.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            process = Process.Start("mono", new[] { Path.Combine(ExeDir, "HQLLanguageServiceWrapper.exe"), "ignored", prefix });
        }

        public string Post(string action, object body)
        {
            // Until the child listens, the connection fails and .Result throws AggregateException;
            // this retries every 200 ms, up to 50 times (about 10 s), while the process lives, and
            // after that the exception escapes to the test.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // The status code is not checked: tests compare only the body text.
                    return client.PostAsync(prefix + action, new StringContent(JsonSerializer.Serialize(body))).Result.Content.ReadAsStringAsync().Result;
                }
                catch (AggregateException) when (tries < 50 && !process.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Sends a request's head and the start of its body, on a socket whose Close resets the
        /// connection as a client that goes away does.
        /// </summary>
        public Socket Open(string action, string start, int length)
        {
            // Linger on with a zero timeout makes Close send a reset instead of a normal shutdown.
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { LingerState = new LingerOption(true, 0) };
            socket.Connect("localhost", new Uri(prefix).Port);
            // Content-Length gives the full body length while only start is sent, so the server
            // keeps waiting for the rest.
            socket.Send(Encoding.ASCII.GetBytes("POST /" + action + " HTTP/1.1\r\nHost: localhost\r\nContent-Length: " + length + "\r\n\r\n" + start));
            return socket;
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class ServerTests : IClassFixture<Server>
    {
        readonly Server server;

        public ServerTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void CompletionOffersKeywordsAndIdentifiersBeforeThePosition()
        {
            // Pos 32 is just after "cu": "SELECT * " is 9 characters, "FROM customers " 15 more,
            // and "WHERE cu" 8 more.
            string source = "SELECT * FROM customers WHERE cu AND city = 1";
            string reply = server.Post("GetCompletionList", new { Path = "a.hql", Source = source, Pos = "32", Token = "CU" });
            // Token "CU" matches "customers" regardless of case; "city" stands after the position,
            // and "cu" is the word being typed.
            Assert.Contains("{\"Text\":\"customers\",\"Kind\":\"Identifier\"}", reply);
            Assert.DoesNotContain("city", reply);
            Assert.DoesNotContain("\"cu\"", reply);

            reply = server.Post("GetCompletionList", new { Path = "a.hql", Source = source, Pos = "32", Token = "sel" });
            // Only a keyword starts with "sel", so the whole reply is that one entry.
            Assert.Equal("[{\"Text\":\"SELECT\",\"Kind\":\"Keyword\"}]", reply);
        }

        [Fact]
        public void ErrorListGivesEachFaultWithItsLine()
        {
            string reply = server.Post("GetErrorList", new { Path = "a.hql", Source = "SELECT (a FROM t;\nfoo bar);\nSELECT 'x" });
            int[] lines = JsonDocument.Parse(reply).RootElement.EnumerateArray().Select(e => e.GetProperty("Line").GetInt32()).ToArray();
            Assert.Equal(new[] { 1, 2, 2, 3 }, lines);

            // The quote and "(" inside the "--" comment must not count as faults.
            reply = server.Post("GetErrorList", new { Path = "a.hql", Source = "SELECT a FROM t; -- it's (fine\nSHOW TABLES;" });
            Assert.Equal("[]", reply);

            // One client goes away while its body is read, the next before its reply is written.
            string body = "{\"Path\":\"a.hql\",\"Source\":\"SELECT 1\"}";
            // Only 5 bytes of the body are sent, so the server is left reading it.
            Socket reading = server.Open("GetErrorList", body.Substring(0, 5), body.Length);
            Thread.Sleep(300);
            // This request is complete, but its socket resets before the reply can be written.
            server.Open("GetErrorList", body, body.Length).Close();
            Thread.Sleep(300);
            reading.Close();
            // Both dropped clients must leave the server still answering.
            Assert.Equal("[]", server.Post("GetErrorList", new { Path = "a.hql", Source = "SELECT 1" }));
        }

        [Fact]
        public void UnknownActionIsRefused()
        {
            // The expected text, spelling included, must match the reply exactly.
            Assert.Equal("{\"msg\":\"unsupportted action\"}", server.Post("Parse", new { Path = "a.hql" }));
        }

        [Fact]
        public void FailingRequestIsLoggedAndGetsAnEmptyReply()
        {
            // Logs are counted beforehand, so files from earlier runs don't matter.
            int logs = Directory.GetFiles(Server.ExeDir, "ScopeLanguageSvcException_*.log").Length;
            // A Pos that is not a number makes the request fail: the reply is empty and exactly
            // one new log file appears.
            Assert.Equal("", server.Post("GetCompletionList", new { Path = "a.hql", Source = "SELECT", Pos = "end", Token = "" }));
            Assert.Equal(logs + 1, Directory.GetFiles(Server.ExeDir, "ScopeLanguageSvcException_*.log").Length);
        }
    }
}
