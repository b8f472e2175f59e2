// Stand-in for RhinoCommon's RhinoApp, RhinoDoc, Rhino.Commands and Rhino.Input: Rhino's
// command line. RunScript runs a loaded command by its English name; the rest of the macro
// answers the command's prompts, a quoted item whole.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.Commands;

namespace Rhino
{
  public class RhinoDoc
  {
    public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();
  }

  public static class RhinoApp
  {
    internal static readonly Queue<string> m_macro_items = new Queue<string>();

    public static void Write(string message)
    {
      // Writes to the console here, while RhinoCommon's RhinoApp.Write prints to Rhino's
      // command-line window.
      Console.Write(message);
    }

    public static void WriteLine(string message)
    {
      Console.WriteLine(message);
    }

    public static bool RunScript(string script, bool echo)
    {
      if (echo)
        WriteLine(script);
      var items = Regex.Matches(script, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToList();
      if (items.Count == 0)
        return false;
      var name = items[0].TrimStart('-', '_');
      var command = Command.m_commands.Find(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
      Command.LastCommandResult = Result.Failure;
      if (command == null)
      {
        WriteLine(string.Format("Unknown command: {0}", name));
        return false;
      }
      m_macro_items.Clear();
      foreach (var item in items.Skip(1))
        m_macro_items.Enqueue(item);
      try
      {
        Command.LastCommandResult = command.RunCommand(RhinoDoc.ActiveDoc, items[0].StartsWith("-") ? RunMode.Scripted : RunMode.Interactive);
      }
      catch (Exception ex)
      {
        WriteLine(string.Format("{0} failed: {1}", name, ex.Message));
      }
      return true;
    }
  }
}

namespace Rhino.Commands
{
  public enum Result { Success, Cancel, Nothing, Failure }

  public enum RunMode { Interactive, Scripted }

  public abstract class Command
  {
    internal static readonly List<Command> m_commands = new List<Command>();

    public static Result LastCommandResult { get; internal set; }

    public abstract string EnglishName { get; }

    protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
  }
}

namespace Rhino.Input
{
  public static class RhinoGet
  {
    /// <summary>Takes the next item of the running macro; Cancel when none is left.</summary>
    public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
    {
      // This stub ignores the prompt and acceptNothing and only reads queued macro items;
      // RhinoCommon's GetString shows the prompt and waits for the user's input.
      if (RhinoApp.m_macro_items.Count == 0)
        return Result.Cancel;
      outputString = RhinoApp.m_macro_items.Dequeue();
      return Result.Success;
    }
  }
}
