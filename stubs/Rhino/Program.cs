// Stand-in for the Rhino host program: loads the IronPython plug-in as Rhino does, gives its
// thread a SynchronizationContext as Rhino's UI thread has, then runs each line of standard
// input as a command macro until input ends.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

/// <summary>Runs what is posted to it, in order, on the thread that calls Run.</summary>
class UIThreadContext : SynchronizationContext
{
  readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();

  public override void Post(SendOrPostCallback d, object state)
  {
    m_queue.Add(() => d(state));
  }

  public void Run()
  {
    foreach (var action in m_queue.GetConsumingEnumerable())
      action();
  }

  public void Complete()
  {
    m_queue.CompleteAdding();
  }
}

static class Program
{
  static void Main()
  {
    Rhino.PlugIns.PlugIn.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "RhinoDLR_Python.dll"));
    var context = new UIThreadContext();
    SynchronizationContext.SetSynchronizationContext(context);
    var input = new Thread(() =>
    {
      string line;
      while ((line = Console.ReadLine()) != null)
      {
        var macro = line;
        context.Post(state => Rhino.RhinoApp.RunScript(macro, false), null);
      }
      context.Complete();
    });
    input.IsBackground = true;
    input.Start();
    context.Run();
  }
}
