# Stand-in for Rhino's scriptcontext module: the running script's context, set by the
# IronPython plug-in before a script runs.
doc = None  # the active Rhino document
id = 1      # 1: the script runs in Rhino
