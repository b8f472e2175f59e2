/*
 * Checks CodeComplete's completion lists and help text against lines typed in a script. The caret
 * is placed on the last line. Completions are reduced to a name-to-image map, and the tests fix
 * the image index each name gets. The last test turns to Intellisense, for rhinoscriptsyntax names
 * and modules added at runtime.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RhinoPython;
using Xunit;

namespace RhinoDLR_Python.Tests
{
  public class CompletionTests
  {
    /// <summary>
    /// Puts the caret at the end of the last line and turns the list into name to image index; a
    /// null list stays null so the tests can assert that nothing fits.
    /// </summary>
    static Dictionary<string, int> Complete(string fileName, params string[] lines)
    {
      var list = CodeComplete.GetCompletionData(null, lines, lines.Last().Length, fileName);
      return list == null ? null : list.ToDictionary(c => c.Name, c => c.Image);
    }

    [Fact]
    public void ImportListsModulesAndTheScriptsNeighbours()
    {
      // A sibling file and a subfolder beside the script are both offered; the script itself is
      // not.
      var folder = Helpers.Folder("script.py", "", "neighbour.py", "");
      Directory.CreateDirectory(Path.Combine(folder, "package"));
      var names = Complete(Path.Combine(folder, "script.py"), "import ");
      Assert.Equal(2, names["System"]);
      Assert.Equal(10, names["math"]);
      Assert.Equal(0, names["neighbour"]);
      Assert.Equal(0, names["package"]);
      Assert.False(names.ContainsKey("script"));

      // An empty file name still completes names from a module after "from ... import".
      Assert.Contains("sqrt", Complete("", "from math import ").Keys);
    }

    [Fact]
    public void DotListsMembers()
    {
      Assert.Equal(4, Complete("", "import math", "math.")["sqrt"]);
      Assert.Equal(3, Complete("", "import math", "math.")["pi"]);
      Assert.Equal(2, Complete("", "import System", "System.")["IO"]);
      Assert.Equal(5, Complete("", "import System", "System.")["DayOfWeek"]);
      Assert.Equal(10, Complete("", "import System", "System.DayOfWeek.")["Monday"]);
      Assert.Contains("Point3d", Complete("", "import Rhino", "Rhino.Geometry.").Keys);
      // Completion also follows a value: math.pi is a float, so its members are listed.
      Assert.Equal(8, Complete("", "import math", "math.pi.")["real"]);
      Assert.Equal(4, Complete("", "import math", "math.pi.")["hex"]);
    }

    [Fact]
    public void NoCompletionWhereNothingFits()
    {
      // A bare name that is neither an import nor a dotted access gives null, as does an empty
      // line list, even with a caret past its end.
      Assert.Null(CodeComplete.GetCompletionData(null, new[] { "i" }, 1, ""));
      Assert.Null(CodeComplete.GetCompletionData(null, new string[0], 4, ""));
      Assert.Null(Complete("", "print("));
      Assert.Null(Complete("", "x = 1 "));
      Assert.Null(Complete("", "import nosuchmodule", "nosuchmodule."));
    }

    [Fact]
    public void DocStringGivesHelp()
    {
      // Caret 9 is the end of "math.sqrt"; the help text carries the typed signature.
      Assert.Contains("sqrt(v0: float) -> float", CodeComplete.GetDocString(null, new[] { "import math", "math.sqrt" }, 9));
      // No help inside a comment, on a def, or with the caret after a trailing space (column 10 of
      // a 10-character line).
      Assert.Null(CodeComplete.GetDocString(null, new[] { "# math.sqrt" }, 11));
      Assert.Null(CodeComplete.GetDocString(null, new[] { "def sqrt" }, 8));
      Assert.Null(CodeComplete.GetDocString(null, new[] { "math.sqrt " }, 10));
    }

    [Fact]
    public void RhinoScriptSyntaxFunctionsAndAddedModules()
    {
      Helpers.LoadPlugIn();
      var intellisense = new Intellisense(new[] { PythonScriptScope.GetRssLibPath() });
      // The lower-case name is accepted, though scripts call it as rs.Distance.
      Assert.True(intellisense.IsRhinoScriptSyntaxFunction("distance"));
      Assert.False(intellisense.IsRhinoScriptSyntaxFunction("NoSuchFunction"));

      Assert.DoesNotContain("mymodule", intellisense.GetModuleList());
      // An added module appears in the module list only after this call.
      intellisense.AddToModuleAutocomplete("mymodule");
      Assert.Contains("mymodule", intellisense.GetModuleList());
    }
  }
}
