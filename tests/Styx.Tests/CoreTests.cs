/*
 * Unit tests for the Styx core. They load XML configuration and check the named objects,
 * serialization settings and type aliases it yields. They also drive objects through the state
 * manager, round-trip values through Serialize, and check result codes and logging. The small
 * helper types at the top act as configured objects, factories and log sinks that the tests feed
 * into the library. Many tests touch process-wide static state, such as ObjectManager's registry,
 * SerializationContext.Default and LogManager's providers, so the assembly attribute turns off
 * parallel test runs and tests that change the serialization default restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Styx.Configuration;
using Styx.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Styx.Tests
{
    /// <summary>
    /// Configurable test object that counts its constructions in a static counter, so a test can
    /// tell when the object manager actually builds one.
    /// </summary>
    public class ConfiguredValue : IConfigurable
    {
        /// <summary>
        /// Static and never reset, so tests read it before acting and compare deltas rather than
        /// absolute counts.
        /// </summary>
        public static int Created;
        public string Text;

        public ConfiguredValue() { Created++; }

        /// <summary>
        /// True only while Text is unset, so once LoadConfiguration has run the object no longer
        /// asks to be configured.
        /// </summary>
        public bool IsReadyForConfiguration { get { return Text == null; } }

        /// <summary>
        /// Throws NullReferenceException if the node has no text attribute, because the attribute
        /// indexer then yields null.
        /// </summary>
        public void LoadConfiguration(XmlNode node) { Text = node.Attributes["text"].Value; }
    }

    /// <summary>
    /// Object whose constructor signals Building, waits half a second and then asks ObjectManager
    /// for another named object. This gives a test a window in which one object is still being
    /// built while another thread reads the registry.
    /// </summary>
    public class LooksUpAnother
    {
        /// <summary>
        /// Manual-reset, so once set it stays set for any later waiter.
        /// </summary>
        public static readonly ManualResetEvent Building = new ManualResetEvent(false);
        public readonly object Found;

        public LooksUpAnother(XmlNode node)
        {
            Building.Set();
            // Holds the build open, so the test's listing thread runs while this constructor is
            // still inside the object manager.
            Thread.Sleep(500);
            Found = ObjectManager.GetObject(node.Attributes["other"].Value);
        }
    }

    /// <summary>
    /// Factory that the configuration names by type; it builds a string from the node's text
    /// attribute, so text='x' gives "made:x".
    /// </summary>
    public class TextFactory : IFactory<object, XmlNode>
    {
        public object Create(XmlNode data) { return "made:" + data.Attributes["text"].Value; }
    }

    /// <summary>
    /// Log sink that keeps each record as one pipe-joined string of severity, category, component,
    /// message and extended info, dropping stack and thread id, so tests can match a whole record
    /// with Contains.
    /// </summary>
    class ListProvider : ILogProvider
    {
        public readonly List<string> Records = new List<string>();

        public void Write(Severity severity, Category category, string component, string message, string extendedInfo, string stack, int threadId)
        {
            Records.Add(severity + "|" + category + "|" + component + "|" + message + "|" + extendedInfo);
        }
    }

    public static class Xml
    {
        /// <summary>
        /// Directory the test assembly was loaded from, taken from CodeBase as a URI and turned
        /// into a local path; the configuration test and the ServiceHost runs work relative to it.
        /// </summary>
        public static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(Xml).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// Returns the root element, so callers pass a complete fragment with a single root.
        /// </summary>
        public static XmlElement Parse(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }
    }

    public class ConfigurationTests
    {
        /// <summary>
        /// Loads a full configuration once and checks four things: serialization settings take
        /// effect, the eager object is built during loading while the lazy one waits for its first
        /// lookup, factory and object-reference entries resolve, and a second load is refused.
        /// </summary>
        [Fact]
        public void ConfigurationBuildsNamedObjectsOnce()
        {
            string dir = Xml.Folder;
            XmlDocument doc = new XmlDocument();
            // The paths and assemblies sections point at the test folder and the Styx.dll in it,
            // and the alias lets objects name ConfiguredValue as configured-value.
            doc.LoadXml(@"<configuration>
  <types><alias id='configured-value' type='Styx.Tests.ConfiguredValue, Styx.Tests' /></types>
  <paths><path>" + dir + @"</path></paths>
  <assemblies><assembly>" + Path.Combine(dir, "Styx.dll") + @"</assembly></assemblies>
  <serialization><byteOrder>BigEndian</byteOrder><allowNullValues>false</allowNullValues><encoding>utf-16</encoding><uuidForm>Linux</uuidForm></serialization>
  <objects>
    <object name='eager' type='configured-value' lazy='false' text='first' />
    <object name='lazy' type='configured-value' lazy='true' text='second' />
    <object name='made' factory='Styx.Tests.TextFactory, Styx.Tests' text='x' />
    <object name='alias' factory='object-reference' object='eager' />
  </objects>
</configuration>");
            // Saved so the finally block can put back the process-wide default that the
            // serialization section replaces.
            SerializationContext before = SerializationContext.Default;
            // Baseline for the static counter, since it keeps counting across tests.
            int created = ConfiguredValue.Created;
            try
            {
                ConfigurationManager.LoadConfigurationFromXml(doc);

                Assert.Equal(ByteOrder.BigEndian, SerializationContext.Current.ByteOrder);
                Assert.False(SerializationContext.Current.AllowNullValues);
                Assert.Equal("utf-16", SerializationContext.Current.Encoding.WebName);
                Assert.Equal(UuidForm.Linux, SerializationContext.Current.UuidForm);

                // Only the eager object exists right after loading, so the count is the baseline
                // plus one.
                Assert.Equal(created + 1, ConfiguredValue.Created);
                Assert.Equal("first", ((ConfiguredValue)ObjectManager.GetObject("eager")).Text);
                // The object-reference factory hands back the same instance that is registered
                // under 'eager'.
                Assert.Same(ObjectManager.GetObject("eager"), ObjectManager.GetObject("alias"));
                Assert.Equal("second", ((ConfiguredValue)ObjectManager.GetObject("lazy")).Text);
                // The first lookup of 'lazy' just above built the second instance, bringing the
                // count to the baseline plus two.
                Assert.Equal(created + 2, ConfiguredValue.Created);
                Assert.Same(ObjectManager.GetObject("lazy"), ObjectManager.GetObject("lazy"));
                Assert.Equal("made:x", ObjectManager.GetObject("made"));
                // Objects maps each name to the type it builds.
                Assert.Equal(typeof(ConfiguredValue), ObjectManager.Objects["eager"]);

                // Loading the same document again is expected to throw with the message below
                // rather than reconfigure.
                ConfigurationException again = Assert.Throws<ConfigurationException>(() => ConfigurationManager.LoadConfigurationFromXml(doc));
                Assert.Equal("Application has already been configured. Possibly need to call static constructor", again.Message);
            }
            finally
            {
                // Restored even when an assertion fails, so later tests see the previous byte
                // order and null handling.
                SerializationContext.Default = before;
            }
        }

        /// <summary>
        /// Checks that reading ObjectManager.Objects is not held up while another thread is
        /// building an object that itself calls GetObject.
        /// </summary>
        [Fact]
        public void ObjectsAreListedWhileOneIsBuiltThatLooksUpAnother()
        {
            // Registered directly so the building object has something to find.
            ObjectManager.RegisterObject("looked-up", "value");
            ObjectManager.LoadConfig(Xml.Parse("<objects><object name='looking' type='Styx.Tests.LooksUpAnother, Styx.Tests' other='looked-up' /></objects>"));
            // The build runs on a pool thread; waiting on Building ensures the constructor has
            // started before the listing begins.
            Task<object> build = Task.Run(() => ObjectManager.GetObject("looking"));
            Assert.True(LooksUpAnother.Building.WaitOne(10000));
            Task<Dictionary<string, Type>> list = Task.Run(() => ObjectManager.Objects);
            // If either task stays blocked, WaitAll returns false after ten seconds and the test
            // fails.
            Assert.True(Task.WaitAll(new Task[] { build, list }, 10000));
            Assert.Equal("value", ((LooksUpAnother)build.Result).Found);
            // The listing includes the object still under construction, under its configured type.
            Assert.Equal(typeof(LooksUpAnother), list.Result["looking"]);
        }

        /// <summary>
        /// Runs the lookup in a separate AppDomain so that the compiled assembly it loads can be
        /// dropped with the domain afterwards.
        /// </summary>
        [Fact]
        public void TypeLookupsPassOverTypesThatCanNotLoad()
        {
            AppDomain domain = AppDomain.CreateDomain("unloadable", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The callback is static and returns nothing, so it passes the found type's name
                // back through the domain's data slot.
                domain.DoCallBack(LookUpBesideAnUnloadableType);
                Assert.Equal("Plain", domain.GetData("found"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Compiles Base.dll into a subfolder of a fresh temp folder, compiles Broken.dll next to
        /// that subfolder with a reference to it, loads Broken.dll by path, then runs TypeHelper
        /// lookups.
        /// </summary>
        static void LookUpBesideAnUnloadableType()
        {
            // Derived's base class lies in an assembly that is not beside Broken.dll.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "base"));
            string basePath = Path.Combine(dir, "base", "Base.dll");
            // No references; giving an output path makes the compiler write Base.dll to disk.
            System.CodeDom.Compiler.CompilerParameters options = new System.CodeDom.Compiler.CompilerParameters(new string[0], basePath);
            new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options, "public class Base {}");
            // Broken.dll gets its reference to Base.dll only at compile time.
            options = new System.CodeDom.Compiler.CompilerParameters(new[] { basePath }, Path.Combine(dir, "Broken.dll"));
            new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
                "[System.Runtime.InteropServices.Guid(\"5d0e8f32-8a4e-4c55-9a51-0c1f6a3b7e21\")] public class Plain {} public class Derived : Base {}");
            // Loaded into this domain before any lookup runs.
            Assembly.LoadFrom(Path.Combine(dir, "Broken.dll"));

            // With false as the second argument, a random GUID and an unknown name must both give
            // null. Only then is Plain looked up by the GUID set on it in the compiled source,
            // with true, and its name stored.
            if (TypeHelper.FindType(Guid.NewGuid(), false) == null && TypeHelper.FindType("No.Such.Type", false) == null)
                AppDomain.CurrentDomain.SetData("found", TypeHelper.FindType(new Guid("5d0e8f32-8a4e-4c55-9a51-0c1f6a3b7e21"), true).Name);
        }

        /// <summary>
        /// Checks the messages for an object node that has both type and factory, one that has
        /// neither, and an object-reference factory without its object attribute. An unknown type
        /// name must surface as TypeLoadException.
        /// </summary>
        [Fact]
        public void ObjectNodesNeedExactlyOneOfTypeAndFactory()
        {
            ConfigurationException both = Assert.Throws<ConfigurationException>(() =>
                ConfigurationManager.CreateObject(Xml.Parse("<object type='System.Object' factory='object-reference' />")));
            Assert.Equal("Xml node cannot have both 'type' and 'factory' attributes.", both.Message);

            ConfigurationException none = Assert.Throws<ConfigurationException>(() =>
                ConfigurationManager.CreateObject(Xml.Parse("<object name='x' />")));
            Assert.Equal("Xml node should have 'type' or 'factory' attribute.", none.Message);

            ConfigurationException reference = Assert.Throws<ConfigurationException>(() =>
                ConfigurationManager.CreateObject(Xml.Parse("<object factory='object-reference' />")));
            Assert.Equal("<object> attribute isn't presented.", reference.Message);

            Assert.Throws<TypeLoadException>(() => ConfigurationManager.CreateObject(Xml.Parse("<object type='No.Such.Type' />")));
        }

        /// <summary>
        /// A generic type definition, named with its backtick arity, takes its type arguments from
        /// the parameters element. Dictionary`2 given only one argument is refused.
        /// </summary>
        [Fact]
        public void GenericTypesTakeTheirArgumentsFromParameters()
        {
            object list = ConfigurationManager.CreateObject(Xml.Parse(
                "<object type='System.Collections.Generic.List`1'><parameters><type>System.String</type></parameters></object>"));
            Assert.IsType<List<string>>(list);

            ConfigurationException wrong = Assert.Throws<ConfigurationException>(() => ConfigurationManager.CreateObject(Xml.Parse(
                "<object type='System.Collections.Generic.Dictionary`2'><parameters><type>System.String</type></parameters></object>")));
            Assert.Equal("Invalid number of generic arguments. Expected not more then 2.", wrong.Message);
        }

        /// <summary>
        /// The first alias wins: registering the same name again throws, and 'twice' still resolves
        /// to string.
        /// </summary>
        [Fact]
        public void AliasCanNotBeRegisteredTwice()
        {
            TypeHelper.RegisterAlias("twice", "System.String");
            ArgumentException ex = Assert.Throws<ArgumentException>(() => TypeHelper.RegisterAlias("twice", "System.Int32"));
            // StartsWith, because ArgumentException can append the parameter name to its message.
            Assert.StartsWith("Type alias 'twice' is already registered by 'System.String' type.", ex.Message);
            Assert.Equal(typeof(string), TypeHelper.FindType("twice", true));
        }

        /// <summary>
        /// Runs ServiceHost under mono from the test folder with a chain of console commands and
        /// checks the state printed after each lifecycle step. It then runs without /config and
        /// with a missing file to check the error text.
        /// </summary>
        [Fact]
        public void ServiceHostLoadsItsConfigAndRunsCommands()
        {
            string dir = Xml.Folder;
            // Each /command argument is one console command; the sequence ends with exit so the
            // process terminates.
            string output = Run(dir, "ServiceHost.exe /config:server.xml /command:serialization /command:objects /command:start /command:state /command:pause /command:state /command:resume /command:stop /command:state /command:exit");
            Assert.Contains("Config loaded successfully", output);
            Assert.Contains("Byte Order: BigEndian", output);
            Assert.Contains("Object name='ServiceHost', type='Styx.Net.Services.ServiceHost'", output);
            Assert.Contains("State: Working", output);
            Assert.Contains("State: Paused", output);
            Assert.Contains("State: Stopped", output);

            Assert.Contains("/config parameter is missing.", Run(dir, "ServiceHost.exe"));
            Assert.Contains("Can't load configuration", Run(dir, "ServiceHost.exe /config:missing.xml"));
        }

        /// <summary>
        /// Starts mono with the given arguments in dir and returns everything it wrote, standard
        /// output followed by standard error.
        /// </summary>
        internal static string Run(string dir, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", arguments);
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Closing standard input gives the child end of input at once, so it never waits
                // on the console for more.
                process.StandardInput.Close();
                // Standard error is drained asynchronously while standard output is read to its
                // end, so neither pipe fills up and stalls the child.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // Fails the test if the process runs longer than a minute.
                Assert.True(process.WaitForExit(60000));
                return output + error.Result;
            }
        }
    }

    public class StateTests
    {
        /// <summary>
        /// An object built with true is driven by StateManager through start, pause, resume and
        /// stop. An object that joins while the manager is paused ends up Paused, and registering
        /// an object a second time throws.
        /// </summary>
        [Fact]
        public void StateManagerDrivesRegisteredObjects()
        {
            using (ManageableObject first = new ManageableObject(true))
            {
                StateManager.Start();
                Assert.Equal(ObjectState.Working, first.State);
                StateManager.Pause();
                Assert.Equal(ObjectState.Paused, first.State);

                using (ManageableObject late = new ManageableObject(true))
                {
                    // Joining a paused manager starts and pauses the object.
                    Assert.Equal(ObjectState.Paused, late.State);
                    StateManager.Resume();
                    Assert.Equal(ObjectState.Working, late.State);
                    Assert.Equal(ObjectState.Working, first.State);
                    // late is already registered by its constructor, so a second registration
                    // throws.
                    Assert.Throws<ArgumentException>(() => StateManager.RegisterObject(late));
                }

                StateManager.Stop();
                Assert.Equal(ObjectState.Stopped, first.State);
                // The manager's own state follows the last command it was given.
                Assert.Equal(ObjectState.Stopped, StateManager.State);
            }
        }

        /// <summary>
        /// An object built with false is driven by hand. Calls that do not fit its current state
        /// change nothing: Pause before Start, a second Start, Resume while working, and Resume
        /// after Stop.
        /// </summary>
        [Fact]
        public void ObjectsMoveOnlyAlongTheLifecycle()
        {
            ManageableObject obj = new ManageableObject(false);
            obj.Pause();
            Assert.Equal(ObjectState.JustCreated, obj.State);
            obj.Start();
            obj.Start();
            obj.Resume();
            Assert.Equal(ObjectState.Working, obj.State);
            obj.Stop();
            obj.Resume();
            Assert.Equal(ObjectState.Stopped, obj.State);
        }
    }

    public class SerializationTests
    {
        /// <summary>
        /// Feeds a serialization section through its handler to change the context Serialize uses;
        /// encoding and UUID form are left out of the XML.
        /// </summary>
        static void Configure(string order, string nulls)
        {
            new SerializationSectionHandler().ProcessSection(Xml.Parse(
                "<serialization><byteOrder>" + order + "</byteOrder><allowNullValues>" + nulls + "</allowNullValues></serialization>"));
        }

        [Fact]
        public void ValuesRoundTripUnderBothByteOrders()
        {
            SerializationContext before = SerializationContext.Default;
            try
            {
                Guid guid = Guid.NewGuid();
                Configure("BigEndian", "true");
                // 0x102 is 258; big-endian puts the high byte first, giving 0 0 1 2, and
                // little-endian below reverses this to 2 1 0 0.
                Assert.Equal(new byte[] { 0, 0, 1, 2 }, Serialize.ValueToArray<int>(0x102));
                Assert.Equal("text", Serialize.ValueFromArray<string>(Serialize.ValueToArray<string>("text")));
                // With nulls allowed, a null string round-trips as null.
                Assert.Null(Serialize.ValueFromArray<string>(Serialize.ValueToArray<string>(null)));
                Assert.Equal(guid, Serialize.ValueFromArray<Guid>(Serialize.ValueToArray<Guid>(guid)));

                Configure("LittleEndian", "false");
                Assert.Equal(new byte[] { 2, 1, 0, 0 }, Serialize.ValueToArray<int>(0x102));
                Assert.Equal(-5L, Serialize.ValueFromArray<long>(Serialize.ValueToArray<long>(-5L)));
                Assert.Equal(new[] { 1, 2 }, Serialize.ValueFromArray<int[]>(Serialize.ValueToArray<int[]>(new[] { 1, 2 })));
                // With allowNullValues false, serializing a null string is expected to throw.
                Assert.Throws<NullReferenceException>(() => Serialize.ValueToArray<string>(null));

                // Round trips beyond primitives: a Version, and a Stack whose element order must
                // survive.
                Assert.Equal(new Version(1, 2, 3), Serialize.ValueFromArray<Version>(Serialize.ValueToArray<Version>(new Version(1, 2, 3))));
                Stack<int> stack = new Stack<int>(new[] { 1, 2, 3 });
                byte[] stacked = Serialize.ValueToArray<Stack<int>>(stack);
                Assert.Equal(stack, Serialize.ValueFromArray<Stack<int>>(stacked));
                Stack<int> filled = new Stack<int>(new[] { 9 });
                // The overload that takes a target fills an existing stack; because the result
                // equals the original, its prior item 9 must be gone.
                Serialize.ValueFromArray<Stack<int>>(stacked, filled);
                Assert.Equal(stack, filled);
            }
            finally
            {
                SerializationContext.Default = before;
            }
        }

        /// <summary>
        /// A SerializationScope makes its context Current until it is disposed, after which Current
        /// falls back to Default.
        /// </summary>
        [Fact]
        public void ScopeOverridesTheDefaultUntilDisposed()
        {
            SerializationContext big = new SerializationContext(ByteOrder.BigEndian, true, System.Text.Encoding.UTF8, UuidForm.Linux);
            Guid guid = new Guid("00010203-0405-0607-0809-0a0b0c0d0e0f");
            using (new SerializationScope(big))
            {
                Assert.Same(big, SerializationContext.Current);
                // Under the Linux UUID form the bytes follow the text order, 0 through 15, whereas
                // Guid.ToByteArray reverses the first three groups (3 2 1 0 5 4 7 6 8 ...).
                Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 }, Serialize.ValueToArray<Guid>(guid));
            }
            Assert.Same(SerializationContext.Default, SerializationContext.Current);
            // Outside the scope, the default context yields the same bytes as Guid.ToByteArray.
            Assert.Equal(guid.ToByteArray(), Serialize.ValueToArray<Guid>(guid));
        }
    }

    public class ResultCodeTests
    {
        /// <summary>
        /// Not a results class, so the ResultCode created in its static initializer is expected to
        /// be refused.
        /// </summary>
        static class NotAResultsClass
        {
            public static ResultCode Code = ResultCode.ErrorCode(1);
        }

        /// <summary>
        /// The exception takes its text from the result code. A code round-tripped through
        /// Serialize still equals the original by ==, and the string passed to the two-argument
        /// constructor comes back as StackTrace.
        /// </summary>
        [Fact]
        public void ResultCodeExceptionCarriesTheText()
        {
            ResultCodeException ex = new ResultCodeException(Results.PropertyValueOutOfRange);
            Assert.Equal("Property value is out of range.", ex.Message);
            Assert.True(ex.ResultCode.IsFailed);

            ResultCode copy = Serialize.ValueFromArray<ResultCode>(Serialize.ValueToArray<ResultCode>(Results.PropertyValueOutOfRange));
            Assert.True(copy == Results.PropertyValueOutOfRange);
            Assert.NotEqual(Results.ResultNotDefined, copy);
            Assert.Equal("remote", new ResultCodeException(copy, "remote").StackTrace);
        }

        [Fact]
        public void CodesOutsideAResultsClassAreRefused()
        {
            // Code 0 is not failed, and a code under an unregistered GUID falls back to a default
            // message.
            Assert.False(new ResultCode(0).IsFailed);
            Assert.Equal("Unknown default message.", new ResultCode(Guid.NewGuid(), 0x80000000).Message);
            // Reading the field runs the static initializer, and the InvalidOperationException it
            // throws arrives wrapped in TypeInitializationException.
            TypeInitializationException ex = Assert.Throws<TypeInitializationException>(() => NotAResultsClass.Code);
            Assert.IsType<InvalidOperationException>(ex.InnerException);
        }
    }

    public class LoggingTests
    {
        /// <summary>
        /// A provider added to LogManager receives records from a logger made for this class, with
        /// the class's short name as component, and receives nothing once the logger is disabled.
        /// </summary>
        [Fact]
        public void LogManagerHandsRecordsToProviders()
        {
            ListProvider provider = new ListProvider();
            LogManager.AddProvider(provider);
            ILogger logger = LogManager.CreateLogger(typeof(LoggingTests));
            logger.Write(Severity.Warning, Category.Data, "hello", "more");
            logger.IsEnabled = false;
            logger.Write(Severity.Error, Category.Data, "hidden");
            Assert.Contains("Warning|Data|LoggingTests|hello|more", provider.Records);
            Assert.DoesNotContain(provider.Records, r => r.Contains("hidden"));
        }
    }
}
