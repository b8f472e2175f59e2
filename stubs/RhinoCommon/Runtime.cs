// Stand-in for RhinoCommon's Rhino.Runtime: the script base classes that the IronPython
// plug-in implements, and what the host tells of itself.
using System;
using System.Collections.Generic;

namespace Rhino.Runtime
{
  public abstract class PythonScript
  {
    protected PythonScript()
    {
      Output = RhinoApp.Write;
      ContextId = 1;
    }

    /// <summary>Where a script's printed text goes; Rhino's command line unless set.</summary>
    public Action<string> Output { get; set; }
    public object ScriptContextDoc { get; set; }
    public object ScriptContextCommand { get; set; }
    public int ContextId { get; set; }

    public abstract PythonCompiledCode Compile(string script);
    public abstract bool ContainsVariable(string name);
    public abstract IEnumerable<string> GetVariableNames();
    public abstract object GetVariable(string name);
    public abstract void SetVariable(string name, object value);
    public abstract void RemoveVariable(string name);
    public abstract string GetStackTraceFromException(Exception ex);
    public abstract object EvaluateExpression(string statements, string expression);
    public abstract bool ExecuteFile(string path);
    public abstract bool ExecuteScript(string script);
    public abstract void SetupScriptContext(object doc);
    public abstract object CreateTextEditorControl(string script, Action<string> helpcallback);
  }

  public abstract class PythonCompiledCode
  {
    public abstract void Execute(PythonScript scope);
  }

  public static class HostUtils
  {
    public static bool RunningOnOSX
    {
      get { return OperatingSystem.IsMacOS(); }
    }

    public static bool RunningOnWindows
    {
      get { return OperatingSystem.IsWindows(); }
    }

    public static void ExceptionReport(Exception ex)
    {
      RhinoApp.WriteLine(ex.ToString());
    }
  }
}
