// Stand-in for RhinoCommon's Rhino.PlugIns.PlugIn: loads a plug-in assembly as Rhino does
// (one instance of its plug-in class and of each command class) and finds it by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;

namespace Rhino.PlugIns
{
  public abstract class PlugIn
  {
    static readonly List<PlugIn> m_plugins = new List<PlugIn>();

    Guid Id
    {
      get { return GetType().GUID; }
    }

    /// <summary>Rhino knows a plug-in by its assembly's title.</summary>
    string Name
    {
      get { return GetType().Assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title; }
    }

    /// <summary>The plug-in's own folder beside the host's binaries.</summary>
    public string SettingsDirectory
    {
      get { return Path.Combine(AppContext.BaseDirectory, Name); }
    }

    public static void LoadPlugIn(string path)
    {
      var assembly = Assembly.LoadFrom(path);
      if (m_plugins.Exists(p => p.GetType().Assembly == assembly))
        return;
      var types = assembly.GetExportedTypes().Where(t => !t.IsAbstract).ToList();
      foreach (var type in types.Where(t => t.IsSubclassOf(typeof(PlugIn))))
        m_plugins.Add((PlugIn)Activator.CreateInstance(type));
      foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Command))))
        Command.m_commands.Add((Command)Activator.CreateInstance(type));
    }

    public static Guid IdFromName(string pluginName)
    {
      var plugin = m_plugins.Find(p => p.Name == pluginName);
      return plugin == null ? Guid.Empty : plugin.Id;
    }

    public static PlugIn Find(Guid pluginId)
    {
      return m_plugins.Find(p => p.Id == pluginId);
    }
  }
}
