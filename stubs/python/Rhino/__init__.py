# Stand-in for Rhino's `Rhino` Python module (RhinoCommon seen from Python), for scripts the
# stand-in Rhino runs with python3: RhinoApp.WriteLine prints the line, and the stand-in adds
# every printed line to its command history.


class RhinoApp(object):
    @staticmethod
    def WriteLine(message="", *args):
        print(str(message).format(*args) if args else message, flush=True)
