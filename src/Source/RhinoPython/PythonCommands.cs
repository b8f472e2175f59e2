/*
 * Defines three Rhino commands. RunPythonScript reads a script path from the command line and
 * checks that the file exists. It then runs the file in a fresh PythonScriptScope tied to the
 * document and to this command, and turns the outcome into a Result. The other two commands start
 * and stop the listener that PythonPlugIn.Instance hands out.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;

namespace RhinoPython
{
  /// <summary>
  /// Runs a Python script file with the plug-in's search paths and Rhino's script context.
  /// </summary>
  public class RunPythonScriptCommand : Command
  {
    public override string EnglishName
    {
      get { return "RunPythonScript"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string path = null;
      // A prompt that is not answered with Success, or an empty or all-whitespace path, fails the
      // command before any file check or scope is made.
      if (Rhino.Input.RhinoGet.GetString("Python script to run", false, ref path) != Result.Success || string.IsNullOrWhiteSpace(path))
      {
        RhinoApp.WriteLine("No Python script file given.");
        return Result.Failure;
      }
      if (!File.Exists(path))
      {
        RhinoApp.WriteLine(string.Format("Python script file not found: {0}", path));
        return Result.Failure;
      }

      var scope = new PythonScriptScope();
      scope.ScriptContextDoc = doc;
      scope.ScriptContextCommand = this;
      // a script imports the modules beside it first
      scope.SetSearchPaths(new[] { Path.GetDirectoryName(Path.GetFullPath(path)) }.Concat(PythonPlugIn.Instance.SearchPaths));
      try
      {
        // Any exception thrown while running is caught below, so a failing script gives Failure
        // with its message and stack trace.
        return scope.ExecuteFile(path) ? Result.Success : Result.Failure;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine(ex.Message);
        RhinoApp.Write(PythonScriptScope.GetStackTrace(ex));
        return Result.Failure;
      }
    }
  }

  public class StartAtomEditorListenerCommand : Command
  {
    public override string EnglishName
    {
      get { return "StartAtomEditorListener"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      PythonPlugIn.Instance.AtomEditorListener.Start();
      return Result.Success;
    }
  }

  public class StopAtomEditorListenerCommand : Command
  {
    public override string EnglishName
    {
      get { return "StopAtomEditorListener"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      PythonPlugIn.Instance.AtomEditorListener.Stop();
      return Result.Success;
    }
  }
}
