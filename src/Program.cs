namespace Siemens.Applications.Xslt
{
    using CommandLine;
    using System;
#pragma warning disable IDE0001 // Simplify Names
    using xml = System.Xml;
#pragma warning restore IDE0001 // Simplify Names
    using xmlXsl = System.Xml.Xsl;
    using xmlXpath = System.Xml.XPath;

    internal static class Program
    {
        private const int Success = 0;
        private const int Error = 1;

        public static int Main(string[] args)
        {
            try
            {
                // Option problems found by the parser or by App.Main only print messages, but still
                // give Error so callers see the failure; help and version give Success.
                return Parser.Default.ParseArguments<ProgramOptions>(args)
                    .MapResult(options => App.Main(options) ? Success : Error, errors => errors.IsHelp() || errors.IsVersion() ? Success : Error);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception exception)
#pragma warning restore CA1031 // Do not catch general exception types
            {
                Console.WriteLine("xslt: Error");
                Console.WriteLine(exception.ToString());

                // Any exception, including a failed validation or XPath check, ends here with exit
                // code 1 after printing its full text.
                return Error;
            }
        }
    }
}
