/*
 * Tests the Styx.Testing runner and its asserts. The fixtures in Styx.Tests.Fixtures are found
 * when TestingTool runs over Styx.Tests.dll itself, and they cover an inherited test method,
 * methods that need arguments, a failing constructor and a failing class initializer. Tool runs
 * TestingTool.exe under mono in a given folder, with captured output and an optional TZ, and
 * Folder creates a temporary folder holding a copy of the assembly under test. The XML reports are
 * then checked with XPath and rendered with xsltproc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;
using TestingAssert = Styx.Testing.Assert;

namespace Styx.Tests.Fixtures
{
    /// <summary>
    /// Has no TestClass attribute, so its method runs only through DerivedFixture; the test expects
    /// one success line for it.
    /// </summary>
    public class BaseFixture
    {
        public static int InheritedRuns;

        [Styx.Testing.TestMethod]
        public void Inherited() { InheritedRuns++; }
    }

    [Styx.Testing.TestClass]
    public class DerivedFixture : BaseFixture
    {
        /// <summary>
        /// The runner cannot supply the argument, so this is reported FAILED, and so is the next
        /// method even though it declares an expected exception.
        /// </summary>
        [Styx.Testing.TestMethod]
        public void NeedsAnArgument(int value) { }

        [Styx.Testing.TestMethod]
        [Styx.Testing.ExpectedException(typeof(InvalidOperationException))]
        public void ExpectsButNeedsAnArgument(int value) { }
    }

    [Styx.Testing.TestClass]
    public class BrokenConstructorFixture
    {
        /// <summary>
        /// The report must show the class as failed, with this message.
        /// </summary>
        public BrokenConstructorFixture() { throw new InvalidOperationException("no instance"); }

        [Styx.Testing.TestMethod]
        public void Never() { }
    }

    [Styx.Testing.TestClass]
    public class BrokenInitializeFixture
    {
        /// <summary>
        /// Every test method in this class must report this message.
        /// </summary>
        [Styx.Testing.ClassInitialize]
        public void Initialize() { throw new InvalidOperationException("no setup"); }

        [Styx.Testing.TestMethod]
        public void Never() { }

        [Styx.Testing.TestMethod]
        public void NeverEither() { }
    }
}

namespace Styx.Tests
{
    public class TestingTests
    {
        static string Tool(string dir, string arguments, out int exitCode, string timeZone = null)
        {
            // The tool is given by full path while the working directory is the temporary folder,
            // so relative /output and /project paths resolve there.
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Xml.Folder, "TestingTool.exe") + " " + arguments);
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // TZ sets the time zone of the tool's process, which decides the local times written
            // in the report.
            if (timeZone != null)
                info.EnvironmentVariables["TZ"] = timeZone;
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                exitCode = process.ExitCode;
                return output;
            }
        }

        static string Folder(string assembly)
        {
            string dir = Path.Combine(Path.GetTempPath(), "styx-testing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Xml.Folder, assembly), Path.Combine(dir, assembly));
            return dir;
        }

        [Fact]
        public void TestingToolRunsAndReportsSampleTests()
        {
            string dir = Folder("SampleTests.dll");
            int exitCode;
            string output = Tool(dir, "/assembly:SampleTests.dll /output:Sample-Results.xml", out exitCode);
            Assert.Contains("Class CalculatorTests:", output);
            Assert.Contains("  SumIsSix - SUCCEEDED", output);
            Assert.Contains("  CountIsFour - FAILED", output);
            Assert.Contains("  IndexPastTheEndThrows - SUCCEEDED", output);
            // Exit code 1 because CountIsFour fails, and the run also copies a Styles folder with
            // images beside the report.
            Assert.Equal(1, exitCode);
            Assert.True(File.Exists(Path.Combine(dir, "Styles", "Symbol-Check.png")));

            // Given only the report, xsltproc applies the stylesheet the report itself refers to,
            // and the HTML must include the failure's message.
            ProcessStartInfo xsltproc = new ProcessStartInfo("xsltproc", "Sample-Results.xml") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(xsltproc))
            {
                string html = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("CountIsFour", html);
                Assert.Contains("The list should hold four numbers.", html);
            }

            // /create writes a project file listing classes and methods. Disabling CountIsFour
            // there and running with /project skips that test, so the exit code becomes 0 and the
            // report counts one skipped test.
            Tool(dir, "/assembly:SampleTests.dll /create /output:Selection.xml", out exitCode);
            XmlDocument selection = new XmlDocument();
            selection.Load(Path.Combine(dir, "Selection.xml"));
            ((XmlElement)selection.SelectSingleNode("/project/class/method[@name='CountIsFour']")).SetAttribute("enabled", "false");
            selection.Save(Path.Combine(dir, "Selection.xml"));

            output = Tool(dir, "/assembly:SampleTests.dll /project:" + Path.Combine(dir, "Selection.xml") + " /output:Selected.xml", out exitCode);
            Assert.DoesNotContain("CountIsFour", output);
            Assert.Contains("  SumIsSix - SUCCEEDED", output);
            Assert.Equal(0, exitCode);
            XmlDocument report = new XmlDocument();
            report.Load(Path.Combine(dir, "Selected.xml"));
            Assert.Equal("1", report.SelectSingleNode("/log/summary/skipped").InnerText);

            // /create with no assembly prints usage text.
            Assert.Contains("using:", Tool(dir, "/create", out exitCode));
        }

        [Fact]
        public void FailuresOutsideTheTestBodyAreReported()
        {
            string dir = Folder("Styx.Tests.dll");
            // Copies every DLL in the test folder so that Styx.Tests.dll's dependencies load in
            // the new folder.
            foreach (string file in Directory.GetFiles(Xml.Folder, "*.dll"))
                if (!File.Exists(Path.Combine(dir, Path.GetFileName(file))))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));

            // A zone where it is afternoon now, so a 12-hour clock shows in the report.
            int utc = DateTime.UtcNow.Hour, offset = ((16 - utc) % 24 + 24) % 24;
            // Finds the offset that makes the local hour 16. For utc 3, ((16 - 3) % 24 + 24) % 24
            // = 13, which is kept; for utc 20, (-4 + 24) % 24 = 20 is above 14, so it becomes -4.
            if (offset > 14) offset -= 24;
            int exitCode;
            // Etc zone names reverse the sign, so an offset of +13 is written Etc/GMT-13 and -4 is
            // Etc/GMT+4.
            string output = Tool(dir, "/assembly:Styx.Tests.dll /output:Fixtures.xml", out exitCode, "Etc/GMT" + (offset > 0 ? "-" : "+") + Math.Abs(offset));

            // Splitting on the line yields one more piece than there are matches, so this proves
            // the inherited test ran once.
            Assert.Equal(1, output.Split(new[] { "  Inherited - SUCCEEDED" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("  NeedsAnArgument - FAILED", output);
            Assert.Contains("  ExpectsButNeedsAnArgument - FAILED", output);
            Assert.Equal(1, exitCode);

            XmlDocument report = new XmlDocument();
            report.Load(Path.Combine(dir, "Fixtures.xml"));
            Assert.Equal("failed", report.SelectSingleNode("/log/packet[summary/name='BrokenConstructorFixture']/summary/result").InnerText);
            Assert.Equal("no instance", report.SelectSingleNode("/log/packet[summary/name='BrokenConstructorFixture']/test/detailes/exception/message").InnerText);
            foreach (XmlNode message in report.SelectNodes("/log/packet[summary/name='BrokenInitializeFixture']/test/detailes/exception/message"))
                Assert.Equal("no setup", message.InnerText);
            // Five failures: the two methods that need an argument, the one method of the class
            // whose constructor throws, and the two of the class whose initializer throws.
            Assert.Equal("5", report.SelectSingleNode("/log/summary/failed").InnerText);
            string start = report.SelectSingleNode("/log/summary/starttime").InnerText;
            // Characters 11-12 of the start time hold the hour. Near 16:00 local time a 24-hour
            // stamp shows 13 to 23, where a 12-hour clock would show a smaller number.
            Assert.InRange(int.Parse(start.Substring(11, 2)), 13, 23);
        }

        [Fact]
        public void AssertsReportTheirValues()
        {
            TestingAssert.AreEqual(2, 2);
            // A failed AreEqual keeps its kind and both values, under "Value 1" and "Value 2".
            Styx.Testing.AssertException equal = Assert.Throws<Styx.Testing.AssertException>(() => TestingAssert.AreEqual("a", "b"));
            Assert.Equal(Styx.Testing.AssertType.AreEqual, equal.Type);
            Assert.Equal("Equal values expected.", equal.Message);
            Assert.Equal("a", equal.Objects["Value 1"]);
            Assert.Equal("b", equal.Objects["Value 2"]);

            Styx.Testing.AssertException type = Assert.Throws<Styx.Testing.AssertException>(() => TestingAssert.IsInstanceOfType("a", typeof(int)));
            Assert.Equal("Instance of type 'System.Int32' expected.", type.Message);
            // An implemented interface counts as the instance's type, and every string is an
            // object, so IsNotInstanceOfType with object fails.
            TestingAssert.IsInstanceOfType("a", typeof(IComparable));
            Assert.Throws<Styx.Testing.AssertException>(() => TestingAssert.IsNotInstanceOfType("a", typeof(object)));

            // Values after the message are stored from "Value [0]", so the second extra value, 8,
            // is under "Value [1]".
            Styx.Testing.AssertException extra = Assert.Throws<Styx.Testing.AssertException>(() => TestingAssert.IsTrue(false, "custom", 7, 8));
            Assert.Equal(8, extra.Objects["Value [1]"]);

            Assert.Equal("Exception of type 'System.InvalidOperationException' expected.",
                new Styx.Testing.ExpectedExceptionAttribute(typeof(InvalidOperationException)).Message);
        }
    }
}
