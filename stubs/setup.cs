// Stand-in for the client's installer: prints the file name it was started under, which carries
// the version, and exits.
using System;
using System.IO;

internal static class Setup
{
    private static void Main() => Console.WriteLine("Installer stand-in started as " + Path.GetFileName(typeof(Setup).Assembly.Location));
}
