/*
 * Runs a local HTTP server that exposes the HQL language service wrapper through JSON calls. Main
 * chooses the listener prefix and starts an HttpListener, then handles one request at a time in an
 * endless loop. The first URL path segment picks the action, the body becomes a string dictionary,
 * and the wrapper's result is serialized back as JSON with its UTF-8 length. Failures while
 * handling a request go to a numbered log file beside the executable.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Reflection;
using Microsoft.WindowsAzure.HDIStudio.Business.Intellisense.Compile;

namespace HQLLanguageServiceWrapper
{
    class Program
    {
        static void Main(string[] args)
        {
            string prefix;
            string[] prefixes;
            // Only the second argument is read: with two or more arguments it becomes the sole
            // prefix, otherwise the default port is used, so a single argument is ignored.
            if (args.Length > 1)
            {
                prefixes = new string[] { args[1] };
                prefix = args[1];
            }
            else
            {
                prefix = "http://localhost:12342/";
                prefixes = new string[] { prefix };
            }

            Console.WriteLine(prefix);

            // Create a listener.
            HttpListener listener = null;
            try
            {
                listener = new HttpListener();

                // Add the prefixes.
                foreach (string s in prefixes)
                {
                    listener.Prefixes.Add(s);
                }

                listener.Start();
            }
            catch (HttpListenerException httpEx)
            {
                // Detection relies on the message text; a port conflict ends Main quietly, while
                // any other HttpListenerException is rethrown.
                if (httpEx.Message.Contains("because it conflicts with an existing registration"))
                {
                    Console.WriteLine("port conflict, exit now");
                    return;
                }
                else throw;
            }
            

            int maxRetry = 5;

            HQLLanguageServiceWrapper service = new HQLLanguageServiceWrapper();

            bool disposeCalled = false;

            while (true)
            {
                // GetContext blocks until a request arrives, so requests are served strictly one
                // after another.
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine("request received");
                HttpListenerRequest request = context.Request;

                string[] segments = request.Url.Segments;
                // Segments keep their trailing slash, so a request to /GetErrorList yields
                // "GetErrorList", /GetErrorList/ yields "GetErrorList/" and falls to the default
                // case, and the root path gives an empty action.
                string action = segments.Length > 1 ? segments[1] : string.Empty;

                // Construct a response.
                string responseStr = string.Empty;

                try
                {
                    // The body is read inside the try, so a client that goes away mid-request is
                    // logged to a file like any other failure.
                    string requestStr =new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd();
                    Console.Write(requestStr);
                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();

                    Console.WriteLine(action);

                    // The body must be a JSON object whose values are all strings; a key missing
                    // in the chosen case throws, and the handler below logs it.
                    Dictionary<string, string> arguments = jsonSerializer.Deserialize<Dictionary<string, string>>(requestStr);

                    switch (action)
                    {

                        case "GetCompletionList":
                            {
                                Console.WriteLine("Enter GetCompletionList Switch");
                                // Pos arrives as a string and is parsed into the codeLength
                                // argument; a non-numeric value throws into the log handler.
                                responseStr = jsonSerializer.Serialize(service.GetCompletionList(arguments["Path"], arguments["Source"], int.Parse(arguments["Pos"]), arguments["Token"]));
                                Console.WriteLine(responseStr);
                            }
                            break;
                        case "GetErrorList":
                            {
                                Console.WriteLine("Enter GetErrorList Switch");
                                List<CompileError> errors = service.GetErrorList(arguments["Path"], arguments["Source"]);

                                Console.WriteLine("Get Error list done");
                                responseStr = jsonSerializer.Serialize(errors);
                                Console.WriteLine(responseStr);
                            }
                            break;
                        default:
                            {
                                // Unknown actions still get a normal JSON reply rather than an
                                // error status.
                                responseStr = "{\"msg\":\"unsupportted action\"}";
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    // instead of console, let's just log this into a local file.
                    string fileLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // Log names count up from 1000 to the first free number, e.g. with _1000 and
                    // _1001 present the log goes to _1002; at 9999 the search stops and that file
                    // is overwritten.
                    int i = 1000;
                    string path = Path.Combine(fileLocation, "ScopeLanguageSvcException_" + i + ".log");
                    while (File.Exists(path) && i < 9999)
                    {
                        i += 1;
                        path = Path.Combine(fileLocation, "ScopeLanguageSvcException_" + i + ".log");
                    }

                    StreamWriter file = new StreamWriter(path);
                    file.WriteLine("------------excpetion message-----------");
                    file.Write(e.Message);
                    file.WriteLine();
                    file.WriteLine("------------exception stacktrace--------");
                    file.Write(e.StackTrace);
                    file.WriteLine();
                    file.WriteLine("------------exception targetsite--------");
                    file.Write(e.TargetSite);
                    file.WriteLine();
                    file.WriteLine("------------exception source------------");
                    file.Write(e.Source);
                    file.Flush();
                    file.Close();

                    // Unless rethrown, the loop goes on and the client receives responseStr as it
                    // stood, empty when the failure came before it was assigned.
                    if (maxRetry <= 0)
                        throw;
                }

                if (disposeCalled)
                    break;

                HttpListenerResponse response = context.Response;

                response.ContentType = "application/json";
                // The length is the UTF-8 byte count, matching the StreamWriter below, whose
                // default encoding is UTF-8 without a byte-order mark, so the declared length
                // equals the bytes written.
                response.ContentLength64 = Encoding.UTF8.GetByteCount(responseStr);
                StreamWriter sw = new StreamWriter(response.OutputStream);
                try
                {
                    sw.Write(responseStr);
                    // Closing the writer flushes it and closes the output stream, which completes
                    // the response.
                    sw.Close();
                }
                catch (Exception e) when (e is IOException || e is HttpListenerException)
                {
                    // The client has gone: drop its connection and wait for the next request.
                    response.Abort();
                }
                
            }

            listener.Stop();
        }
    }
}
