/*
 * Runs the RunPythonScript command through Helpers.RunScript, which loads the plug-in and captures
 * what the command writes. Each check pairs that text with Command.LastCommandResult. A script
 * that imports a neighbouring module and reads scriptcontext should succeed. A failing, missing or
 * absent script should fail with a message.
 */
using System.IO;
using Rhino;
using Rhino.Commands;
using Xunit;

namespace RhinoDLR_Python.Tests
{
  public class CommandTests
  {
    [Fact]
    public void RunPythonScriptRunsFilesInRhinosContext()
    {
      // hello.py imports shapes from its own folder, so this run passes only if that folder is
      // importable. Its body sits under the __main__ test, so it prints only when the file is run
      // as the main module.
      var folder = Helpers.Folder(
        "shapes.py", "def size(p):\n    return len(p)\n",
        "hello.py", "import scriptcontext\nimport rhinoscriptsyntax as rs\nfrom shapes import size\nfrom Rhino.Geometry import Point3d\n" +
          "if __name__ == '__main__':\n    print('size', size(Point3d(1, 2, 3)), 'doc', scriptcontext.doc is not None, 'id', scriptcontext.id)\n" +
          "    print('distance', rs.Distance(rs.CreatePoint(0, 0), rs.CreatePoint(3, 4)))\n",
        "second.py", "print('second')\n");

      // The dash-underscore prefix and the quoted path are one form of the macro; the call below
      // uses the bare command name and an unquoted path, and both must work.
      var output = Helpers.RunScript(string.Format("-_RunPythonScript \"{0}\"", Path.Combine(folder, "hello.py")));
      Assert.Equal(Result.Success, Command.LastCommandResult);
      // len(Point3d) gives 3, id is 1 because no context id was set, and the distance from (0,0)
      // to (3,4) is 5.0.
      Assert.Equal("size 3 doc True id 1\ndistance 5.0\n", output);

      Assert.Equal("second\n", Helpers.RunScript("RunPythonScript " + Path.Combine(folder, "second.py")));
      Assert.Equal(Result.Success, Command.LastCommandResult);
    }

    [Fact]
    public void RunPythonScriptFailsWithAMessage()
    {
      var folder = Helpers.Folder("bad.py", "x = 1\nraise ValueError('bad value')\n");
      var output = Helpers.RunScript(string.Format("_RunPythonScript \"{0}\"", Path.Combine(folder, "bad.py")));
      Assert.Equal(Result.Failure, Command.LastCommandResult);
      Assert.Contains("bad value", output);
      Assert.Contains("line 2, in <module>", output);

      Assert.Contains("not found", Helpers.RunScript("RunPythonScript " + Path.Combine(folder, "missing.py")));
      Assert.Equal(Result.Failure, Command.LastCommandResult);
      // With no file name at all, the command still fails and explains why.
      Assert.Contains("No Python script file given", Helpers.RunScript("RunPythonScript"));
      Assert.Equal(Result.Failure, Command.LastCommandResult);
    }
  }
}
