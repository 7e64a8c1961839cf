// Stand-in for Rhino (RhinoCommon): Rhino.Commands (commands, their registry and the running
// command stack) and Rhino.Input.RhinoGet (prompts read from standard input).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        static readonly List<Command> registered = new List<Command>();
        static readonly List<Command> running = new List<Command>();

        readonly Guid id;

        // The Guid attribute names a command; one without it gets a new id.
        protected Command()
        {
            id = GetType().GUID;
            if (id == Guid.Empty) id = Guid.NewGuid();
        }

        public abstract string EnglishName { get; }
        public virtual Guid Id => id;

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        // Host hook: makes the command known to the command line.
        public static void Register(Command command)
        {
            lock (registered) registered.Add(command);
        }

        // Set by RhinoApp.PostCancelEvent; the next prompt of the running command is cancelled.
        internal static bool CancelPending { get; set; }

        internal static Command Find(string englishName)
        {
            lock (registered) return registered.FirstOrDefault(c => c.EnglishName.Equals(englishName, StringComparison.OrdinalIgnoreCase));
        }

        internal static Result Run(Command command, RhinoDoc doc, RunMode mode)
        {
            lock (running) running.Add(command);
            try { return command.RunCommand(doc, mode); }
            finally
            {
                lock (running)
                {
                    running.RemoveAt(running.Count - 1);
                    if (running.Count == 0) CancelPending = false;
                }
            }
        }

        public static bool InCommand()
        {
            lock (running) return running.Count > 0;
        }

        public static Guid[] GetCommandStack()
        {
            lock (running) return running.Select(c => c.Id).ToArray();
        }

        public static Guid LookupCommandId(string name, bool searchForEnglishName) => Find(name)?.Id ?? Guid.Empty;

        public static string LookupCommandName(Guid commandId, bool englishName)
        {
            lock (registered) return registered.FirstOrDefault(c => c.Id == commandId)?.EnglishName;
        }

        // Plug-in commands, then the command line's own.
        public static string[] GetCommandNames(bool english, bool loaded)
        {
            lock (registered) return registered.Select(c => c.EnglishName).Concat(RhinoApp.BuiltInCommands).ToArray();
        }
    }
}

namespace Rhino.Input
{
    public static class RhinoGet
    {
        // Prompts on the command line and reads the next typed line: an empty line is Nothing when
        // acceptNothing, otherwise Cancel; end of input is Cancel.
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            if (Command.CancelPending) return Result.Cancel;
            RhinoApp.WriteLine(prompt + ":");
            string line = Console.In.ReadLine();
            if (line == null) return Result.Cancel;
            if (line.Length == 0) return acceptNothing ? Result.Nothing : Result.Cancel;
            outputString = line;
            return Result.Success;
        }
    }
}
