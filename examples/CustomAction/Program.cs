using System;
using Microsoft.Deployment.WindowsInstaller;

namespace CustomActionExample
{
    /// <summary>
    /// Plays msiexec's part for the PutLogEnumToTable custom action: the arguments are installer
    /// properties, e.g.
    /// <c>mono PutLogEnumToTable.exe SQLSERVER=127.0.0.1 SQLDATABASE=styx SQLUSER=styx SQLPASSWORD=styx SQLDBPREFIX=Styx</c>
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Session session = new Session();
            foreach (string arg in args)
            {
                int i = arg.IndexOf('=');
                if (i > 0)
                    session[arg.Substring(0, i)] = arg.Substring(i + 1);
            }

            ActionResult result = DbLogProvider.CustomActions.DbLogProvider.PutLogEnumToTable(session);
            Console.WriteLine("PutLogEnumToTable: {0}", result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
