// The editor host's start: reads one command a line from standard input (see EditorHost.Run).
using System;
using System.IO;

namespace EditorHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // --project may appear anywhere among the arguments. Without it or its value, the
            // usage is printed and the exit code is 2.
            int index = Array.IndexOf(args, "--project");
            if (index < 0 || index + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: EditorHost --project DIR");
                return 2;
            }
            var host = new Host(Path.GetFullPath(args[index + 1]));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Input ends at quit or at end of input, both exiting with 0; empty results print
                // no line.
                if (line.Trim() == "quit") break;
                string output = host.Run(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
            return 0;
        }
    }
}
