// Stand-in for Rhino's RhinoCommon SDK (Rhino.Commands): Rhino is the host program and is not
// rebuilt. Only the members that the plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    [Flags]
    public enum Style { None = 0, ScriptRunner = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string englishName, Result result)
        {
            CommandEnglishName = englishName;
            CommandResult = result;
        }

        public string CommandEnglishName { get; }
        public Result CommandResult { get; }
    }

    public abstract class Command
    {
        static readonly List<Command> loaded = new List<Command>();

        /// <summary>The host creates a plug-in's commands when it loads the plug-in; they stay loaded.</summary>
        protected Command() { loaded.Add(this); }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Raised after each command has run, with its result.</summary>
        public static event EventHandler<CommandEventArgs> EndCommand;

        internal static Command Find(string englishName) =>
            loaded.LastOrDefault(command => string.Equals(command.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

        internal static Result Run(Command command, RhinoDoc doc, RunMode mode)
        {
            var result = command.RunCommand(doc, mode);
            EndCommand?.Invoke(command, new CommandEventArgs(command.EnglishName, result));
            return result;
        }
    }
}
