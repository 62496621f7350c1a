using System;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelriVan {
// A result together with the computer it came from. The CPU string is what actually
// separates one result from another.
public class BenchResult
{
    /// <summary>
    /// Machine and Cpu travel with every result, so results from different computers can be told
    /// apart.
    /// </summary>
    public string Machine, Cpu, Test, Unit, Extra;
    public double Value;
    public DateTime When;
    public bool ThisRun;
    public bool HigherIsBetter = true;
}

public class BenchTest
{
    public string Name, Unit, Tip, Group;
    public bool HigherIsBetter = true;
    // Runs the test, reporting each round through the callback, and returns the value
    // it settled on.
    public Func<CancellationToken, Action<double>, double> Run;
}
}
