/*
 * Supplies code completion and help text for a Python script editor by running a script's import
 * lines in a separate IronPython scope and inspecting the objects that result. CodeComplete is the
 * static entry point. It reads the text before the caret, picks a completion kind from the trigger
 * character (space or dot) and a set of regexes, and asks Intellisense for module names, module
 * members, or the members of a dotted expression. Every call shares one lazily created
 * Intellisense instance, whose scope keeps the search paths in effect when it was first built.
 * Results come back as CompletionData pairs of a name and an image index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RhinoPython;
using Microsoft.Scripting.Actions;
using IronPython.Runtime;
using IronPython.Runtime.Types;

namespace RhinoDLR_Python
{
  /// <summary>
  /// Pairs a completion name with an image index. The values set in this code are 0 for sibling
  /// files and folders, 2 for capitalized module names and namespaces, and 3, 4, 5, 8, 9 or 10 for
  /// the member kinds that Intellisense.Evaluate tells apart.
  /// </summary>
  public class CompletionData
  {
    public string Name { get; private set; }
    public int Image { get; private set; }
    public CompletionData(string name, int image)
    {
      Name = name;
      Image = image;
    }
  }

  public static class CodeComplete
  {
    /// <summary>
    /// Created on first access through the Intellisense property and then reused by every call.
    /// </summary>
    static Intellisense g_intellisense;
    /// <summary>
    /// Overwritten by each GetCompletionData and GetDocString call. It only matters to the first
    /// read of the Intellisense property, which passes it to the scope.
    /// </summary>
    static string[] g_search_paths = null;
    static Intellisense Intellisense
    {
      get
      {
        if (g_intellisense == null)
          g_intellisense = new Intellisense(g_search_paths);
        return g_intellisense;
      }
    }

    /// <summary>
    /// Needs at least one line and a caret column of 2 or more. It takes the last character of the
    /// last line as the trigger and passes the earlier lines as context. For example, ["import os",
    /// "os."] gives trigger ".", caret line "os." and context ["import os"].
    /// </summary>
    public static IList<CompletionData> GetCompletionData(string[] searchPaths, IList<string> linesBeforeAndIncludingCaret, int caretColumn, string fileName)
    {
      if (null == linesBeforeAndIncludingCaret || linesBeforeAndIncludingCaret.Count == 0 || caretColumn < 2)
        return null;

      var lastLineString = linesBeforeAndIncludingCaret.Last();
      var text = lastLineString.Last();

      var linesBeforeCaretLine = linesBeforeAndIncludingCaret.Take(linesBeforeAndIncludingCaret.Count() - 1).ToList();

      return GetCompletionData(searchPaths, lastLineString, linesBeforeCaretLine, text.ToString(), fileName);
    }

    /// <summary>
    /// Only a space or a dot can start completion. Any other trigger, "(" included, returns null.
    /// </summary>
    public static IList<CompletionData> GetCompletionData(string[] searchPaths, string lineStringBeforeCaret, IList<string> linesStringBeforeCaretLine, string text, string fileName)
    {
      g_search_paths = searchPaths;
      if (text != " " && text != ".")
        return null;

      if (null == lineStringBeforeCaret)
        return null;

      IList<CompletionData> list = null;

      if (null != text)
      {
        switch (text)
        {
          case "(":
            break;
          case " ":
            // Matches "import " alone, "from " alone, or an import list that ends in a comma such
            // as "import os, ", and in each case offers module names.
            var match = Regex.Match(lineStringBeforeCaret, @"^import\s+(?<modules>[\w][\w-. ,]*),|^import\s+$|^from\s$");
            if (match.Success)
            {
              list = ModuleNameCompletionData(fileName);
            }
            else
            {
              // Matches "from X import " or "from X import a, " and lists the members of X. For
              // "from math import " the module group is "math".
              match = Regex.Match(lineStringBeforeCaret, @"^from\s+(?<module>[\w][\w-. ]*)\s+import(\s*|\s[\w]*[,]\s*)$");
              if (match.Success)
              {
                var moduleName = match.Groups["module"].Value;
                list = ModuleItemCompletionData(moduleName);
              }
            }
            break;
          case ".":
            // Matches a dotted module path being typed after import or from. "import System."
            // gives the module "System" and then its members.
            match = Regex.Match(lineStringBeforeCaret, @"^(import|from)\s(?<module>[\w.]*)[.]$");
            if (match.Success)
            {
              var moduleName = match.Groups["module"].Value;
              list = ModuleItemCompletionData(moduleName);
            }
            else
            {
              // Otherwise it takes the identifier chain just before the final dot, which must
              // start with a letter. "x = rs." yields "rs", which is then evaluated against the
              // earlier import lines.
              match = Regex.Match(lineStringBeforeCaret, @"(?<caret_line_without_ending_dot>[a-zA-Z][\w.]*)[.]$");
              if (match.Success)
              {
                var caretLine = match.Groups["caret_line_without_ending_dot"].Value;
                list = DotCompletionData(linesStringBeforeCaretLine, caretLine, fileName);
              }
            }
            break;
        }
      }
      return list;
    }

    /// <summary>
    /// Starts from the cached module list, giving image 2 to names that start with an uppercase
    /// letter (such as "Rhino") and 10 to the rest. When fileName ends in .py, it also adds the
    /// neighbouring .py files and the subfolders of the script's folder, each with image 0.
    /// </summary>
    static IList<CompletionData> ModuleNameCompletionData(string fileName)
    {
      //autocomplete on module name.
      // clr.AddReferenceToFile("RhinoCommon.dll"), Intellisense.GetModuleList() doesn't return the RhinoCommon namespaces thats why its hard coded here.
      var modules = Intellisense.GetModuleList();
      if (null == modules || modules.Count < 1)
        return null;

      var list = new List<CompletionData>(modules.Count);
      for (var i = 0; i < modules.Count; i++)
      {
        var item = modules[i];
        var first = item[0];
        int imageIndex = 10;
        if (Char.IsUpper(first))
          imageIndex = 2;
        list.Add(new CompletionData(item, imageIndex));
      }

      // If the editor instance is attached to physical file we can iterate thru the directory its stored in and get the module names which are located in it.
      if (fileName.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
      {
        var directory = Path.GetDirectoryName(fileName);
        if (String.IsNullOrWhiteSpace(directory))
          return null;

        var files = Directory.GetFiles(directory, "*.py");
        // A folder holding a single .py file adds nothing. Otherwise every .py file except
        // fileName itself is listed by its name without the extension.
        if (null != files && files.Length > 1)
        {
          for (int i = 0; i < files.Length; i++)
          {
            if (!files[i].Equals(fileName, StringComparison.OrdinalIgnoreCase))
            {
              string file = Path.GetFileNameWithoutExtension(files[i]);
              list.Add(new CompletionData(file, 0));
            }
          }
        }

        var dirs = Directory.GetDirectories(directory);
        if (null != dirs)
        {
          for (int i = 0; i < dirs.Length; i++)
          {
            // The folder name is the text after the last separator. An index of 0 or -1 skips that
            // entry.
            var index = dirs[i].LastIndexOf(Path.DirectorySeparatorChar);
            if (index > 0)
            {
              var name = dirs[i].Substring(index + 1);
              list.Add(new CompletionData(name, 0));
            }
          }
        }
      }
      return list;
    }

    /// <summary>
    /// Gives each public name from GetModuleItems image 10. It returns null for an empty module
    /// name or when no names come back.
    /// </summary>
    static IList<CompletionData> ModuleItemCompletionData(string moduleName)
    {
      if (String.IsNullOrEmpty(moduleName))
        return null;

      var modules = Intellisense.GetModuleItems(moduleName);
      if (null == modules || modules.Count < 1)
        return null;

      var list = new List<CompletionData>(modules.Count);
      for (var i = 0; i < modules.Count; i++)
      {
        var item = modules[i];
        list.Add(new CompletionData(item, 10));
      }
      return list;
    }

    /// <summary>
    /// Rebuilds a small script from the earlier lines that start with import, from or clr, then
    /// asks Intellisense.Evaluate for the members of the caret expression. StartsWith checks from
    /// column 0, so indented import lines are left out.
    /// </summary>
    static IList<CompletionData> DotCompletionData(IList<string> linesString, string caretLine, string fileName)
    {
      //check for script editor intellisense.
      var importStmtLines = from s in linesString
                            where s.StartsWith("import", StringComparison.Ordinal) || s.StartsWith("from", StringComparison.Ordinal) || s.StartsWith("clr", StringComparison.Ordinal)
                            select s;


      var builder = new StringBuilder();

      foreach (var line in importStmtLines)
        builder.AppendLine(line);

      if (String.IsNullOrEmpty(caretLine))
        return null;

      // Takes the tail of caretLine that ends in a character other than a dot. For
      // "Rhino.Geometry" the whole text is kept.
      var match = Regex.Match(caretLine, @"[\w.]*[^.]+$");
      if (!match.Success)
        return null;

      var last = match.Value;
      List<string> names;
      List<int> images;
      if (true == Intellisense.Evaluate(fileName, builder.ToString(), last, out names, out images))
      {
        // Results are used only when both lists are non-empty and the same length, so each name
        // has its own image.
        if (names.Count > 0 && names.Count == images.Count)
        {
          var list = new List<CompletionData>(names.Count);
          for (int i = 0; i < names.Count; i++)
          {
            list.Add(new CompletionData(names[i], images[i]));
          }
          return list;
        }
      }
      return null;
    }

    /// <summary>
    /// Workhorse function that does PythonScriptScope.EvaluateExpression(statements, eval) where
    /// statements is made up of the import statements found in the code and eval is the object
    /// that we want help on
    /// </summary>
    public static string GetDocString(string[] searchPaths, IList<string> linesBeforeAndIncludingCaret, int caretColumn)
    {
      // Returns the help() text for the word at the end of the caret line. It stores the search
      // paths the same way GetCompletionData does.
      g_search_paths = searchPaths;
      var lines = linesBeforeAndIncludingCaret;
      var caretLine = lines.Last();

      if (String.IsNullOrEmpty(caretLine))
        return null;

      // Rejects a caret line that ends in whitespace, is a whole-line comment, or ends just after
      // a closed quoted string such as x = "abc".
      string regex = @"\s$|^\s*#.*$|""[^""]*""$|'[^']*'$";
      if (Regex.IsMatch(caretLine, regex))
        return null;

      regex = @"^\s*def";
      if (Regex.IsMatch(caretLine, regex))
        return null;

      // Brackets, operators, punctuation, dot and whitespace all delimit words. The capture group
      // makes Regex.Split keep the delimiters, so the last element is the text after the final
      // delimiter: "rs.AddPoint" splits into ["rs", ".", "AddPoint"] and ends with "AddPoint".
      string spaceLookBack = @"\(|\)|\[|\]|\{|\}|@|,|:|\.|`|=|;|\+|-|\*|/|%|&|\||\^|>|<|\s";
      string split = Regex.Split(caretLine, string.Format("({0})", spaceLookBack)).LastOrDefault();

      string docString = null;
      // Runs only when that last piece starts with a letter. For "x = 5" the piece is "5", so the
      // result stays null.
      if (!string.IsNullOrEmpty(split) && char.IsLetter(split[0]))
      {
        // Collects every import and from...import line, including indented ones and in any letter
        // case, each joined after a newline, to run as statements first.
        string evalkey = lines.Where(ln => Regex.IsMatch(ln, @"(?i)(^\s*import|^\s*from.*import)"))
                                .Aggregate(string.Empty, (curr, next) => curr + "\n" + next);

        // Uses the same delimiters minus the dot, so the key keeps dotted access. "x =
        // rs.AddPoint" gives "rs.AddPoint".
        string partialKey = Regex.Match(lines.LastOrDefault(), String.Format(@"[^{0}]*$", spaceLookBack.Replace(@"|\.", ""))).Value;
        // The bare keywords if and while get no help lookup.
        if (partialKey != "if" && partialKey != "while")
          docString = Intellisense.EvaluateHelp(evalkey, partialKey);
      }

      return docString;
    }
  }

  /// <summary>
  /// Wraps one PythonScriptScope that is used for inspection. It caches the module name list, lists
  /// module members with dir(), evaluates expressions to sort their members into kinds for
  /// completion, and captures help() output through the scope's Output callback.
  /// </summary>
  public class Intellisense
  {
    static public bool Enabled = true;

    readonly PythonScriptScope m_intellisense_scope;
    /// <summary>
    /// Null until GetModuleList first runs, after which it holds the cached names.
    /// </summary>
    List<string> m_autocomplete_modules;
    /// <summary>
    /// Reused buffer that EvaluateHelp clears and LocalStringCallback fills.
    /// </summary>
    readonly StringBuilder m_sb = new StringBuilder();

    public Intellisense(string[] searchPaths)
    {
      m_intellisense_scope = new PythonScriptScope();
      m_intellisense_scope.SetSearchPaths(searchPaths);
    }

    public PythonScriptScope Scope
    {
      get { return m_intellisense_scope; }
    }

    public List<String> GetModuleList()
    {
      // Built only once. Four fixed names come first, then each name from sys.builtin_module_names
      // that doesn't start with an underscore. If the evaluation fails, the error is ignored and
      // whatever was added so far is kept.
      if (null == m_autocomplete_modules)
      {
        m_autocomplete_modules = new List<String> { "rhinoscriptsyntax", "scriptcontext", "Rhino", "System" };

        // get a list of all the builtin modules

        try
        {
          var builtins = m_intellisense_scope.EvaluateExpression("import sys", "sys.builtin_module_names") as PythonTuple;
          if (null != builtins)
          {
            for (int i = 0; i < builtins.Count; i++)
            {
              var str = builtins[i].ToString();
              if (!str.StartsWith("_"))
              {
                m_autocomplete_modules.Add(str);
              }
            }
          }
        }
        catch (Exception)
        {
        }
      }
      // Returns a copy, so callers can't change the cache.
      return new List<String>(m_autocomplete_modules);
    }

    /// <summary>
    /// Requires GetModuleList to have run first, because the cache is null until then.
    /// </summary>
    public void AddToModuleAutocomplete(string moduleName)
    {
      m_autocomplete_modules.Add(moduleName);
    }

    /// <summary>
    /// Runs "import name" and then dir(name). A failure, a result that isn't a PythonList, or a
    /// module whose names all start with an underscore returns null.
    /// </summary>
    public List<String> GetModuleItems(string modulename)
    {
      List<string> names = null;
      if (false == string.IsNullOrEmpty(modulename))
      {
        object value;
        try
        {
          value = m_intellisense_scope.EvaluateExpression("import " + modulename, "dir(" + modulename + ")");
        }
        catch (Exception)
        {
          value = null;
        }

        var items = value as PythonList;

        if (null != items && items.Count > 0)
        {
          names = new List<string>();
          for (int i = 0; i < items.Count; i++)
          {
            var str = items[i].ToString();
            if (!str.StartsWith("_"))
            {
              names.Add(str);
            }
          }
          if (names.Count < 1)
            names = null;
        }
      }
      return names;
    }

    /// <summary>
    /// Compares without regard to case against the rhinoscriptsyntax names, calling GetModuleItems
    /// again on each call.
    /// </summary>
    public bool IsRhinoScriptSyntaxFunction(string name)
    {
      var rssFunctions = GetModuleItems("rhinoscriptsyntax");
      if (null == rssFunctions)
        return false;

      for (int i = 0; i < rssFunctions.Count; i++)
      {
        if (0 == String.Compare(rssFunctions[i], name, StringComparison.OrdinalIgnoreCase))
          return true;
      }
      return false;
    }


    /// <summary>
    /// Runs the statements, assigns evalItem to _evalresult_, and fills names and images by the
    /// kind of result. A Python module gives its public non-type members, with submodules as a
    /// fallback. A .NET namespace gives its members. An enum type gives its value names. Anything
    /// else gives dir() names sorted by type(). It returns true when any name was found, and it
    /// swallows exceptions.
    /// </summary>
    public bool Evaluate(string activeDocFullPath, string statements, string evalItem, out List<string> names, out List<int> images)
    {
      names = new List<string>();
      images = new List<int>();

      bool rc = false;
      string before = null;
      bool changed = false;
      try
      {
        // The working directory is switched to the script's folder so relative paths resolve
        // there. The finally block restores it even when evaluation throws.
        before = Directory.GetCurrentDirectory();
        if (!string.IsNullOrEmpty(activeDocFullPath))
        {
          Directory.SetCurrentDirectory(Path.GetDirectoryName(activeDocFullPath));
          changed = true;
        }

        // With the statements "import rhinoscriptsyntax as rs" and the evalItem "rs", the script
        // run is that line followed by "_evalresult_ = rs".
        m_intellisense_scope.ExecuteScript(statements + "\n_evalresult_ = " + evalItem);

        object evalResult = m_intellisense_scope.GetVariable("_evalresult_");

        var module = evalResult as PythonModule;
        var dotnet = evalResult as NamespaceTracker;
        if (null != module)
        {
          var moduleList = new List<string>();
          var pythonDictionary = module.Get__dict__().items().ToList();
          for (int i = 0; i < pythonDictionary.Count; i++)
          {
            var kvp = pythonDictionary[i] as PythonTuple;
            if (null != kvp && kvp.Count > 1)
            {
              var key = kvp[0].ToString();

              if (!key.StartsWith("_"))
              {
                var obj = kvp[1];

                if (obj is IronPython.Runtime.PythonModule)
                {
                  moduleList.Add(key);
                  continue;
                }
                else if (obj is Microsoft.Scripting.Actions.NamespaceTracker)
                  continue;
                else if (obj is IronPython.Runtime.Types.PythonType)
                  continue;	//not add python type to intell sense list

                int imageIndex = 3;
                // Python and builtin functions get image 4 and other public values get 3.
                // Submodules, namespaces and Python types are held back.
                if (obj is IronPython.Runtime.PythonFunction || obj is IronPython.Runtime.Types.BuiltinFunction)
                  imageIndex = 4;
                names.Add(key);
                images.Add(imageIndex);
              }
            }
          }
          // Submodules are listed, with image 3, only when the module has no other public members.
          if (names.Count == 0 && moduleList.Count > 0)
          {
            for (int i = 0; i < moduleList.Count; i++)
            {
              names.Add(moduleList[i]);
              images.Add(3);
            }
          }

          rc = (names.Count > 0);
        }
        else if (null != dotnet)
        {
          foreach (var d in dotnet)
          {
            int img = 3;
            // Nested types get 5 when they are enums and 3 otherwise, nested namespaces get 2, and
            // anything else gets 3.
            var tracker = d.Value as NestedTypeTracker;
            if (null != tracker)
            {
              img = (tracker.Type.IsEnum ? 5 : 3);
            }
            else if (d.Value is NamespaceTracker)
              img = 2;

            names.Add(d.Key);
            images.Add(img);
          }
          rc = (names.Count > 0);
        }
        else
        {
          var evalResultType = evalResult as PythonType;
          var isEnum = false;
          if (null != evalResultType)
          {
            // A Python type backed by a CLR enum lists its value names directly instead of going
            // through dir().
            var clrType = evalResultType.__clrtype__();
            if (clrType.IsEnum)
            {
              var enumNames = Enum.GetNames(clrType);
              isEnum = true;
              for (int i = 0; i < enumNames.Length; i++)
              {
                names.Add(enumNames[i]);
                images.Add(10);
              }
            }
          }
          if (false == isEnum)
          {
            var obj = m_intellisense_scope.EvaluateExpression("dir(" + evalItem + ")");
            var listCollection = obj as PythonList;
            if (null != listCollection)
            {

              for (int i = 0; i < listCollection.Count; i++)
              {
                var name = listCollection[i].ToString();
                if (!name.StartsWith("_"))
                {
                  try
                  {
                    // Each member's type is evaluated separately, and a member whose type() call
                    // throws is left out.
                    obj = m_intellisense_scope.EvaluateExpression("type(" + evalItem + "." + name + ")");
                  }
                  catch (Exception)
                  {
                    continue;
                  }
                  evalResultType = obj as PythonType;
                  int img = 10;
                  if (null != evalResultType)
                  {
                    // Events get 9, builtin methods and functions get 4, and other types reached
                    // through a NestedTypeTracker get 8. Everything else keeps 10.
                    var typeTracker = (TypeTracker)evalResultType as NestedTypeTracker;
                    if (null != typeTracker)
                    {
                      var type = typeTracker.Type;
                      if (type == typeof(ReflectedEvent) || type == typeof(ReflectedEvent.BoundEvent))
                        img = 9;
                      else if (type == typeof(BuiltinMethodDescriptor) || type == typeof(BuiltinFunction))
                        img = 4;
                      else
                      {
                        img = 8;
                      }
                    }
                  }
                  names.Add(name);
                  images.Add(img);
                }
              }
            }
          }
          rc = (names.Count > 0);
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        if (changed)
        {
          Directory.SetCurrentDirectory(before);
        }
      }

      return rc;
    }

    /// <summary>
    /// Receives the text the scope writes to its output while EvaluateHelp runs.
    /// </summary>
    void LocalStringCallback(string text)
    {
      m_sb.Append(text);
    }

    /// <summary>
    /// Workhorse function that does PythonScriptScope.EvaluateExpression(statements, eval) where
    /// statements is made up of the import statements found in the code and eval is the object
    /// that we want help on
    /// </summary>
    public string EvaluateHelp(string statements, string evalItem)
    {
      // Clears the buffer, routes scope output into it, runs help(evalItem) after the statements
      // and returns what was printed. On an exception it writes the message to the console and
      // returns null. The Output callback stays assigned after the call returns.
      string rc = null;
      try
      {
        m_sb.Length = 0;
        m_intellisense_scope.Output = LocalStringCallback;
        m_intellisense_scope.EvaluateExpression(statements, "help(" + evalItem + ")");
        rc = m_sb.ToString();
      }
      catch (Exception e)
      {
        Console.WriteLine(string.Format("Exception::: {0}", e.Message));
      }

      return rc;
    }
  }
}
