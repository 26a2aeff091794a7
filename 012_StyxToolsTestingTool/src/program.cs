/*
 * Command-line entry point of the test runner. It parses switches from the raw command line, loads
 * the test assembly and wraps every type marked as a test class in a TestClass. It then either
 * writes a project file listing them or runs them, after an optional project file has switched
 * classes and methods on or off. Results go to the console through Logger and, when an output path
 * is given, into an XML report plus the stylesheet files it links to. With an output path, any
 * failed test sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Styx.Testing;

namespace Styx.Tools.TestingTool
{
    /// <summary>
    /// Parsed switches. The string fields are empty, never null, when a switch is absent.
    /// </summary>
    struct TestToolArgs
    {
        public bool IsHelpNeeded;
        public bool IsCreate;
        public string AssemblyFile;
        public string ProjectFile;
        public string OutputFile;
    }

    class Program
    {
        /// <summary>
        /// Matches switches on a lowercased copy, so they are case-insensitive, but cuts each value
        /// out of the original string at the same index and length, so paths keep their case.
        /// Lowercasing maps character for character, so the positions line up.
        /// </summary>
        static TestToolArgs GetArguments(string commandLine)
        {
            string lowerCommandLine = commandLine.ToLower();
            TestToolArgs args = new TestToolArgs();

            args.IsHelpNeeded = false;
            args.IsCreate = false;
            args.AssemblyFile = "";
            args.ProjectFile = "";
            args.OutputFile = "";

            // The switch must follow whitespace. The command line starts with the program path, so
            // "TestingTool.exe /HELP" matches, while "/helpme" does not because of the word
            // boundary. Help returns at once and leaves the other fields at their defaults.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"\s(/|-)help\b");
            System.Text.RegularExpressions.Match match = regex.Match(lowerCommandLine);
            if (match.Success)
            {
                args.IsHelpNeeded = true;
                return args;
            }
            regex = new System.Text.RegularExpressions.Regex(@"\s(/|-)create\b");
            match = regex.Match(lowerCommandLine);
            if (match.Success)
            {
                args.IsCreate = true;
            }
            // A value is either quoted (may hold spaces) or a bare run of word characters, dots,
            // slashes, backslashes, hyphens and colons.
            regex = new System.Text.RegularExpressions.Regex(@"(?<=((/|-)assembly:\s*))(("+"\""+@"[\w\s\d\x2e\\:/-]+"+"\""+@")|([\w\d\x2e\\:/-]+(?=\s*)))");
            match = regex.Match(lowerCommandLine);
            if (match.Success)
            {
                string value = commandLine.Substring(match.Index, match.Length);
                args.AssemblyFile = value.Trim('"');
            }
            regex = new System.Text.RegularExpressions.Regex(@"(?<=((/|-)project:\s*))(("+"\""+@"[\w\s\d\x2e\\:/-]+"+"\""+@")|([\w\d\x2e\\:/-]+(?=\s*)))");
            match = regex.Match(lowerCommandLine);
            if (match.Success)
            {
                string value = commandLine.Substring(match.Index, match.Length);
                args.ProjectFile = value.Trim('"');
            }
            regex = new System.Text.RegularExpressions.Regex(@"(?<=((/|-)output:\s*))(("+"\""+@"[\w\s\d\x2e\\:/-]+"+"\""+@")|([\w\d\x2e\\:/-]+(?=\s*)))");
            match = regex.Match(lowerCommandLine);
            if (match.Success)
            {
                string value = commandLine.Substring(match.Index, match.Length);
                args.OutputFile = value.Trim('"');
            }

            return args;
        }

        /// <summary>
        /// The order of steps matters. Arguments are parsed and the test assembly is loaded and
        /// scanned. Then either the project file is written, or the project is applied and the
        /// tests run. Only after that is the report written.
        /// </summary>
        static void Main(string[] args)
        {
            Assembly assemblyInfo = Assembly.GetCallingAssembly();
            object[] copyright = assemblyInfo.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            string copyrightText = (copyright!=null && copyright.Length > 0) ? ((AssemblyCopyrightAttribute)copyright[0]).Copyright : "";
            Version assemblyVersron = assemblyInfo.GetName().Version;
            Console.WriteLine(String.Format("Styx Testing Tool {0} {1}", assemblyVersron, copyrightText));
            Console.WriteLine();

            TestToolArgs testToolArgs;
            try
            {
                testToolArgs = GetArguments(Environment.CommandLine);
                // Without an assembly path there is nothing to test, so a missing /assembly shows
                // help just like /help does. Any exception during parsing does the same.
                if (testToolArgs.IsHelpNeeded || testToolArgs.AssemblyFile==null || testToolArgs.AssemblyFile=="")
                {
                    PrintHelp();
                    return;
                }
            }
            catch (Exception)
            {
                PrintHelp();
                return;
            }

            string assemblyFile = Path.GetFullPath(testToolArgs.AssemblyFile);

            // Switches the working directory to the test assembly's folder and registers that
            // folder with the configuration manager before loading. Relative paths used while the
            // tests run therefore resolve against that folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(assemblyFile));
            Styx.Configuration.ConfigurationManager.AddSearchPath(Path.GetDirectoryName(assemblyFile));
            Assembly testAssembly = Assembly.LoadFrom(assemblyFile);

            List<TestClass> tests = new List<TestClass>();
            Type[] types = testAssembly.GetTypes();
            foreach (Type type in types)
            {
                // Each marked type becomes one TestClass, whose constructor already collects its
                // hooks and tests. Classes keep the order in which GetTypes returns them.
                object[] attributes = type.GetCustomAttributes(typeof(TestClassAttribute), true);
                if (attributes != null && attributes.Length > 0)
                {
                    tests.Add( new TestClass(type) );
                }
            }

            // Create mode writes the project file before any project is applied, so every class
            // and method is listed as enabled, and no test runs. Without /output nothing is
            // written.
            if (testToolArgs.IsCreate)
            {
                CreateProject(tests, testToolArgs.OutputFile);
                return;
            }

            // A project file only changes the enabled flags, so it must be applied before the loop
            // below reads them.
            if (testToolArgs.ProjectFile != null && testToolArgs.ProjectFile != String.Empty)
            {
                ConfigureTests(tests, testToolArgs.ProjectFile);
            }

            ILogger consoleLogger = new Logger();
            DateTime startTime = DateTime.Now;
            // Disabled classes are not run at all, so their tests keep a null result and count as
            // skipped in the report.
            foreach (TestClass test in tests)
            {
                if (test.IsEnabled)
                {
                    test.Run(consoleLogger);
                }
            }
            DateTime endTime = DateTime.Now;

            // writing logs

            if (testToolArgs.OutputFile == null || testToolArgs.OutputFile == "")
            {
                // Without /output the console lines are the only result, and the exit code stays
                // at its default even when tests failed.
                return;
            }

            #region writing logs to output file

            XmlTextWriter logFile = null;
            StreamWriter fileStream = null;
            // Totals cover every test of every class, enabled or not. A null result counts as
            // skipped, false counts as failed, and true counts only toward the total.
            int totalCount = 0;
            int skippedCount = 0;
            int failedCount = 0;

            // The report file is overwritten, not appended to.
            fileStream = new StreamWriter(Path.GetFullPath(testToolArgs.OutputFile), false, Encoding.UTF8);
            fileStream.AutoFlush = true;
            logFile = new XmlTextWriter(fileStream);
            logFile.Formatting = Formatting.Indented;
            logFile.QuoteChar = '"';

            logFile.WriteProcessingInstruction("xml", "version='1.0' encoding='utf-8' ");
            // The stylesheet link is relative to the report, which is why the Styles folder is
            // copied next to the report further down.
            logFile.WriteProcessingInstruction("xml-stylesheet", "type='text/xsl' href='Styles/TestLog.xsl'");

            logFile.WriteStartElement("log");
            foreach (TestClass test in tests)
            {
                foreach (TestItem item in test.Tests)
                {
                    totalCount++;
                    if (item.IsSucceeded == null)
                    {
                        skippedCount++;
                    }
                    else if (!item.IsSucceeded.Value)
                    {
                        failedCount++;
                    }
                }
            }

            logFile.WriteStartElement("summary");
            logFile.WriteStartElement("assembly");
            logFile.WriteString(testAssembly.FullName);
            logFile.WriteEndElement();
            logFile.WriteStartElement("result");
            // The overall result is "succeeded" whenever nothing failed, even if every test was
            // skipped. Example: 5 tests, 2 skipped and 0 failed give "succeeded".
            if (failedCount == 0)
            {
                logFile.WriteString("succeeded");
            }
            else
            {
                logFile.WriteString("failed");
            }
            logFile.WriteEndElement();
            logFile.WriteStartElement("starttime");
            // Dates use a fixed day.month.year pattern with seven fractional-second digits; the
            // per-class and per-test times use the same pattern.
            logFile.WriteString(startTime.ToString("dd.MM.yyyy HH:mm:ss.fffffff"));
            logFile.WriteEndElement();
            logFile.WriteStartElement("endtime");
            logFile.WriteString(endTime.ToString("dd.MM.yyyy HH:mm:ss.fffffff"));
            logFile.WriteEndElement();
            logFile.WriteStartElement("duration");
            logFile.WriteString((endTime - startTime).ToString());
            logFile.WriteEndElement();
            logFile.WriteStartElement("total");
            logFile.WriteString(totalCount.ToString());
            logFile.WriteEndElement();
            logFile.WriteStartElement("failed");
            logFile.WriteString(failedCount.ToString());
            logFile.WriteEndElement();
            logFile.WriteStartElement("skipped");
            logFile.WriteString(skippedCount.ToString());
            logFile.WriteEndElement();
            logFile.WriteEndElement();
            
            foreach (TestClass test in tests)
            {
                WritePacketResults(test, logFile);
            }
            
            logFile.Close();
            fileStream.Close();

            // copy resources to log folder

            string xslFile = Path.GetDirectoryName(Assembly.GetAssembly(typeof(Program)).Location);
            // The source is the Styles folder beside the tool's own assembly. The destination is a
            // Styles folder beside the report, created if needed.
            xslFile = Path.Combine(xslFile, "Styles");
            string dstStylesDir = Path.GetDirectoryName(Path.GetFullPath(testToolArgs.OutputFile));
            dstStylesDir = Path.Combine(dstStylesDir, "Styles");
            if (!Directory.Exists(dstStylesDir))
            {
                Directory.CreateDirectory(dstStylesDir);
            }
            // A report written beside the tool already has its Styles; a file can't be copied
            // onto itself.
            if (xslFile != dstStylesDir)
            {
            // Copies with overwrite set to true, so reports written to the same folder share one
            // set of style files, refreshed on each run.
            File.Copy(Path.Combine(xslFile, "TestLog.css"), Path.Combine(dstStylesDir, "TestLog.css"), true);
            File.Copy(Path.Combine(xslFile, "TestLog.xsl"), Path.Combine(dstStylesDir, "TestLog.xsl"), true);
            File.Copy(Path.Combine(xslFile, "Symbol-Check.png"), Path.Combine(dstStylesDir, "Symbol-Check.png"), true);
            File.Copy(Path.Combine(xslFile, "Symbol-Error.png"), Path.Combine(dstStylesDir, "Symbol-Error.png"), true);
            File.Copy(Path.Combine(xslFile, "Symbol-Help.png"), Path.Combine(dstStylesDir, "Symbol-Help.png"), true);
            }

            // Exit code 1 marks a run with at least one failed test; skipped tests don't count.
            if (failedCount != 0)
            {
                Environment.ExitCode = 1;
            }
            #endregion
        }

        static void PrintHelp()
        {
            Console.WriteLine("using:");
            Console.WriteLine("TestingTool.exe /assembly:<AssemlyFile> [/create] [/project:<ProjectFile>] [/output:<OutputFile>]");
            Console.WriteLine();
            Console.WriteLine("where:");
            Console.WriteLine("      AssemblyFile - Path to the assembly file that containes tests");
            Console.WriteLine("      ProjectFile  - Path to the project file");
            Console.WriteLine("      OutputFile   - Path to the output file");
            Console.WriteLine("      create       - Forces the tool to create project file and put in into <OutputFile>");
            Console.WriteLine();
            Console.WriteLine("Example:");
            Console.WriteLine();
            Console.WriteLine("TestingTool.exe /assembly:\"D:\\Temp\\SampleTests.dll\" /output:Results.xml");
        }

        /// <summary>
        /// Writes one packet element per class. It holds a summary with name, description, result,
        /// times and the class's own total, failed and skipped counts, followed by one test element
        /// per test. A class that never ran has null timestamps, written as "not defined".
        /// </summary>
        static private void WritePacketResults(TestClass testClass, XmlTextWriter logFile)
        {
            logFile.WriteStartElement("packet");
                logFile.WriteStartElement("summary");
                    logFile.WriteStartElement("name");
                        logFile.WriteString(testClass.Name);
                    logFile.WriteEndElement();
                    logFile.WriteStartElement("description");
                        logFile.WriteString(testClass.Description);
                    logFile.WriteEndElement();
                    logFile.WriteStartElement("result");
                        // A null result, from a disabled class or one that has not run, is written
                        // as skipped.
                        if (testClass.IsSucceeded != null && testClass.IsSucceeded.Value)
                        {
                            logFile.WriteString("succeeded");
                        }
                        else if (testClass.IsSucceeded != null && !testClass.IsSucceeded.Value)
                        {
                            logFile.WriteString("failed");
                        }
                        else
                        {
                            logFile.WriteString("skipped");
                        }
                    logFile.WriteEndElement();
                    logFile.WriteStartElement("starttime");
                    if (testClass.StartTimeStamp != null)
                    {
                        logFile.WriteString(testClass.StartTimeStamp.Value.ToString("dd.MM.yyyy HH:mm:ss.fffffff"));
                    }
                    else
                    {
                        logFile.WriteString("not defined");
                    }
                    logFile.WriteEndElement();
                    logFile.WriteStartElement("endtime");
                    if (testClass.EndTimeStamp != null)
                    {
                        logFile.WriteString(testClass.EndTimeStamp.Value.ToString("dd.MM.yyyy HH:mm:ss.fffffff"));
                    }
                    else
                    {
                        logFile.WriteString("not defined");
                    }
                    logFile.WriteEndElement();
                    logFile.WriteStartElement("duration");
                    if (testClass.StartTimeStamp != null && testClass.EndTimeStamp != null)
                    {
                        logFile.WriteString((testClass.EndTimeStamp.Value - testClass.StartTimeStamp.Value).ToString());
                    }
                    else
                    {
                        logFile.WriteString("not defined");
                    }
                    logFile.WriteEndElement();
                    logFile.WriteStartElement("total");
                        logFile.WriteString(testClass.Tests.Count.ToString());
                    logFile.WriteEndElement();
                    int failedCount = 0;
                    int skippedCount = 0;
                    // Uses the same counting rule as the overall summary, but only over this
                    // class's tests.
                    foreach (TestItem item in testClass.Tests)
                    {
                        if (item.IsSucceeded!=null && !item.IsSucceeded.Value)
                        {
                            failedCount++;
                        }
                        else if (item.IsSucceeded == null)
                        {
                            skippedCount++;
                        }
                    }
                    logFile.WriteStartElement("failed");
                        logFile.WriteString(failedCount.ToString());
                    logFile.WriteEndElement();
                    logFile.WriteStartElement("skipped");
                        logFile.WriteString(skippedCount.ToString());
                    logFile.WriteEndElement();
                logFile.WriteEndElement();
            
            foreach (TestItem item in testClass.Tests)
            {
                WriteTestResults(item, logFile);
            }
            
            logFile.WriteEndElement();

        }

        /// <summary>
        /// Writes one test element. Its summary is like the packet's, except that missing
        /// timestamps and duration are written as empty text rather than "not defined". It is
        /// followed by a details element that stays empty unless the test failed.
        /// </summary>
        static private void WriteTestResults(TestItem test, XmlTextWriter logFile)
        {
            logFile.WriteStartElement("test");
                logFile.WriteStartElement("summary");
                    logFile.WriteElementString("name", test.Name);
                    logFile.WriteElementString("description", test.Description);
                    logFile.WriteStartElement("result");
                    if (test.IsSucceeded!=null && test.IsSucceeded.Value)
                    {
                        logFile.WriteString("succeeded");
                    }
                    else if (test.IsSucceeded!=null && !test.IsSucceeded.Value)
                    {
                        logFile.WriteString("failed");
                    }
                    else
                    {
                        logFile.WriteString("skipped");
                    }
                    logFile.WriteEndElement();
                    logFile.WriteStartElement("starttime");
                    if (test.StartTimeStamp != null)
                    {
                        logFile.WriteString(test.StartTimeStamp.Value.ToString("dd.MM.yyyy HH:mm:ss.fffffff"));
                    }
                    else
                    {
                        logFile.WriteString("");
                    }
                    logFile.WriteEndElement();
                    logFile.WriteStartElement("endtime");
                    if (test.EndTimeStamp != null)
                    {
                        logFile.WriteString(test.EndTimeStamp.Value.ToString("dd.MM.yyyy HH:mm:ss.fffffff"));
                    }
                    else
                    {
                        logFile.WriteString("");
                    }
                    logFile.WriteEndElement();
                    if (test.StartTimeStamp != null && test.EndTimeStamp != null)
                    {
                        logFile.WriteElementString("duration", (test.EndTimeStamp.Value - test.StartTimeStamp.Value).ToString());
                    }
                    else
                    {
                        logFile.WriteElementString("duration", "");
                    }
                logFile.WriteEndElement();
                logFile.WriteStartElement("detailes");
                // A failure with no exception but with an expected type set is the case
                // TestItem.Run produces when the method returned normally although an exception
                // was expected.
                if (test.IsSucceeded != null && !test.IsSucceeded.Value && test.Exception == null && test.ExpectedException != null)
                {
                    logFile.WriteElementString("message", String.Format("It's expected exception of {0} type to be thrown but it isn't", test.ExpectedException.FullName));
                }
                if (test.IsSucceeded != null && !test.IsSucceeded.Value && test.Exception != null)
                {
                    // Assertion failures get structured output: the assertion kind, the message,
                    // the named objects the assertion carried and the source location. Any other
                    // exception is written as type, message and stack trace.
                    if (test.Exception is Styx.Testing.AssertException)
                    {
                        logFile.WriteStartElement("assert");
                        logFile.WriteElementString("assertion", ((Styx.Testing.AssertException)test.Exception).Type.ToString());
                        logFile.WriteElementString("message", ((AssertException)test.Exception).Message);
                        if (((AssertException)test.Exception).Objects != null)
                        {
                            logFile.WriteStartElement("objects");
                            foreach (KeyValuePair<string, object> item in ((AssertException)test.Exception).Objects)
                            {
                                logFile.WriteStartElement("object");
                                logFile.WriteAttributeString("name", item.Key.ToString());
                                // A null object can't be asked for its type or its text, so both
                                // attributes hold the word null.
                                if (item.Value != null)
                                {
                                    logFile.WriteAttributeString("type", item.Value.GetType().FullName);
                                    logFile.WriteAttributeString("value", item.Value.ToString());
                                }
                                else
                                {
                                    logFile.WriteAttributeString("type", "null");
                                    logFile.WriteAttributeString("value", "null");
                                }
                                logFile.WriteEndElement();
                            }
                            logFile.WriteEndElement();
                        }
                        // Skipping one frame makes frame 0 the caller of the method that threw,
                        // with file and line information requested. When the trace has only one
                        // frame, nothing is left at index 0 after the skip, so the trace is
                        // rebuilt without skipping.
                        StackTrace stackTrace = new StackTrace(test.Exception, 1, true);
                        if (stackTrace.GetFrame(0) == null)
                        {
                            stackTrace = new StackTrace(test.Exception, 0, true);
                        }
                        logFile.WriteElementString("source", String.Format("{0}, line {1}", stackTrace.GetFrame(0).GetFileName(), stackTrace.GetFrame(0).GetFileLineNumber()));
                        logFile.WriteEndElement();
                    }
                    else
                    {
                        logFile.WriteStartElement("exception");
                        logFile.WriteElementString("type", test.Exception.GetType().FullName);
                        logFile.WriteElementString("message", test.Exception.Message);
                        logFile.WriteElementString("stacktrace", test.Exception.StackTrace.ToString());
                        logFile.WriteEndElement();
                    }
                }
                logFile.WriteEndElement();
            logFile.WriteEndElement();
        }

        /// <summary>
        /// Writes a project file in the form ConfigureTests reads. It has a project element with
        /// enableAll, one class element per test class keyed by full type name, and one method
        /// element per test keyed by method name. Each element carries its current enabled flag in
        /// lowercase.
        /// </summary>
        static void CreateProject(List<TestClass> tests, string outputFile)
        {
            if (outputFile == null || outputFile == String.Empty)
            {
                return;
            }
            XmlTextWriter logFile = null;
            StreamWriter fileStream = null;
            // The project file is overwritten, not appended to.
            fileStream = new StreamWriter(Path.GetFullPath(outputFile), false, Encoding.UTF8);
            fileStream.AutoFlush = true;
            logFile = new XmlTextWriter(fileStream);
            logFile.Formatting = Formatting.Indented;
            logFile.QuoteChar = '"';

            logFile.WriteProcessingInstruction("xml", "version='1.0' encoding='utf-8'");
            logFile.WriteStartElement("project");
            logFile.WriteAttributeString("enableAll", "true");
            foreach (TestClass test in tests)
            {
                logFile.WriteStartElement("class");
                logFile.WriteAttributeString("name", test.TestClassName);
                logFile.WriteAttributeString("enabled", test.IsEnabled.ToString().ToLower());
                foreach (TestItem item in test.Tests)
                {
                    logFile.WriteStartElement("method");
                    logFile.WriteAttributeString("name", item.MethodName);
                    logFile.WriteAttributeString("enabled", item.IsEnabled.ToString().ToLower());
                    logFile.WriteEndElement();
                }
                logFile.WriteEndElement();
            }
            logFile.WriteEndElement();
            logFile.Close();
            fileStream.Close();

            return;
        }

        /// <summary>
        /// First gives enableAll, which defaults to true when missing or empty, to every class; a
        /// class element's own enabled attribute then overrides it. Example: enableAll="false" with
        /// only class A set to enabled="true" means A runs and every other class is skipped.
        /// </summary>
        static void ConfigureTests(List<TestClass> tests, string projectFile)
        {
            if (projectFile == null || projectFile == String.Empty)
            {
                return;
            }
            XmlDocument project = new XmlDocument();
            project.Load(Path.GetFullPath(projectFile));
            bool enableAll = true;
            XmlNode projectNode = project.SelectSingleNode(@"/project");
            if (projectNode != null && projectNode.Attributes["enableAll"] != null && projectNode.Attributes["enableAll"].Value != null && projectNode.Attributes["enableAll"].Value != String.Empty)
            {
                // Boolean.Parse accepts true or false in any case and throws on anything else.
                // That exception is caught neither here nor in Main.
                enableAll = Boolean.Parse(projectNode.Attributes["enableAll"].Value);
            }
            foreach (TestClass test in tests)
            {
                test.IsEnabled = enableAll;
                // Classes are matched by full type name, which is the same value CreateProject
                // writes.
                XmlNode testClassNode = project.SelectSingleNode(String.Format(@"/project/class[@name='{0}']", test.TestClassName));
                if (testClassNode != null && testClassNode.Attributes["enabled"] != null && testClassNode.Attributes["enabled"].Value != null && testClassNode.Attributes["enabled"].Value != String.Empty)
                {
                    test.IsEnabled = Boolean.Parse(testClassNode.Attributes["enabled"].Value);
                }
                // A class absent from the project keeps its methods' current flags, because
                // enableAll never reaches methods.
                if (testClassNode == null)
                {
                    continue;
                }
                foreach (TestItem item in test.Tests)
                {
                    // Methods are looked up relative to the class element and by name only. A
                    // method without an element, or with an empty enabled attribute, keeps its
                    // current flag.
                    XmlNode testMethodNode = testClassNode.SelectSingleNode(String.Format(@"method[@name='{0}']", item.MethodName));
                    if (testMethodNode != null && testMethodNode.Attributes["enabled"] != null && testMethodNode.Attributes["enabled"].Value != null && testMethodNode.Attributes["enabled"].Value != String.Empty)
                    {
                        item.IsEnabled = Boolean.Parse(testMethodNode.Attributes["enabled"].Value);
                    }
                }
            }
        }
    }

}
