/*
 * Runs scripts through PythonScriptScope with its Output sent to a per-test buffer. The tests
 * cover statements, expressions, variables, compiled code, exit(), tracebacks, search paths and
 * scriptcontext. The last test covers len() and indexing on Rhino geometry and Color. Every scope
 * shares Host's single engine, while variables live in each scope.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using RhinoPython;
using Xunit;

namespace RhinoDLR_Python.Tests
{
  public class ScriptTests
  {
    /// <summary>
    /// xUnit makes a new class instance per test, so each test starts with an empty buffer.
    /// </summary>
    readonly StringBuilder m_output = new StringBuilder();

    PythonScriptScope NewScope()
    {
      var scope = new PythonScriptScope();
      scope.Output = text => m_output.Append(text);
      return scope;
    }

    [Fact]
    public void StatementsExpressionsAndVariables()
    {
      var scope = NewScope();
      Assert.True(scope.ExecuteScript("x = 20\nprint('x is', x)"));
      Assert.Equal("x is 20\n", m_output.ToString());
      // The statements run first and then the expression: x is 20 from the script above and y is
      // 22, so the result is 42; the spaces around the expression are harmless.
      Assert.Equal(42, scope.EvaluateExpression("y = 22", " x + y "));

      scope.SetVariable("name", "Rhino");
      Assert.Equal("Rhino!", scope.EvaluateExpression("name + '!'"));
      Assert.Contains("name", scope.GetVariableNames());
      scope.RemoveVariable("name");
      Assert.False(scope.ContainsVariable("name"));
      // A removed or unknown name reads as null rather than throwing.
      Assert.Null(scope.GetVariable("name"));
    }

    [Fact]
    public void CompiledCodeRunsEachTime()
    {
      var scope = NewScope();
      scope.SetVariable("count", 0);
      // Compiled once and run twice in the same scope: count goes 0 to 1 to 2, printing each
      // value.
      var code = scope.Compile("count += 1\nprint(count)");
      code.Execute(scope);
      code.Execute(scope);
      Assert.Equal(2, scope.GetVariable("count"));
      Assert.Equal("1\n2\n", m_output.ToString());
    }

    [Fact]
    public void ExitEndsScriptQuietly()
    {
      var scope = NewScope();
      // exit() ends the script at that line, yet ExecuteScript still reports success, because
      // Host.Execute swallows ExitScriptException; compiled code behaves the same.
      Assert.True(scope.ExecuteScript("print('before')\nexit()\nprint('after')"));
      scope.Compile("print('compiled')\nexit()\nprint('after')").Execute(scope);
      Assert.Equal("before\ncompiled\n", m_output.ToString());
    }

    [Fact]
    public void ErrorGivesPythonTraceback()
    {
      var scope = NewScope();
      // A Python error comes out as an exception whose message is the Python one.
      var ex = Assert.ThrowsAny<Exception>(() => scope.ExecuteScript("a = 1\nb = 2\nraise ValueError('bad')"));
      Assert.Equal("bad", ex.Message);
      Assert.Contains("line 3, in <module>", PythonScriptScope.GetStackTrace(ex));
      Assert.Equal(PythonScriptScope.GetStackTrace(ex), scope.GetStackTraceFromException(ex));
    }

    [Fact]
    public void SearchPathsDecideImports()
    {
      var folder = Helpers.Folder("searchpathmodule.py", "value = 7\n");
      var scope = NewScope();
      // The module is found only after its folder is on the search paths.
      Assert.ThrowsAny<Exception>(() => scope.ExecuteScript("import searchpathmodule"));
      // A folder that does not exist and "." in the list do not stop the import from the real
      // folder.
      scope.SetSearchPaths(new[] { Path.Combine(folder, "missing"), folder, "." });
      Assert.Equal(7, scope.EvaluateExpression("import searchpathmodule", "searchpathmodule.value"));
    }

    [Fact]
    public void ScriptContextSeesDocAndId()
    {
      Helpers.LoadPlugIn();
      // The scriptcontext module a script imports is the one in the RSS lib folder.
      Assert.True(File.Exists(Path.Combine(PythonScriptScope.GetRssLibPath(), "scriptcontext.py")));

      var scope = NewScope();
      scope.ScriptContextDoc = RhinoDoc.ActiveDoc;
      // Set on the scope before running, so the script reads this doc and id 2 instead of the
      // default 1.
      scope.ContextId = 2;
      scope.ExecuteScript("import scriptcontext\ndoc, id = scriptcontext.doc, scriptcontext.id");
      Assert.Same(RhinoDoc.ActiveDoc, scope.GetVariable("doc"));
      Assert.Equal(2, scope.GetVariable("id"));

      var other = NewScope();
      // SetupScriptContext sets the doc directly, here to a plain string.
      other.SetupScriptContext("another doc");
      Assert.Equal("another doc", other.EvaluateExpression("import scriptcontext", "scriptcontext.doc"));
    }

    [Fact]
    public void GeometryHasLengthAndIndexing()
    {
      var scope = NewScope();
      const string imports = "from Rhino.Geometry import *\nfrom System.Drawing import Color\n" +
        "plane = Plane(Point3d(1, 2, 3), Vector3d(1, 0, 0), Vector3d(0, 1, 0))\n" +
        "line = Line(Point3d(0, 0, 0), Point3d(4, 5, 6))\n" +
        "color = Color.FromArgb(40, 10, 20, 30)";
      // The expected lengths are 2, 3, 4, 3, then 4 for a plane (origin and three axes), 2 for an
      // interval and a line, and 4 for a color.
      var lengths = "[len(Point2d(1, 2)), len(Point3d(1, 2, 3)), len(Point4d(1, 2, 3, 1)), len(Vector3f(1, 2, 3)), len(plane), len(Interval(0, 1)), len(line), len(color)]";
      Assert.Equal(new object[] { 2, 3, 4, 3, 4, 2, 2, 4 }, ((System.Collections.IEnumerable)scope.EvaluateExpression(imports, lengths)).Cast<object>());
      Assert.Equal(new Rhino.Geometry.Point3d(1, 2, 3), scope.EvaluateExpression("plane[0]"));
      // The z-axis is the cross product of (1,0,0) and (0,1,0): X = 0*0-0*1 = 0, Y = 0*0-1*0 = 0,
      // Z = 1*1-0*0 = 1.
      Assert.Equal(new Rhino.Geometry.Vector3d(0, 0, 1), scope.EvaluateExpression("plane[3]"));
      Assert.Equal(new Rhino.Geometry.Point3d(4, 5, 6), scope.EvaluateExpression("line[1]"));
      // FromArgb(40, 10, 20, 30) gives 10 at index 0 and the alpha, 40, at index 3, so a color
      // indexes as R, G, B, A.
      Assert.Equal((byte)10, scope.EvaluateExpression("color[0]"));
      Assert.Equal((byte)40, scope.EvaluateExpression("color[3]"));
      // An index past the length throws: a line has items 0 and 1 only, a plane 0 to 3.
      Assert.ThrowsAny<Exception>(() => scope.EvaluateExpression("line[2]"));
      Assert.ThrowsAny<Exception>(() => scope.EvaluateExpression("plane[4]"));
    }
  }
}
