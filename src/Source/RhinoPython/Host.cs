using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace RhinoPython
{
  /// <summary>
  /// The one IronPython engine behind every PythonScriptScope, made when first used.
  /// </summary>
  public static class Host
  {
    static ScriptEngine m_engine;
    static Action<string> m_output;
    public static bool m_bEscapePressed;

    public static ScriptEngine Engine
    {
      get
      {
        if (m_engine == null)
        {
          m_engine = Python.CreateEngine();
          m_engine.Runtime.LoadAssembly(typeof(Rhino.RhinoApp).Assembly);
          m_engine.Runtime.LoadAssembly(typeof(System.Drawing.Color).Assembly);
          m_engine.Runtime.LoadAssembly(typeof(Host).Assembly);
          m_engine.GetSysModule().SetVariable("stdout", new OutputWriter());
        }
        return m_engine;
      }
    }

    /// <summary>sys.stdout of the engine: hands what a script prints to the SetOutput callback.</summary>
    public class OutputWriter
    {
      public void write(string text)
      {
        if (m_output != null)
          m_output(text);
      }

      public void flush()
      {
      }
    }

    public static ScriptScope NewScope()
    {
      return Engine.CreateScope();
    }

    public static void SetOutput(Action<string> output)
    {
      m_output = output;
    }

    /// <summary>
    /// Puts the search paths, with the RSS and standard lib folders where they exist, on the
    /// engine and sets scriptcontext's doc and id.
    /// </summary>
    public static void SetupScriptContext(object doc, object command, IEnumerable<string> searchPaths, int contextId)
    {
      var paths = new List<string>();
      if (searchPaths != null)
        paths.AddRange(searchPaths);
      paths.AddRange(PythonPlugIn.DefaultSearchPaths().Except(paths));
      Engine.SetSearchPaths(paths);
      var scriptcontext = Engine.ImportModule("scriptcontext");
      scriptcontext.SetVariable("doc", doc);
      scriptcontext.SetVariable("id", contextId);
    }

    public static bool ExecuteStatements(string statements, bool interactive, ScriptScope scope)
    {
      var kind = interactive ? SourceCodeKind.InteractiveCode : SourceCodeKind.Statements;
      return Execute(Engine.CreateScriptSourceFromString(statements, kind), scope);
    }

    /// <summary>Runs the file as the main module.</summary>
    public static bool ExecuteFile(string path)
    {
      var scope = NewScope();
      scope.SetVariable("__name__", "__main__");
      return Execute(Engine.CreateScriptSourceFromFile(path, Encoding.UTF8, SourceCodeKind.Statements), scope);
    }

    static bool Execute(ScriptSource source, ScriptScope scope)
    {
      try
      {
        source.Execute(scope);
      }
      catch (ExitScriptException)
      {
      }
      return true;
    }

    public static object EvaluateExpression(string expression, ScriptScope scope)
    {
      return Engine.CreateScriptSourceFromString(expression, SourceCodeKind.Expression).Execute(scope);
    }

    /// <summary>Ends the engine; the next use makes a fresh one.</summary>
    public static void ShutDown()
    {
      if (m_engine != null)
        m_engine.Runtime.Shutdown();
      m_engine = null;
    }
  }
}
