/*
 * Connects Rhino's Python scripting abstraction to the shared Python Host. PythonScriptScope owns
 * one ScriptScope from Host and keeps an optional list of search paths that passed a check. Before
 * running statements, files or expressions, it points Host's output and search paths at itself,
 * all under one lock shared by every instance. Compile turns source into PyCompiledCode, whose
 * Execute later runs it against a scope's variables. A script's exit() call stops the run through
 * ExitScriptException. Static helpers locate library folders and turn exceptions into Python-style
 * tracebacks.
 */
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Rhino;
using Rhino.Runtime;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Microsoft.Scripting.Runtime;
using System.Collections.ObjectModel;
using Rhino.Commands;

namespace RhinoPython
{
  /// <summary>
  /// Holds code compiled once so it can be executed later against a PythonScriptScope.
  /// </summary>
  class PyCompiledCode : Rhino.Runtime.PythonCompiledCode
  {
    private readonly CompiledCode m_code;
    public PyCompiledCode(CompiledCode code)
    {
      m_code = code;
    }

    public override void Execute(Rhino.Runtime.PythonScript scope)
    {
      // Any other kind of scope, or null code, makes Execute do nothing.
      PythonScriptScope sc = scope as PythonScriptScope;
      if (sc != null && m_code != null)
      {
        Host.SetOutput(sc.Output);
        // Context is set only when a document or command is present; otherwise Host keeps the
        // context it already had.
        if (sc.ScriptContextDoc != null || sc.ScriptContextCommand != null)
          Host.SetupScriptContext(sc.ScriptContextDoc, sc.ScriptContextCommand, sc.GetSearchPathsThatWillBeAdded(), sc.ContextId);
        try
        {
          // Reset before and after the run so a value set during one run does not carry into the
          // next.
          Host.m_bEscapePressed = false;
          m_code.Execute(sc.m_scope);
        }
        catch (ExitScriptException)
        {

        }
        finally
        {
          Host.m_bEscapePressed = false;
        }
      }
    }
  }

  public class PythonScriptScope : Rhino.Runtime.PythonScript
  {
    // Needs to be accessible by collocated PyCompiledCode class above
    public readonly ScriptScope m_scope;

    /// <summary>
    /// Null means no paths were given; SetSearchPaths fills it only with existing folders.
    /// </summary>
    List<string> m_search_paths;
    /// <summary>
    /// Cache shared by all instances. Null means not yet searched, and "" means searched with
    /// nothing found.
    /// </summary>
    static string m_standard_lib_path;

    public PythonScriptScope()
      : base()
    {
      m_scope = Host.NewScope();
      // Calling exit() in a script throws ExitScriptException, which PyCompiledCode.Execute
      // catches.
      m_scope.SetVariable("exit", new Action(()=>{throw new ExitScriptException();}));
    }

    public override Rhino.Runtime.PythonCompiledCode Compile(string script)
    {
      // Statements kind allows multi-line scripts rather than a single expression.
      var src = Host.Engine.CreateScriptSourceFromString(script, SourceCodeKind.Statements);
      CompiledCode code = src.Compile();
      if(code != null)
      {
        return new PyCompiledCode(code);
      }
      return null;
    }

    public override bool ContainsVariable(string name)
    {
      return m_scope.ContainsVariable(name);
    }

    public override IEnumerable<string> GetVariableNames()
    {
      return m_scope.GetVariableNames();
    }

    public override object GetVariable(string name)
    {
      object rc;
      // A missing name gives null instead of throwing, so it looks the same as a variable holding
      // None.
      return m_scope.TryGetVariable(name, out rc) ? rc : null;
    }

    public override void SetVariable(string name, object value)
    {
      m_scope.SetVariable(name, value);
    }

    public override void RemoveVariable(string name)
    {
      m_scope.RemoveVariable(name);
    }

    public object EvaluateExpression(string expression)
    {
      return EvaluateExpression(null, expression);
    }

    /// <summary>
    /// Given a python exception, return python style stack trace text.
    /// </summary>
    /// <param name="ex">The exception to re-format</param>
    /// <returns>Pythonic stack trace for exception</returns>
    public override string GetStackTraceFromException(Exception ex)
    {
      return GetStackTrace(ex);
    }


    public override object EvaluateExpression(string preExpressionStatements, string expression)
    {
      object rc=null;
      // The lock is static because Host's engine, output and search paths are shared by every
      // scope.
      lock(m_lock_object)
      {
        Host.SetOutput(Output);
        // A null or empty list leaves the engine's search paths as they were last set.
        if (m_search_paths != null && m_search_paths.Count > 0)
        {
          Host.Engine.SetSearchPaths(m_search_paths);
        }

        if(!string.IsNullOrEmpty(preExpressionStatements))
        {
          Host.ExecuteStatements(preExpressionStatements, false, m_scope);
        }

        expression = expression.Trim();

        rc = Host.EvaluateExpression(expression, m_scope);
      }
      return rc;
    }

    /// <summary>
    /// s is a file path when asFile is true, otherwise source text. For a file, its folder goes
    /// first; for example, "C:\s\a.py" with paths [L] gives [C:\s, L]. This happens only when paths
    /// are set and no document or command context is present.
    /// </summary>
    private bool Execute(string s, bool asFile)
    {
      bool rc;
      lock (m_lock_object)
      {
        Host.SetOutput(Output);
        if (ScriptContextDoc != null || ScriptContextCommand != null)
        {
          Host.SetupScriptContext(ScriptContextDoc, ScriptContextCommand, m_search_paths, ContextId);
        }
        else if (m_search_paths != null && m_search_paths.Count > 0)
        {
          if (asFile)
          {
            var added_search_path = new List<string>(){Path.GetDirectoryName(s)};
            added_search_path.AddRange(m_search_paths);
            Host.Engine.SetSearchPaths(added_search_path);
          }
          else
            Host.Engine.SetSearchPaths(m_search_paths);
        }
        rc = asFile ? Host.ExecuteFile(s) : Host.ExecuteStatements(s, false, m_scope);
      }

      return rc;
    }

    public override bool ExecuteFile(string path)
    {
      return Execute(path, true);
    }

    public override bool ExecuteScript(string script)
    {
      return Execute(script, false);
    }

    public override void SetupScriptContext(object doc)
    {
      Host.SetupScriptContext(doc, ScriptContextCommand, m_search_paths, ContextId);
    }


    /// <summary>
    /// Calculate the full path to RSS lib folder.
    /// </summary>
    public static string GetRssLibPath()
    {
      string rss_lib;
      // On macOS the folder sits beside this assembly. Elsewhere it is "lib" under the IronPython
      // plug-in's settings directory.
      if (Rhino.Runtime.HostUtils.RunningOnOSX)
      {
        rss_lib = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        rss_lib = Path.Combine(rss_lib, "RssLib");
      }
      else
      {
        var ipy_id = Rhino.PlugIns.PlugIn.IdFromName("IronPython");
        var pi = Rhino.PlugIns.PlugIn.Find(ipy_id);
        rss_lib = Path.Combine(pi.SettingsDirectory, "lib");
      }
      return rss_lib;
    }


    /// <summary>
    /// Calculate the path to the python standard lib folder
    /// </summary>
    public static string GetStandardLibPath()
    {
      // Walks up from the assembly's folder to the first "Lib" folder holding a .py file. For
      // example, C:\A\B\x.dll tries C:\A\B\Lib, then C:\A\Lib, then C:\Lib. On Windows, a registry
      // entry is the fallback.
      if (m_standard_lib_path == null)
      {
        // Set before searching so a failed search is cached and not repeated.
        m_standard_lib_path = "";
        try
        {
          string root = System.Reflection.Assembly.GetExecutingAssembly().Location;
          root = System.IO.Path.GetDirectoryName(root);
          if (!string.IsNullOrEmpty(root))
          {
            while (string.IsNullOrEmpty(m_standard_lib_path))
            {
              string test_path = System.IO.Path.Combine(root, "Lib");
              if (System.IO.Directory.Exists(test_path))
              {
                var test = System.IO.Directory.GetFiles(test_path, "*.py");
                if (test != null && test.Length > 0)
                {
                  m_standard_lib_path = test_path;
                  break;
                }
              }
              var info = System.IO.Directory.GetParent(root);
              // Reaching the root with no match ends the walk with "".
              if (info == null)
                break;
              root = info.FullName;
            }
          }

          if (string.IsNullOrEmpty(m_standard_lib_path) && Rhino.Runtime.HostUtils.RunningOnWindows)
          {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Python\PythonCore\2.7\InstallPath"))
            {
              if (key != null)
              {
                // Reads the key's default value, then appends "Lib".
                string path = key.GetValue("").ToString();
                path = System.IO.Path.Combine(path, "Lib");
                if (System.IO.Directory.Exists(path))
                {
                  m_standard_lib_path = path;
                }
              }
            }
          } 

        }
        catch (System.Exception ex)
        {
          // The cached value stays as it was when the exception hit, usually "".
          Rhino.Runtime.HostUtils.ExceptionReport(ex);
        }
      }

      return m_standard_lib_path;
    }

    /// <summary>
    /// Set the paths used while searching for python files. These paths are only used
    /// if the python script editor is in use.
    /// </summary>
    public void SetSearchPaths(IEnumerable<string> paths)
    {
      // Null clears the list. Empty entries, "." and folders that do not exist are dropped; for
      // example, ["", ".", "C:\lib", "C:\gone"] keeps only "C:\lib".
      m_search_paths = null;
      if (paths != null)
      {
        m_search_paths = new List<string>(6);
        foreach (var path in paths)
        {
          if (!string.IsNullOrEmpty(path) && path != "." && System.IO.Directory.Exists(path))
            m_search_paths.Add(path);
        }
      }
    }

    internal ICollection<string> GetSearchPathsThatWillBeAdded()
    {
      if (m_search_paths == null)
        return null;
      // Returns null when no paths were set, which differs from an empty collection. Because
      // SetSearchPaths assigns a new list, a wrapper taken earlier keeps showing the old list.
      return new ReadOnlyCollection<string>(m_search_paths);
    }
    #region python syntax highlighted script editor code

    /// <summary>
    /// One static lock serializes script runs across every PythonScriptScope.
    /// </summary>
    private static readonly object m_lock_object = new object();

    /// <summary>
    /// Take a python exception and write the stack trace to text.
    /// </summary>
    /// <param name="ex">Exception</param>
    /// <returns>Python like stack trace</returns>
    public static string GetStackTrace(Exception ex)
    {
      var sb = new StringBuilder();
      ExceptionOperations eo = Host.Engine.GetService<ExceptionOperations>();
      // Computed up front but used only when no stack frames are available.
      string error = eo.FormatException(ex);
      var frames = eo.GetStackFrames(ex);
      if(frames != null && frames.Count>0)
      {
        sb.AppendLine("Traceback:");
        for (int i = 0; i < frames.Count; i++)
        {
          var name = frames[i].GetMethodName();
          var linenum = frames[i].GetFileLineNumber();
          var fname = frames[i].GetFileName();
          var str = string.Format("  line {1}, in {2}, \"{0}\"", fname, (linenum==0) ? "unknown" : linenum.ToString(), name);
          sb.AppendLine(str);
        }
      }
      else
        sb.Append(error);
      
      return sb.ToString();
    }

    /// <summary>
    /// Returns null, so this scope supplies no editor control.
    /// </summary>
    public override object CreateTextEditorControl(string script, Action<string> helpcallback)
    {
      return null;
    }
    #endregion
  }
  
  /// <summary>
  /// Thrown by the exit variable that each scope's constructor installs, and caught in
  /// PyCompiledCode.Execute.
  /// </summary>
  class ExitScriptException : Exception
  {
    public ExitScriptException()
      : base()
    {
    }
  }
}
