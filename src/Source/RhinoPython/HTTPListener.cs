/*
 * Runs a small local HTTP interface through which an external editor can ping the running Rhino,
 * run a Python file, request code completion and docstrings, and read or replace the Python search
 * paths. One shared instance is built by GetInstance from delegates that supply the port and read
 * or write the search paths. Start binds localhost on that port and turns incoming requests into
 * one shared Rx stream. Each handler subscribes to that stream and picks its requests by the end
 * of the URL path. Handlers read the JSON body through readRequestAsString and finish by writing
 * through writeJsonResponse, which closes the response. Stop halts the listener, which ends the
 * accept loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Rhino;
using System.Text;
using System.IO;
using System.Linq;

using RhinoDLR_Python;

namespace RhinoPythonHost
{

  public class RhinoHttpListener
  {

    readonly HttpListener m_listener;
    /// <summary>
    /// Held as delegates rather than lists, so each request reads the host's search paths as they
    /// are at that moment.
    /// </summary>
    Func<List<string>> m_get_search_paths;
    Func<List<string>> m_get_default_search_paths;
    Action<List<string>> m_set_search_paths;
    Func<int> m_get_port_number;

    static RhinoHttpListener m_instance;
    /// <summary>
    /// The first call creates the instance. Later calls return that same object and ignore the
    /// delegates they pass.
    /// </summary>
    public static RhinoHttpListener GetInstance(Func<int> getPortNumber, Func<List<string>> getSearchPaths, Func<List<string>> getDefaultSearchPaths, Action<List<string>> setSearchPaths)
    {
      if (m_instance == null)
      {
        m_instance = new RhinoHttpListener(getPortNumber, getSearchPaths, getDefaultSearchPaths, setSearchPaths);
      }
      return m_instance;
    }

    RhinoHttpListener(Func<int> getPortNumber, Func<List<string>> getSearchPaths, Func<List<string>> getDefaultSearchPaths, Action<List<string>> setSearchPaths)
    {
      m_listener = new HttpListener();
      m_get_search_paths = getSearchPaths;
      m_get_default_search_paths = getDefaultSearchPaths;
      m_set_search_paths = setSearchPaths;
      m_get_port_number = getPortNumber;
    }

    public void Start()
    {
      if (!m_listener.IsListening)
      {
        string prefix = string.Format("http://localhost:{0}/", m_get_port_number());
        m_listener.Prefixes.Clear();
        m_listener.Prefixes.Add(prefix);
        m_listener.Start();

        // FromAsync wraps one BeginGetContext/EndGetContext round. While repeats it for as long as
        // the listener is listening, and Retry resubscribes after an error. Publish with RefCount
        // lets every subscription below share a single accept loop instead of each one starting
        // its own.
        var cxtStream = Observable
          .While(() => m_listener.IsListening, Observable.FromAsync(() => Task.Factory.FromAsync(m_listener.BeginGetContext, m_listener.EndGetContext, null)))
          .Retry()
          .Publish()
          .RefCount();

        // Every filter sees every request and matches only on how the path ends, so
        // "/anything/ping" is routed as a ping.
        cxtStream.Where(ctx => ctx.Request.Url.AbsolutePath.EndsWith("getcompletiondata"))
          .Subscribe(ctx => CompletionDataResponse(ctx));

        // Script runs are moved onto the synchronization context that was current when Start ran.
        // The other handlers run on whatever thread delivered the request.
        cxtStream.Where(ctx => ctx.Request.Url.AbsolutePath.EndsWith("runpythonscriptfile"))
          .ObserveOn(SynchronizationContext.Current)
          .Subscribe(ctx => RunPythonScriptResponse(ctx));

        cxtStream.Where(ctx => ctx.Request.Url.AbsolutePath.EndsWith("ping"))
          .Subscribe(ctx => IsListeningResponse(ctx));

        cxtStream.Where(ctx => ctx.Request.Url.AbsolutePath.EndsWith("getdocstring"))
          .Subscribe(ctx => DocStringResponse(ctx));

        cxtStream.Where(ctx => ctx.Request.Url.AbsolutePath.EndsWith("getpythonsearchpaths"))
          .Subscribe(ctx => GetPythonSearchPathsResponse(ctx));

        cxtStream.Where(ctx => ctx.Request.Url.AbsolutePath.EndsWith("setpythonsearchpaths"))
          .Subscribe(ctx => SetPythonSearchPathsResponse(ctx));

        RhinoApp.WriteLine(string.Format("Listening for Atom editor requests on port {0} ...", m_get_port_number()));
      }
      else
      {
        RhinoApp.WriteLine("This instance of Rhino is already listening for Atom editor requests.  No action taken.");
      }
    }

    /// <summary>
    /// Answers with JSON {Path, Debug}. When the assembly lives inside an app bundle, Path is the
    /// location cut just after the bundle name; for example,
    /// "/Applications/Rhinoceros.app/Contents/x.dll" becomes "/Applications/Rhinoceros.app".
    /// Otherwise a development build folder is tried, and if neither applies, the default object is
    /// sent.
    /// </summary>
    public void IsListeningResponse(HttpListenerContext context)
    {
      string rhino_exe = "Rhinoceros.app";
      string wip_exe = "RhinoWIP.app";
      var assembly_path = new { Path = "Talk to me", Debug = "" };
      var loc = System.Reflection.Assembly.GetAssembly(GetType()).Location;
      if (loc.Contains(rhino_exe) || loc.Contains(wip_exe))
      {
        // The chosen bundle name decides where IndexOf cuts the location string.
        if (loc.Contains(wip_exe))
          rhino_exe = wip_exe;
        assembly_path = new { Path = loc.Substring(0, loc.IndexOf(rhino_exe) + rhino_exe.Length), Debug = "Assembly path" };
      }
      else
      {
        string xcode_debug = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library/Developer/Xcode/DerivedData");
        // Path locator only works if a single Xcode project is present
        if (Directory.Exists(xcode_debug) && Directory.GetDirectories(xcode_debug, "MacRhino-*").Length == 1)
        {
          xcode_debug = Path.Combine(xcode_debug, Directory.GetDirectories(xcode_debug, "MacRhino-*").First(), "Build/Products/Debug/Rhinoceros.app");
          if (Directory.Exists(xcode_debug))
            assembly_path = new { Path = xcode_debug, Debug = "Hard coded path" };
        }
      }
      writeJsonResponse(context.Response, JsonConvert.SerializeObject(assembly_path));
    }

    /// <summary>
    /// Expects a body like {"FileName": "..."}. The failure text is replaced only when the command
    /// reports Success. An exception appends its message, giving "Problem running python script
    /// file: &lt;error&gt;".
    /// </summary>
    public void RunPythonScriptResponse(HttpListenerContext context)
    {
      string message = "Problem running python script file";
      try
      {
        PythonFilePath pfp = JsonConvert.DeserializeObject<PythonFilePath>(readRequestAsString(context.Request));
        if (pfp != null && !ContainsCommandBreakingCharacters(pfp.FileName))
        {
          // The name is quoted so paths with spaces stay one argument. Passing false for echo
          // keeps the command off the command line.
          RhinoApp.RunScript(string.Format("-_RunPythonScript \"{0}\"", pfp.FileName), false);
          if (Rhino.Commands.Command.LastCommandResult == Rhino.Commands.Result.Success)
            message = "Successfully ran script";
        }
      }
      catch (System.Exception ex)
      {
        message = string.Format("{0}: {1}", message, ex.Message);
      }
      writeJsonResponse(context.Response, JsonConvert.SerializeObject(new { msg = message }));
    }

    static bool ContainsCommandBreakingCharacters(string fileName)
    {
      // A quote or line break would end the quoted argument or the command line, so such names are
      // refused. A null name returns false.
      return fileName != null && fileName.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0;
    }

    /// <summary>
    /// Sends the completion list serialized as JSON. When the request is null or no completions
    /// come back, it sends the plain, non-JSON text "no completion data".
    /// </summary>
    public void CompletionDataResponse(HttpListenerContext context)
    {
      string jsonText = "no completion data";
      CodeCompleteRequest req = JsonConvert.DeserializeObject<CodeCompleteRequest>(readRequestAsString(context.Request));
      if (req != null)
      {
        var completions = RhinoDLR_Python.CodeComplete.GetCompletionData(m_get_search_paths().ToArray(), req.Lines, req.CaretColumn, req.FileName);
        if (completions != null && completions.Count > 0)
        {
          jsonText = JsonConvert.SerializeObject(completions);
        }
      }
      writeJsonResponse(context.Response, jsonText);
    }

    public void DocStringResponse(HttpListenerContext context)
    {
      // Uses the same non-JSON fallback text as the completion handler. A docstring is wrapped as
      // {"str": ...}.
      string jsonText = "no completion data";
      CodeCompleteRequest req = JsonConvert.DeserializeObject<CodeCompleteRequest>(readRequestAsString(context.Request));
      if (req != null)
      {
        string docstring = RhinoDLR_Python.CodeComplete.GetDocString(m_get_search_paths().ToArray(), req.Lines, req.CaretColumn);
        if (!string.IsNullOrEmpty(docstring))
        {
          var ds = new { str = docstring };
          jsonText = JsonConvert.SerializeObject(ds);
        }
      }
      writeJsonResponse(context.Response, jsonText);
    }
    public void GetPythonSearchPathsResponse(HttpListenerContext context)
    {
      // System paths come first, followed by current paths that are not defaults. For example,
      // defaults [A] and current [A, B] give [{A, system}, {B, user}]. Except also drops repeated
      // user entries.
      string jsonText = JsonConvert.SerializeObject(new {
        Paths = m_get_default_search_paths().Select(p => new { path = p, type = "system" }).Concat(
            m_get_search_paths().Except(m_get_default_search_paths()).Select(p =>new { path = p, type = "user" }))
      });
      writeJsonResponse(context.Response, jsonText);
    }

    public void SetPythonSearchPathsResponse(HttpListenerContext context)
    {
      string jsonText = "python search paths not set";
      SetPythonSearchPathsRequest req = JsonConvert.DeserializeObject<SetPythonSearchPathsRequest>(readRequestAsString(context.Request));
      // The request list is compared as-is with the full current list. When they differ, the new
      // list is the defaults followed by the request paths; for example, defaults [A] and request
      // [B] store [A, B]. The Python host is then shut down.
      if (req != null && !req.Paths.SequenceEqual(m_get_search_paths()))
      {
        m_set_search_paths(Enumerable.Concat(m_get_default_search_paths(), req.Paths).ToList());
        RhinoPython.Host.ShutDown();
        jsonText = "ok";
      }
      writeJsonResponse(context.Response, jsonText);
    }

    private string readRequestAsString(HttpListenerRequest request)
    {
      string jsonText;
      // Decodes with the request's declared encoding. Disposing the reader also closes the request
      // input stream.
      using (var inputStream = new StreamReader(request.InputStream, request.ContentEncoding)) {
        jsonText = inputStream.ReadToEnd();
      }
      return jsonText;
    }

    /// <summary>
    /// ContentLength64 must be set before writing and counts UTF-8 bytes, not characters ("é"
    /// counts as 2). Closing the output stream completes the response.
    /// </summary>
    private void writeJsonResponse(HttpListenerResponse response, string jsonStr)
    {
      var buffer = Encoding.UTF8.GetBytes(jsonStr);
      response.ContentLength64 = buffer.Length;
      Stream output = response.OutputStream;
      output.Write(buffer, 0, buffer.Length);
      output.Close();
    }


    public void Stop()
    {
      // Stopping makes IsListening false, which ends the While loop in Start. Clearing the
      // prefixes lets a later Start add the current port.
      if (m_listener.IsListening)
      {
        m_listener.Stop();
        m_listener.Prefixes.Clear();
        RhinoApp.WriteLine("Stopped listening for Atom editor requests ...");
      }
      else
      {
        RhinoApp.WriteLine("Atom editor listener was already stopped.  No action taken ...");
      }
    }
  }

  /// <summary>
  /// Shape of the run-script request body; Json.NET matches property names case-insensitively by
  /// default.
  /// </summary>
  class PythonFilePath
  {
    public string FileName {get; set; }
  }

  /// <summary>
  /// Body of completion and docstring requests: the source lines plus the caret column.
  /// </summary>
  class CodeCompleteRequest
  {
    public List<string> Lines { get; set; }
    public int CaretColumn { get; set; }
    public string FileName { get; set; }
  }

  /// <summary>
  /// Body of the set-paths request; Paths holds only the non-default entries to store.
  /// </summary>
  class SetPythonSearchPathsRequest
  {
    public List<string> Paths { get; set; }
    public bool RestartScriptEngine { get; set; }
  }

}
