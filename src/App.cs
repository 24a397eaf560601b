/*
 * Runs one XSLT transformation from the command line and can then check its result. Main checks
 * every option and collects the parameter pairs into a dictionary, and only then builds an App and
 * calls Run. Run reads the input and writes the transformed output. If asked, it rereads the
 * output for schema validation and again for an XPath check. Failures in those later steps are
 * thrown as ValidationException or EvaluationException rather than returned. An App owns a Ctrl+C
 * handler from construction until Dispose, and it gathers schema messages in a list that the
 * Validate callback fills.
 */
namespace Siemens.Applications.Xslt
{
#pragma warning disable IDE0001 // Simplify Names
    using xml = System.Xml;
    using xmlXsl = System.Xml.Xsl;
    using xmlXpath = System.Xml.XPath;
#pragma warning restore IDE0001 // Simplify Names
    using xmlSchema = System.Xml.Schema;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.XPath;
    using xmlLinq = System.Xml.Linq;

    internal sealed class App : IDisposable
    {
        private readonly string _inputFile;
        private readonly string _styleSheetFile;

        /// <summary>
        /// Holds only pairs that passed Main's checks: the key and value are not blank, and keys
        /// are unique under the dictionary's default case-sensitive comparison.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _parameters;

        private readonly string _outputFile;

        /// <summary>
        /// May be null or blank; it is used only when _validate is set, as an extra schema added to
        /// those the output itself names.
        /// </summary>
        private readonly string _schemaFile;

        private readonly bool _validate;

        /// <summary>
        /// A null or blank value skips the XPath check in Run.
        /// </summary>
        private readonly string _xPathEvaluation;

        /// <summary>
        /// Filled by the Validate callback during document.Validate; any entry, whether warning or
        /// error, makes Run throw.
        /// </summary>
        private readonly IList<string> _validationMessages;

        /// <summary>
        /// Checks every option before stopping, so the user sees all problems at once; unless all
        /// checks pass, nothing is written and false is returned.
        /// </summary>
        public static bool Main(ProgramOptions options)
        {
            // Each failed check prints a message and sets this flag, but checking goes on so all
            // problems show in one run.
            var error = false;

            if (string.IsNullOrWhiteSpace(options.InputFile))
            {
                Console.WriteLine("Please provide the path to the input file.");
                error = true;
            }
            else if (!File.Exists(options.InputFile))
            {
                Console.WriteLine("Please provide a valid path to the input file.");
                error = true;
            }

            if (string.IsNullOrWhiteSpace(options.StyleSheetFile))
            {
                Console.WriteLine("Please provide the path to the style sheet file.");
                error = true;
            }
            else if (!File.Exists(options.StyleSheetFile))
            {
                Console.WriteLine("Please provide a valid path to the style sheet file.");
                error = true;
            }

            var parameters = new Dictionary<string, string>();

            foreach (var parameter in options.Parameters)
            {
                if (string.IsNullOrWhiteSpace(parameter))
                {
                    Console.WriteLine("Please provide a key:value pair for the parameter.");
                    error = true;
                    continue;
                }

                // Splitting at the first colon only lets values hold colons: "date:12:30" gives
                // key "date" and value "12:30", while "date" alone yields one part and is rejected
                // below.
                var keyValuePair = parameter.Split(':', 2);

                if (keyValuePair.Length != 2)
                {
                    Console.WriteLine("Please provide a key:value pair for the parameter.");
                    error = true;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(keyValuePair[0]))
                {
                    Console.WriteLine("Please provide a key for the parameter.");
                    error = true;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(keyValuePair[1]))
                {
                    Console.WriteLine("Please provide a value for the parameter.");
                    error = true;
                    continue;
                }

                // Keys are compared exactly, so "Name" and "name" are separate keys; a second
                // "name" is reported and the first value is kept.
                if (parameters.ContainsKey(keyValuePair[0]))
                {
                    Console.WriteLine("Please provide a unique key for the parameter.");
                    error = true;
                    continue;
                }

                parameters.Add(keyValuePair[0], keyValuePair[1]);
            }

            if (string.IsNullOrWhiteSpace(options.OutputFile))
            {
                Console.WriteLine("Please provide a path for the output file.");
                error = true;
            }
            else if (!Directory.Exists(new FileInfo(options.OutputFile).DirectoryName))
            {
                Console.WriteLine("Please provide a valid path for the output file.");
                error = true;
            }

            // The schema is optional, so a path is checked only when one is given.
            if ((!string.IsNullOrWhiteSpace(options.SchemaFile)) && !File.Exists(options.SchemaFile))
            {
                Console.WriteLine("Please provide a valid path to the schema file.");
                error = true;
            }

            if (!error)
            {
                // Disposing at the end of this block detaches the Ctrl+C handler that the
                // constructor attached.
                using var app = new App(options.InputFile, options.StyleSheetFile, parameters, options.OutputFile, options.SchemaFile, options.Validate, options.XPathEvaluation);

                app.Run();
            }

            // True only when every check passed; Program turns false into its error exit code.
            return !error;
        }

        /// <summary>
        /// Repeats the required-value checks so an App cannot be built without them; a blank string
        /// throws ArgumentNullException just as null does.
        /// </summary>
        private App(string inputFile, string styleSheetFile, Dictionary<string, string> parameters, string outputFile, string schemaFile, bool validate, string xPathEvaluation)
        {
            if (string.IsNullOrWhiteSpace(inputFile))
            {
                throw new ArgumentNullException(nameof(inputFile));
            }

            if (string.IsNullOrWhiteSpace(styleSheetFile))
            {
                throw new ArgumentNullException(nameof(styleSheetFile));
            }

            if (parameters is null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (string.IsNullOrWhiteSpace(outputFile))
            {
                throw new ArgumentNullException(nameof(outputFile));
            }

            _validationMessages = new List<string>();

            _inputFile = inputFile;
            _styleSheetFile = styleSheetFile;
            _parameters = parameters;
            _outputFile = outputFile;
            _schemaFile = schemaFile;
            _validate = validate;
            _xPathEvaluation = xPathEvaluation;

            // From here until Dispose, OnCancelKeyPress refuses Ctrl+C.
            Console.CancelKeyPress += OnCancelKeyPress;
        }

        ~App()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path passes false and does nothing; the handler is detached only by an
        /// explicit Dispose.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Console.CancelKeyPress -= OnCancelKeyPress;
            }
        }

        private void Run()
        {
            Console.WriteLine(@"Transforming the file ""{0}""...", _inputFile);

            // Output is indented by four spaces, and Entitize writes line breaks in content as
            // character references so they keep their form when the file is read back.
            var writerSettings = new xml.XmlWriterSettings
            {
                Indent = true,
                IndentChars = new string(' ', 4),
                NewLineChars = Environment.NewLine,
                NewLineHandling = xml.NewLineHandling.Entitize
            };

            // The input is read before the writer empties the output file, which may be the same.
            var inputDocument = new xmlXpath.XPathDocument(_inputFile);

            using (var writer = xml.XmlWriter.Create(_outputFile, writerSettings))
            {
                var argumentList = new xmlXsl.XsltArgumentList();
                foreach (var (key, value) in _parameters)
                {
                    // Each value is passed as a string in the empty namespace, so "-p
                    // title:Report" sets the xsl:param named title to "Report".
                    argumentList.AddParam(key, string.Empty, value);
                }

                var transform = new xmlXsl.XslCompiledTransform();

                transform.Load(_styleSheetFile);
                // An error while loading or transforming leaves Run as an exception; Program.Main
                // prints it and returns its error code.
                transform.Transform(inputDocument, argumentList, writer);
            }

            Console.WriteLine(@"Transformation completed: ""{0}""", _outputFile);

            if (_validate)
            {
                // The reader loads the schemas that the output names into document.Schemas; its own
                // messages are dropped, so document.Validate reports each problem once.
                var readerSettings = new xml.XmlReaderSettings
                {
                    ValidationType = xml.ValidationType.Schema,
                    ValidationFlags = xmlSchema.XmlSchemaValidationFlags.ProcessSchemaLocation,
                    XmlResolver = new xml.XmlUrlResolver()
                };
                readerSettings.ValidationEventHandler += (sender, e) => { };

                var document = new xml.XmlDocument();
                using (var reader = xml.XmlReader.Create(_outputFile, readerSettings))
                {
                    document.Load(reader);
                }

                // Added after loading, so this file joins whatever schemas the reader found; the
                // null namespace argument lets the schema's own target namespace apply.
                if (!string.IsNullOrWhiteSpace(_schemaFile))
                {
                    document.Schemas.Add(default, _schemaFile);
                }

                // Each problem found here goes to Validate and is collected instead of thrown, so
                // all problems are reported together.
                document.Validate(Validate);

                if (_validationMessages.Count != 0)
                {
                    // The message holds one "Severity: text" entry per line, in the order they
                    // were found.
                    throw new ValidationException(string.Join(Environment.NewLine, _validationMessages));
                }

                Console.WriteLine(@"Validation completed: ""{0}""", _outputFile);
            }

            if (!string.IsNullOrWhiteSpace(_xPathEvaluation))
            {
                // The output is loaded again from disk, so the check sees exactly what was
                // written.
                var document = xmlLinq.XDocument.Load(_outputFile);

                // The result is judged like an XPath truth test: false, 0, a blank string or an
                // empty node set throws EvaluationException. For example, "count(//item)" giving 3
                // prints "returned 3.", and "//item" with no matches fails.
                switch (document.XPathEvaluate(_xPathEvaluation))
                {
                    case bool value:
                        if (!value)
                        {
                            throw new EvaluationException("XPATH evaluation returned false.");
                        }
                        else
                        {
                            Console.WriteLine("XPATH evaluation returned true.");
                        }
                        break;
                    case double value:
                        if (value == 0)
                        {
                            throw new EvaluationException("XPATH evaluation returned 0.");
                        }
                        else
                        {
                            Console.WriteLine(@"XPATH evaluation returned {0}.", value);
                        }
                        break;
                    case string value:
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            throw new EvaluationException(@"XPATH evaluation returned null or white space.");
                        }
                        else
                        {
                            Console.WriteLine(@"XPATH evaluation returned ""{0}"".", value);
                        }
                        break;
                    case IEnumerable<object> value:
                        // Node results arrive as objects of any node kind; copying them to a list
                        // lets them be counted once.
                        var nodes = value.ToList();
                        if (nodes.Count == 0)
                        {
                            throw new EvaluationException("XPATH evaluation returned 0 nodes.");
                        }
                        else
                        {
                            Console.WriteLine(@"XPATH evaluation returned {0} nodes.", nodes.Count);
                        }
                        break;
                }

                Console.WriteLine(@"Evaluation completed: ""{0}""", _outputFile);
            }
        }

        /// <summary>
        /// Formats each event as severity, then text, so a warning becomes "Warning: ..."; Run
        /// fails on warnings just as it does on errors.
        /// </summary>
        private void Validate(object sender, xmlSchema.ValidationEventArgs e)
        {
            _validationMessages.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", e.Severity, e.Message));
        }

        private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Console.WriteLine("Cancellation is currently not possible. There are running tasks.");

            // Setting Cancel keeps the process running, so a transformation or validation is not
            // cut off halfway.
            e.Cancel = true;
        }
    }
}
