/*
 * Runs the command-line entry point end to end, checking exit codes, printed text and written
 * files. The static constructor sends console output and error into one shared writer. Each test's
 * constructor moves the process working directory into a fresh temporary folder and writes the
 * input, style sheet and schema there; Dispose restores the directory and deletes the folder. Run
 * clears the writer, calls Main with the arguments split on spaces, and returns the exit code with
 * everything printed. Parallel runs are disabled because the working directory and console are
 * process-wide state that every test changes.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Siemens.Applications.Xslt.Tests
{
    using System;
    using System.IO;
    using Xunit;

    /// <summary>
    /// Runs Program.Main as the command line does, in a temporary folder holding an input, a style
    /// sheet and a schema.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        // The parser keeps the Console.Error it first sees, so one writer takes both streams.
        private static readonly StringWriter CapturedConsole = new StringWriter();

        /// <summary>
        /// Captured when the instance is built, before the constructor body changes it, so Dispose
        /// can return there.
        /// </summary>
        private readonly string _previousDirectory = Environment.CurrentDirectory;

        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        static ProgramTests()
        {
            Console.SetOut(CapturedConsole);
            Console.SetError(CapturedConsole);
        }

        public ProgramTests()
        {
            // The file names written below and all paths in the test arguments are relative, so
            // they resolve inside this folder.
            Environment.CurrentDirectory = _folder;

            File.WriteAllText("in.xml", "<items><item>a</item><item>b</item></items>");
            // The parameter who has no default, tag defaults to entry, and schema adds
            // xsi:noNamespaceSchemaLocation only when passed; each item becomes an element named
            // by tag.
            File.WriteAllText("style.xsl", @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <xsl:param name=""who""/>
  <xsl:param name=""tag"" select=""'entry'""/>
  <xsl:param name=""schema""/>
  <xsl:template match=""/items"">
    <list who=""{$who}"">
      <xsl:if test=""$schema""><xsl:attribute name=""xsi:noNamespaceSchemaLocation""><xsl:value-of select=""$schema""/></xsl:attribute></xsl:if>
      <xsl:for-each select=""item""><xsl:element name=""{$tag}""><xsl:value-of select="".""/></xsl:element></xsl:for-each>
    </list>
  </xsl:template>
</xsl:stylesheet>");
            // Accepts a list holding one or more entry children and any attributes, so the default
            // tag validates while tag:bad is rejected.
            File.WriteAllText("list.xsd", @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
  <xs:element name=""list"">
    <xs:complexType>
      <xs:sequence><xs:element name=""entry"" type=""xs:string"" maxOccurs=""unbounded""/></xs:sequence>
      <xs:anyAttribute processContents=""lax""/>
    </xs:complexType>
  </xs:element>
</xs:schema>");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previousDirectory;
            // The recursive delete also removes any output files the test wrote.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void TransformPassesParametersAndIndents()
        {
            // The output expects who="a:b", so a parameter is split only at its first colon.
            var (exitCode, text) = Run("-i in.xml -x style.xsl -o out.xml -p tag:row who:a:b");

            Assert.Equal(0, exitCode);
            Assert.Contains(@"Transformation completed: ""out.xml""", text);
            var output = File.ReadAllText("out.xml");
            Assert.Contains(@"who=""a:b""", output);
            // A new line followed by four spaces before the first row shows that the output is
            // indented.
            Assert.Contains(Environment.NewLine + "    <row>a</row>", output);

            // An output path equal to the input path is read before it is written.
            Assert.Equal(0, Run("-i in.xml -x style.xsl -o in.xml").ExitCode);
            // This second run passes no -p, so tag falls back to entry.
            Assert.Contains("<entry>a</entry>", File.ReadAllText("in.xml"));
        }

        [Theory]
        [InlineData("-s list.xsd", 0, @"Validation completed: ""out.xml""")]
        [InlineData("-s list.xsd -p tag:bad", 1, "ValidationException: Error: The element 'list' has invalid child element 'bad'")]
        [InlineData("-p schema:list.xsd", 0, @"Validation completed: ""out.xml""")]
        [InlineData("-p schema:list.xsd tag:bad", 1, "ValidationException: Error: The element 'list' has invalid child element 'bad'")]
        public void ValidateAgainstGivenOrNamedSchema(string options, int expectedExitCode, string expectedText)
        {
            // With -p schema:list.xsd the schema path reaches the output only through the style
            // sheet's noNamespaceSchemaLocation attribute, and validation still succeeds without
            // -s.
            AssertOutcome("-i in.xml -x style.xsl -o out.xml -v " + options, expectedExitCode, expectedText);
        }

        [Theory]
        [InlineData("count(//entry)=2", 0, "XPATH evaluation returned true.")]
        [InlineData("count(//entry)=3", 1, "EvaluationException: XPATH evaluation returned false.")]
        [InlineData("count(//entry)", 0, "XPATH evaluation returned 2.")]
        [InlineData("count(//none)", 1, "EvaluationException: XPATH evaluation returned 0.")]
        [InlineData("string(//entry)", 0, @"XPATH evaluation returned ""a"".")]
        [InlineData("string(//none)", 1, "EvaluationException: XPATH evaluation returned null or white space.")]
        [InlineData("//entry", 0, "XPATH evaluation returned 2 nodes.")]
        [InlineData("//none", 1, "EvaluationException: XPATH evaluation returned 0 nodes.")]
        public void EvaluateFailsOnEmptyResults(string expression, int expectedExitCode, string expectedText)
        {
            // Run splits on every space, so each expression here must contain none.
            AssertOutcome("-i in.xml -x style.xsl -o out.xml -e " + expression, expectedExitCode, expectedText);
        }

        [Theory]
        [InlineData("-i missing.xml -x missing.xsl -o out.xml", "Please provide a valid path to the input file.|Please provide a valid path to the style sheet file.")]
        [InlineData("-i in.xml -x style.xsl -o out.xml -p nocolon :v k: a:1 a:2", "Please provide a key:value pair for the parameter.|Please provide a key for the parameter.|Please provide a value for the parameter.|Please provide a unique key for the parameter.")]
        [InlineData("-i in.xml -x style.xsl -o missing/out.xml", "Please provide a valid path for the output file.")]
        [InlineData("-i in.xml -x style.xsl -o out.xml -v -s missing.xsd", "Please provide a valid path to the schema file.")]
        [InlineData("-x style.xsl -o out.xml", "Required option 'i, input' is missing.")]
        public void BadOptionsAreAllPrintedAndNothingIsWritten(string arguments, string expectedMessages)
        {
            // The expected messages are joined with '|', and every one must appear, so all bad
            // options are reported in a single run.
            var (exitCode, text) = Run(arguments);

            Assert.Equal(1, exitCode);
            foreach (var message in expectedMessages.Split('|'))
            {
                Assert.Contains(message, text);
            }

            // Neither a transformation message nor an output file may appear once the options are
            // rejected.
            Assert.DoesNotContain("Transforming", text);
            Assert.False(File.Exists("out.xml"));
        }

        /// <summary>
        /// A run that ends in an exception prints "xslt: Error" and gives exit code 1; any other
        /// gives 0.
        /// </summary>
        private static void AssertOutcome(string arguments, int expectedExitCode, string expectedText)
        {
            var (exitCode, text) = Run(arguments);

            Assert.Equal(expectedExitCode, exitCode);
            Assert.Contains(expectedText, text);
            // Checks both directions: the error marker appears exactly when the expected exit code
            // is 1.
            Assert.Equal(expectedExitCode == 1, text.Contains("xslt: Error"));
        }

        private static (int ExitCode, string Text) Run(string arguments)
        {
            // The writer is static and shared, so clearing it leaves only this run's text in the
            // result.
            CapturedConsole.GetStringBuilder().Clear();

            var exitCode = Program.Main(arguments.Split(' '));

            return (exitCode, CapturedConsole.ToString());
        }
    }
}
