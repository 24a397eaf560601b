/*
 * Declares the command-line options that the CommandLine parser fills before App.Main checks them.
 * The parser requires input, style sheet and output, yet App.Main still rejects blank paths and
 * missing files.
 */
namespace Siemens.Applications.Xslt
{
    using CommandLine;
    using System.Collections.Generic;

    internal sealed class ProgramOptions
    {
        [Option('i', "input", HelpText = "Path for the input file", Required = true)]
        public string InputFile { get; set; }

        [Option('x', "xsl", HelpText = "Path for the style sheet file", Required = true)]
        public string StyleSheetFile { get; set; }

        /// <summary>
        /// Each entry must be key:value; because only the first colon splits, the value may itself
        /// contain colons.
        /// </summary>
        [Option('p', "params", HelpText = "Parameters as key:value used in the style sheet")]
        public IEnumerable<string> Parameters { get; set; }

        [Option('o', "output", HelpText = "Path for the output file", Required = true)]
        public string OutputFile { get; set; }

        /// <summary>
        /// Applied only when --validate is also given; without it, App.Main still checks that the
        /// file exists.
        /// </summary>
        [Option('s', "xsd", HelpText = "Path for the schema file")]
        public string SchemaFile { get; set; }

        [Option('v', "validate", Default = false, HelpText = "Validate the output file")]
        public bool Validate { get; set; }

        [Option('e', "evaluate", HelpText = "XPATH expression for evaluation of the output file")]
        public string XPathEvaluation { get; set; }
    }
}
