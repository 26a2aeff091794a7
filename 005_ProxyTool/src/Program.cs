/*
 * A command-line tool that loads a compiled assembly, finds an interface in it by full type name,
 * and writes C# source for a proxy or adapter class built from that interface. Main reads each
 * option by regex from the raw command line. It prints help and stops when /help is given or a
 * required value is missing, and fills in a default namespace for the chosen kind. It then passes
 * the interface type to InterfaceManager, which returns a CodeDom compile unit, and
 * CSharpCodeProvider renders that unit into the output file. Load and lookup failures are not
 * caught, so they end the program with an exception.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Reflection;
using Styx.Net.Services.Infrastructure;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.CSharp;

namespace ProxyTool
{
    class Program
    {
        /// <summary>
        /// Options are matched against the raw Environment.CommandLine, not args, so a quoted value
        /// may hold spaces. The lookbehind skips the switch and any whitespace after the colon. An
        /// unquoted value ends at the first whitespace. File names may hold '/' and '-'. Only the
        /// first occurrence of each switch is used.
        /// </summary>
        private static Regex assemblyRegex = new Regex(@"(?<=((/|-)assembly:\s*))((""[\w\s\d\x2e\\:/-]+"")|([\w\d\x2e\\:/-]+(?=\s*)))");
        /// <summary>
        /// Unlike the assembly and output patterns, this one and the namespace and class patterns
        /// leave '/' and '-' out of values.
        /// </summary>
        private static Regex interfaceRegex = new Regex(@"(?<=((/|-)interface:\s*))((""[\w\s\d\x2e\\:]+"")|([\w\d\x2e\\:]+(?=\s*)))");
        private static Regex namespaceRegex = new Regex(@"(?<=((/|-)namespace:\s*))((""[\w\s\d\x2e\\:]+"")|([\w\d\x2e\\:]+(?=\s*)))");
        private static Regex outputRegex = new Regex(@"(?<=((/|-)output:\s*))((""[\w\s\d\x2e\\:/-]+"")|([\w\d\x2e\\:/-]+(?=\s*)))");
        /// <summary>
        /// Only the words proxy or adapter, quoted or not, are captured, so any other /type value
        /// leaves the default in place.
        /// </summary>
        private static Regex typeRegex = new Regex(@"(?<=((/|-)type:\s*))((""(proxy|adapter)"")|(proxy|adapter(?=\s*)))");
        private static Regex classRegex = new Regex(@"(?<=((/|-)class:\s*))((""[\w\s\d\x2e\\:]+"")|([\w\d\x2e\\:]+(?=\s*)))");
        /// <summary>
        /// Unlike the other switches, this one must follow whitespace, and the match also needs a
        /// word after the switch. A bare /help at the very end matches nothing here, and help is
        /// then shown by the missing-option check instead.
        /// </summary>
        private static Regex helpRegex = new Regex(@"(?<=(\s(/|-)(help|h)\s*))((""[\w\s\d\x2e\\:]+"")|([\w\d\x2e\\:]+(?=\s*)))");

        static void Main(string[] args)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            string copyright = attributes != null && attributes.Length > 0 ? (attributes[0] as AssemblyCopyrightAttribute).Copyright : "";

            Version version = assembly.GetName().Version;
            Console.WriteLine(String.Format("Styx Proxy Tool {0} {1}", version, copyright));

            String assemblyFile = null;
            String interfaceName = null;
            String namespaceName = null;
            String outputFile = null;
            // Defaults to proxy, so /type may be left out even though the usage text lists it
            // among the required switches.
            String type = "proxy";
            String className = null;

            Match match = helpRegex.Match(Environment.CommandLine);
            if (match.Success)
            {
                PrintHelp();
                return;
            }

            match = assemblyRegex.Match(Environment.CommandLine);
            if (match.Success)
            {
                assemblyFile = match.Value.Trim('\"');
            }

            match = interfaceRegex.Match(Environment.CommandLine);
            if (match.Success)
            {
                interfaceName = match.Value.Trim('\"');
            }

            match = namespaceRegex.Match(Environment.CommandLine);
            if (match.Success)
            {
                namespaceName = match.Value.Trim('\"');
            }

            match = outputRegex.Match(Environment.CommandLine);
            if (match.Success)
            {
                outputFile = match.Value.Trim('\"');
            }

            match = typeRegex.Match(Environment.CommandLine);
            if (match.Success)
            {
                type = match.Value.Trim('\"');
            }

            match = classRegex.Match(Environment.CommandLine);
            if (match.Success)
            {
                className = match.Value.Trim('\"');
            }

            // Namespace and class are optional, while assembly, interface and output must all be
            // present. Otherwise usage is printed and nothing is written.
            if (assemblyFile == null || interfaceName == null || outputFile == null ||
                (type != "proxy" && type != "adapter"))
            {
                PrintHelp();
                return;
            }

            // A relative path is resolved against the current directory before loading.
            Assembly sourceAssembly = Assembly.LoadFrom(Path.GetFullPath(assemblyFile));
            // Passing true makes a name that is not found throw rather than return null. The name
            // must include the namespace, as in TestService.ITestService.
            Type interfaceType = sourceAssembly.GetType(interfaceName, true);

            if (namespaceName == null)
            {
                if (type == "proxy")
                {
                    namespaceName = "Styx.Net.Services.Infrastructure.Proxies";
                }
                else
                {
                    namespaceName = "Styx.Net.Services.Infrastructure.Adapters";
                }
            }

            CodeCompileUnit unit = null;
            if (type == "proxy")
            {
                // className may still be null here, and it is passed on unchanged.
                unit = InterfaceManager.CreateProxyCode(interfaceType, namespaceName, className);
            }
            else
            {
                unit = InterfaceManager.CreateAdapterCode(interfaceType, namespaceName, className);
            }

            CodeDomProvider provider = new CSharpCodeProvider();

            // The provider's extension comes without a dot, so an output of ITestServiceProxy
            // becomes ITestServiceProxy.cs. A name such as My.Proxy already counts as having an
            // extension, so nothing is appended to it.
            if (!Path.HasExtension(outputFile))
            {
                outputFile = String.Format("{0}.{1}", outputFile, provider.FileExtension);
            }

            // Passing false to StreamWriter overwrites any existing file instead of appending to
            // it. Both the writer's tab string and IndentString are two spaces, so the indentation
            // stays consistent.
            using (IndentedTextWriter tw = new IndentedTextWriter(new StreamWriter(outputFile, false), "  "))
            {
                CodeGeneratorOptions opt = new CodeGeneratorOptions();
                opt.BlankLinesBetweenMembers = true;
                // C style puts each opening brace on a line of its own.
                opt.BracingStyle = "C";
                opt.IndentString = "  ";
                provider.GenerateCodeFromCompileUnit(unit, tw, opt);
                tw.Flush();
                tw.Close();
            }
        }

        /// <summary>
        /// Writes the usage text. It is reached both for /help and for missing or invalid options,
        /// and Main returns right after it.
        /// </summary>
        private static void PrintHelp()
        {
            Console.WriteLine();
            Console.WriteLine("ProxyTool.exe /assembly: assemblyName /interface: interfaceName /type: classType /output: outputFileName [/namespace: namespace] [/class: className]");
            Console.WriteLine();
            Console.WriteLine("where:");
            Console.WriteLine();
            Console.WriteLine("assemblyName     - path to the assembly that containes interface to create proxy or adapter for");
            Console.WriteLine("interfaceName    - name of network interface to create proxy or adapter for");
            Console.WriteLine("classType        - type of the class can be proxy or adapter");
            Console.WriteLine("namespace        - an optional parameter, namespace where the class should be created in");
            Console.WriteLine("className        - an optional parameter, name of the class of proxy or adapter.");
            Console.WriteLine();
            Console.WriteLine("for example:");
            Console.WriteLine();
            // The example mixes quoted values with a space after the colon, and the option regexes
            // accept both forms.
            Console.WriteLine("ProxyTool.exe /assembly:\"C:\\Test\\TestService.dll\" /interface:\"TestService.ITestService\" /type: proxy /output:\"ITestServiceProxy.cs\" /namespace: TestService.Proxies /class: ITestServiceProxy");
            Console.WriteLine();
            Console.WriteLine("Use key /help to get this help.");
            Console.WriteLine();
        }
    }
}
