using System;
using System.IO;
using Rhino;
using RhinoPython;
using Xunit;

// The engine, the loaded plug-in and the console are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoDLR_Python.Tests
{
  static class Helpers
  {
    /// <summary>Loads the plug-in as the host program does.</summary>
    public static PythonPlugIn LoadPlugIn()
    {
      // Every helper calls this, so loading must cope with being repeated.
      Rhino.PlugIns.PlugIn.LoadPlugIn(typeof(PythonPlugIn).Assembly.Location);
      return PythonPlugIn.Instance;
    }

    /// <summary>Runs a command macro and returns what it wrote to the command line.</summary>
    public static string RunScript(string macro)
    {
      LoadPlugIn();
      // Command-line text is read from Console.Out. The writer is swapped to capture it, and
      // finally restores it even if the macro throws.
      var before = Console.Out;
      var output = new StringWriter();
      Console.SetOut(output);
      try
      {
        RhinoApp.RunScript(macro, false);
      }
      finally
      {
        Console.SetOut(before);
      }
      return output.ToString();
    }

    /// <summary>A new folder holding the given files, each name followed by its text.</summary>
    public static string Folder(params string[] namesAndTexts)
    {
      var folder = Directory.CreateTempSubdirectory("rhinopython").FullName;
      // A trailing name with no text is skipped, and no arguments give an empty folder.
      for (int i = 0; i + 1 < namesAndTexts.Length; i += 2)
        File.WriteAllText(Path.Combine(folder, namesAndTexts[i]), namesAndTexts[i + 1]);
      return folder;
    }
  }
}
