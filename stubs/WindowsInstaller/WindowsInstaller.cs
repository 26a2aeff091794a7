// Stand-in for the Microsoft.Deployment.WindowsInstaller assembly: Windows Installer can't run
// here, so this keeps the members the installer custom action calls. A Session is a bag of
// properties that its caller (examples/CustomAction plays msiexec's part) fills, and its log is
// the console.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>
        /// Gets or sets an installer property; an unset property reads as an empty string.
        /// </summary>
        public string this[string property]
        {
            get { return _properties.ContainsKey(property) ? _properties[property] : ""; }
            set { _properties[property] = value; }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
