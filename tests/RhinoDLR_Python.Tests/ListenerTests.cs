/*
 * Drives the Atom editor listener over HTTP on a free loopback port. A shared HttpClient posts to
 * each endpoint: ping, completion, help, running a file, and reading and setting the search paths.
 * The listener is started and stopped through the plug-in's commands. The test ends by checking
 * that the port no longer answers and that a second stop is reported.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Rhino;
using Xunit;

namespace RhinoDLR_Python.Tests
{
  public class ListenerTests
  {
    readonly HttpClient m_client = new HttpClient();
    readonly int m_port;

    public ListenerTests()
    {
      // Binding to port 0 makes the system pick a free port, which is read and released at once so
      // the listener can take it.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      m_port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      // AtomEditorListener reads the port through a callback, so setting it here before the start
      // command is enough.
      Helpers.LoadPlugIn().AtomListenerPort = m_port;
    }

    /// <summary>
    /// Blocks on the async calls and returns the response body whatever its status code.
    /// </summary>
    string Post(string endpoint, string json)
    {
      var url = string.Format("http://localhost:{0}/{1}", m_port, endpoint);
      var response = m_client.PostAsync(url, new StringContent(json)).Result;
      return response.Content.ReadAsStringAsync().Result;
    }

    [Fact]
    public void AtomEditorListenerAnswersEachEndpoint()
    {
      // the thread that starts the listener hands script runs to its context, as Rhino's UI thread does
      SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
      Assert.Contains("Listening for Atom editor requests on port " + m_port, Helpers.RunScript("StartAtomEditorListener"));
      try
      {
        Assert.Contains("Talk to me", Post("ping", ""));
        // The JSON bodies use single quotes, which the listener accepts.
        Assert.Contains("\"sqrt\"", Post("getcompletiondata", "{'Lines':['import math','math.'],'CaretColumn':5,'FileName':'/tmp/a.py'}"));
        // When nothing fits, the answer is plain text, not JSON.
        Assert.Equal("no completion data", Post("getcompletiondata", "{'Lines':['i'],'CaretColumn':1}"));
        Assert.StartsWith("{\"str\":\"Help on built-in function sqrt", Post("getdocstring", "{'Lines':['import math','math.sqrt'],'CaretColumn':9}"));

        var folder = Helpers.Folder("listenermodule.py", "print('imported from a user path')\n", "bad.py", "raise ValueError()\n");
        var script = Path.Combine(Helpers.Folder(), "user.py");
        File.WriteAllText(script, "import listenermodule\n");
        // user.py imports listenermodule, whose folder is not yet on the search paths, so this run
        // fails; the next two fail on a raised error and on a file name holding a quote.
        Assert.Contains("Problem running python script file", Post("runpythonscriptfile", string.Format("{{'FileName':'{0}'}}", script)));
        Assert.Contains("Problem running python script file", Post("runpythonscriptfile", string.Format("{{'FileName':'{0}'}}", Path.Combine(folder, "bad.py"))));
        Assert.Contains("Problem running python script file", Post("runpythonscriptfile", "{'FileName':'/tmp/x\\\".py'}"));

        var lib = Path.Combine(AppContext.BaseDirectory, "IronPython", "lib");
        // Before any set, the listener reports only the standard lib folder, marked as system.
        Assert.Equal("{\"Paths\":[{\"path\":\"" + lib + "\",\"type\":\"system\"}]}", Post("getpythonsearchpaths", ""));
        // After the set, the folder is listed as a user path, and user.py's import now succeeds.
        Assert.Equal("ok", Post("setpythonsearchpaths", string.Format("{{'Paths':['{0}']}}", folder)));
        Assert.Contains("{\"path\":\"" + folder + "\",\"type\":\"user\"}", Post("getpythonsearchpaths", ""));
        Assert.Equal("{\"msg\":\"Successfully ran script\"}", Post("runpythonscriptfile", string.Format("{{'FileName':'{0}'}}", script)));

        // the engine restarted: completion and help answer as before
        Assert.Contains("\"sqrt\"", Post("getcompletiondata", "{'Lines':['import math','math.'],'CaretColumn':5}"));
        Assert.Contains("sqrt(v0: float)", Post("getdocstring", "{'Lines':['import math','math.sqrt'],'CaretColumn':9}"));
      }
      finally
      {
        // Stopping in finally frees the port even when a check above fails.
        Assert.Contains("Stopped listening", Helpers.RunScript("StopAtomEditorListener"));
      }
      // Once stopped, the port refuses the connection, so the request throws.
      Assert.ThrowsAny<Exception>(() => Post("ping", ""));
      Assert.Contains("already stopped", Helpers.RunScript("StopAtomEditorListener"));
    }
  }
}
