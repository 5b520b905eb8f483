/*
 * Supplies the single-threaded-apartment entry point that creates App and runs its message loop.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace QuaneFen;

public partial class App
{
    [STAThread]
    [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "8.0.30.0")]
    public static void Main() => new App().Run();
}
