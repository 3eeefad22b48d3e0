/*
 * Stand-in for Everest's logger: writes "[tag] message" to the console and keeps the lines.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod;

public enum LogLevel {
    Verbose,
    Debug,
    Info,
    Warn,
    Error,
}

public static class Logger {
    /// <summary>Every line logged so far, for the harness to read.</summary>
    public static readonly List<string> Lines = new List<string>();

    public static void Log(LogLevel level, string tag, string message) {
        string line = $"[{tag}] {message}";
        lock (Lines)
            Lines.Add(line);
        Console.Out.WriteLine(line);
    }
}
