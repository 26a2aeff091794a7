/*
 * Checks that ProxyTool.exe emits C# proxy and adapter source for network interfaces, and that
 * this source compiles against the Styx assemblies in the test folder. It also checks that a proxy
 * compiled ahead of time and then loaded is the one the channel hands out. Generate runs the tool
 * and returns the path of the file it wrote, and Compile builds one or more such files into a DLL
 * through CodeDOM. The second test uses the shared HostFixture, whose channel carries the echo
 * call.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Styx.Net.Services;
using Xunit;

namespace Styx.Tests
{
    public class ProxyToolTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _fixture;

        public ProxyToolTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Runs ProxyTool.exe in the test folder and returns the file it wrote.
        /// </summary>
        static string Generate(string assembly, string interfaceName, string type, out string output)
        {
            // A new GUID-based name on every call keeps repeated or parallel runs from overwriting
            // each other's generated files.
            string name = "Generated-" + Guid.NewGuid().ToString("N");
            // The tool's console text comes back through output, so callers can check usage and
            // error messages as well as the file.
            output = ConfigurationTests.Run(Xml.Folder, "ProxyTool.exe /assembly:" + assembly + " /interface:" + interfaceName + " /type:" + type + " /output:" + name);
            // The returned path takes for granted that the tool adds ".cs" to the /output name.
            return Path.Combine(Xml.Folder, name + ".cs");
        }

        static CompilerResults Compile(string outputAssembly, params string[] files)
        {
            // System and System.Xml are resolved by name, while each Styx assembly is referenced
            // by its full path in the test folder because the generated code uses their types.
            CompilerParameters options = new CompilerParameters(new[] { "System.dll", "System.Xml.dll" }, outputAssembly);
            foreach (string reference in new[] { "Styx.dll", "Styx.Net.dll", "Styx.Net.Services.dll", "Styx.Tests.dll" })
                options.ReferencedAssemblies.Add(Path.Combine(Xml.Folder, reference));
            return new CSharpCodeProvider().CompileAssemblyFromFile(options, files);
        }

        [Fact]
        public void GeneratedProxiesAndAdaptersCompile()
        {
            string output;
            string[] files =
            {
                Generate("Styx.Net.Services.dll", "Styx.Net.Services.IPingService", "proxy", out output),
                Generate("Styx.Net.Services.dll", "Styx.Net.Services.IPingService", "adapter", out output),
                Generate("Styx.Net.Services.dll", "Styx.Net.Services.IAsyncPingService", "proxy", out output),
                Generate("Styx.Net.Services.dll", "Styx.Net.Services.IAsyncPingService", "adapter", out output)
            };
            // All four files build into one assembly, so a type-name clash between the generated
            // proxies and adapters would also fail here.
            CompilerResults results = Compile(Path.Combine(Path.GetTempPath(), "PingGenerated" + Guid.NewGuid().ToString("N") + ".dll"), files);
            // Only the first compiler error is shown as the assertion message.
            Assert.False(results.Errors.HasErrors, results.Errors.Count > 0 ? results.Errors[0].ToString() : "");

            // Without /interface and /output the tool prints help text that includes its own
            // command line.
            Assert.Contains("ProxyTool.exe /assembly:", ConfigurationTests.Run(Xml.Folder, "ProxyTool.exe /assembly:Styx.Net.Services.dll /type:proxy"));
            // For an interface name the tool does not resolve, its output must name the requested
            // interface.
            Generate("Styx.Net.Services.dll", "Styx.Net.Services.INothing", "proxy", out output);
            Assert.Contains("Styx.Net.Services.INothing", output);
        }

        [Fact]
        public void APrebuiltProxyServesTheCall()
        {
            string output;
            string file = Generate("Styx.Tests.dll", "Styx.Tests.IEcho", "proxy", out output);
            string path = Path.Combine(Path.GetTempPath(), "EchoProxy" + Guid.NewGuid().ToString("N") + ".dll");
            CompilerResults results = Compile(path, file);
            Assert.False(results.Errors.HasErrors, results.Errors.Count > 0 ? results.Errors[0].ToString() : "");
            // Loading the compiled proxy before CreateProxy is called lets the next assertion show
            // that the channel uses the loaded proxy type instead of building its own.
            System.Reflection.Assembly prebuilt = System.Reflection.Assembly.LoadFrom(path);

            IEcho echo = _fixture.Channel.CreateProxy<IEcho>(typeof(EchoService).GUID);
            Assert.Same(prebuilt, echo.GetType().Assembly);
            Assert.Equal("hello", echo.Echo("hello"));
        }
    }
}
