// Runs each test body in a process of its own: the plug-in, the engine and Harmony keep process-wide
// state (static fields, patches), so every test starts a fresh game session. A body is a lambda that
// captures nothing; the child process finds it by its compiled name and runs it.
using System;
using System.Diagnostics;
using System.Reflection;
using Xunit.Sdk;

namespace Tests
{
    public static class Sandbox
    {
        public static void Run(Action body)
        {
            MethodInfo m = body.Method;
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (string a in new[] { "exec", typeof(Sandbox).Assembly.Location, m.DeclaringType.AssemblyQualifiedName, m.Name })
                psi.ArgumentList.Add(a);
            using Process p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(180000)) { p.Kill(true); throw new XunitException("timed out\n" + Tail(output)); }
            if (p.ExitCode != 0) throw new XunitException(err.Result + "\n--- output ---\n" + Tail(output));
        }

        static string Tail(string s) => s.Length > 6000 ? "..." + s.Substring(s.Length - 6000) : s;

        public static int Main(string[] args)
        {
            Type t = Type.GetType(args[0], true);
            MethodInfo m = t.GetMethod(args[1], BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            try { m.Invoke(m.IsStatic ? null : Activator.CreateInstance(t, true), null); }
            catch (TargetInvocationException e) { System.Console.Error.WriteLine(e.InnerException); return 1; }
            return 0;
        }
    }
}
