// Stand-in for Grasshopper.
