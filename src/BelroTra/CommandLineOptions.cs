/*
 * Command-line options: a driver mode switch plus an optional solution file path as the first
 * positional value.
 */
using CommandLine;

namespace BelroTra
{
    internal class CommandLineOptions
    {
        /// <summary>
        /// The two flags sit in different SetName groups, so the parser rejects passing both
        /// together.
        /// </summary>
        [Option("clone-drivers", SetName = "new", HelpText = "Clone development drivers.")]
        public bool CloneDrivers { get; set; }

        [Option("dev-drivers", SetName = "existing", HelpText = "Use development drivers.")]
        public bool DevDrivers { get; set; }

        [Value(0, HelpText = "Solution file name.", Required = false)]
        public string? SolutionPath { get; set; }
    }
}
