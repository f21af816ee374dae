using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Demigod;

/// Members that MainForm calls and net48 lacks, in the form newer .NET gives them.
internal static class Net48
{
    static readonly ConditionalWeakTable<ProcessStartInfo, Arguments> Lists = new();

    extension(Environment)
    {
        /// The launcher's own executable. Under Mono the process is the runtime itself, so the
        /// entry assembly is asked instead.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Process process)
    {
        /// net48 cannot walk a process tree; the client is one process, and that is ended.
        public void Kill(bool entireProcessTree) => process.Kill();
    }

    extension(ProcessStartInfo info)
    {
        public Collection<string> ArgumentList => Lists.GetValue(info, i => new Arguments(i));
    }

    /// Keeps Arguments in step with the list, each entry quoted as one argument.
    sealed class Arguments(ProcessStartInfo info) : Collection<string>
    {
        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            info.Arguments = string.Join(" ", this.Select(Quote));
        }

        // Backslashes are doubled only before a quote, the way both Windows and Mono read them back.
        static string Quote(string arg) =>
            "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
    }
}
