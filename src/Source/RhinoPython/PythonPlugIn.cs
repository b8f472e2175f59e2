using System.Collections.Generic;
using System.IO;
using System.Linq;
using RhinoPythonHost;

namespace RhinoPython
{
  /// <summary>
  /// The IronPython plug-in: Rhino's entry into this assembly. Holds the Python search paths
  /// and the Atom editor listener's port.
  /// </summary>
  public class PythonPlugIn : Rhino.PlugIns.PlugIn
  {
    List<string> m_search_paths;

    public PythonPlugIn()
    {
      Instance = this;
      AtomListenerPort = 8080;
    }

    public static PythonPlugIn Instance { get; private set; }

    public int AtomListenerPort { get; set; }

    /// <summary>The default search paths, then the user's.</summary>
    public List<string> SearchPaths
    {
      get { return m_search_paths ?? (m_search_paths = DefaultSearchPaths()); }
      set { m_search_paths = value; }
    }

    /// <summary>The RSS lib and Python standard lib folders, where they exist.</summary>
    public static List<string> DefaultSearchPaths()
    {
      return new[] { PythonScriptScope.GetRssLibPath(), PythonScriptScope.GetStandardLibPath() }.Where(Directory.Exists).ToList();
    }

    public RhinoHttpListener AtomEditorListener
    {
      get { return RhinoHttpListener.GetInstance(() => AtomListenerPort, () => SearchPaths, DefaultSearchPaths, paths => SearchPaths = paths); }
    }
  }
}
