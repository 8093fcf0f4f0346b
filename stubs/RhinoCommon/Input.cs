// Stand-in for Rhino's RhinoCommon SDK (Rhino.Input, Rhino.Input.Custom): Rhino is the host
// program and is not rebuilt. Its command line is standard input: one answer a line, an empty line
// is Enter, an option is typed as Name=Value, and "Cancel" or the end of input cancels.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, String = 12 }
}

namespace Rhino.Input.Custom
{
    /// <summary>Reads one answer from standard input after printing the prompt.</summary>
    static class CommandLine
    {
        /// <summary>The trimmed answer, or null to cancel.</summary>
        internal static string Ask(string prompt)
        {
            Console.Out.Write(prompt + ": ");
            var line = Console.In.ReadLine();
            Console.Out.WriteLine(line ?? "");
            line = line?.Trim();
            return line == null || string.Equals(line, "Cancel", StringComparison.OrdinalIgnoreCase) ? null : line;
        }
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName) { Index = index; EnglishName = englishName; }

        public int Index { get; }
        public string EnglishName { get; }
        /// <summary>The chosen entry of a list option.</summary>
        public int CurrentListOptionIndex { get; internal set; }
        internal string[] ListValues { get; set; }
        internal OptionToggle Toggle { get; set; }
        /// <summary>The values it can take: a toggle's are its off and on values.</summary>
        internal string[] Values => Toggle != null ? new[] { Toggle.OffValue, Toggle.OnValue } : ListValues;
        internal string Value => Values[Toggle != null ? (Toggle.CurrentValue ? 1 : 0) : CurrentListOptionIndex];
    }

    public abstract class GetBaseClass
    {
        readonly List<CommandLineOption> options = new List<CommandLineOption>();
        string prompt = "";
        bool acceptNothing;
        CommandLineOption chosen;
        Result commandResult = Result.Success;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void AcceptNothing(bool enable) => acceptNothing = enable;
        public void ClearCommandOptions() => options.Clear();
        public CommandLineOption Option() => chosen;
        public Result CommandResult() => commandResult;

        /// <summary>Gives the option's index, counted from 1.</summary>
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex) =>
            Add(new CommandLineOption(options.Count + 1, englishOptionName) { ListValues = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex });

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) =>
            Add(new CommandLineOption(options.Count + 1, englishName) { Toggle = toggleValue });

        int Add(CommandLineOption option)
        {
            options.Add(option);
            return option.Index;
        }

        /// <summary>Set by a GetString: what Enter answers.</summary>
        protected string DefaultString { get; set; }

        /// <summary>Text that names no option; GetString takes it, GetOption asks again.</summary>
        protected abstract bool TakeText(string text);

        /// <summary>Prompts until an answer fits: an option, Enter, text a getter takes, or a cancel.</summary>
        protected GetResult Ask()
        {
            var shown = prompt + (DefaultString != null ? $" <{DefaultString}>" : "");
            while (true)
            {
                var listed = options.Count == 0 ? shown : shown + " ( " + string.Join("  ", options.Select(o => $"{o.EnglishName}={o.Value}")) + " )";
                var answer = CommandLine.Ask(listed);
                if (answer == null)
                {
                    commandResult = Result.Cancel;
                    return GetResult.Cancel;
                }
                if (answer.Length == 0)
                {
                    if (DefaultString != null && TakeText(DefaultString))
                        return GetResult.String;
                    if (acceptNothing)
                        return GetResult.Nothing;
                    continue;
                }
                var parts = answer.Split(new[] { '=' }, 2);
                var option = options.FirstOrDefault(o => string.Equals(o.EnglishName, parts[0].Trim(), StringComparison.OrdinalIgnoreCase));
                if (option != null && Choose(option, parts.Length > 1 ? parts[1].Trim() : null))
                {
                    chosen = option;
                    return GetResult.Option;
                }
                if (option == null && TakeText(answer))
                    return GetResult.String;
                Console.Out.WriteLine(option == null ? $"Unknown option: {answer}" : $"Choose {option.EnglishName}=" + string.Join("|", option.Values));
            }
        }

        /// <summary>A toggle flips without a value; a list needs one of its values.</summary>
        static bool Choose(CommandLineOption option, string value)
        {
            var index = value == null && option.Toggle != null ? (option.Toggle.CurrentValue ? 0 : 1)
                : Array.FindIndex(option.Values, v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return false;
            if (option.Toggle != null)
                option.Toggle.CurrentValue = index == 1;
            else
                option.CurrentListOptionIndex = index;
            return true;
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask();
        protected override bool TakeText(string text) => false;
    }

    public class GetString : GetBaseClass
    {
        string result;

        public void SetDefaultString(string defaultValue) => DefaultString = defaultValue;
        public GetResult Get() => Ask();
        public string StringResult() => result;

        protected override bool TakeText(string text)
        {
            result = text;
            return true;
        }
    }
}
