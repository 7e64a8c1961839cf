// Stand-in for RhinoCommon (Rhino 8).
