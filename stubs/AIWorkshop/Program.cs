// Stand-in for the main program, which is separate and not in this repository. It only shows
// what the launcher handed on: the working folder, each argument in brackets (so an empty one
// shows), and the argument count as exit code.
using System;

internal static class Program {
    private static int Main(string[] args) {
        Console.WriteLine(Environment.CurrentDirectory);
        foreach (string argument in args) { Console.WriteLine("[" + argument + "]"); }
        return args.Length;
    }
}
