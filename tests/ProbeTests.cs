using System;
using System.IO;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

public class ProbeTests
{
    private readonly ITestOutputHelper output;
    public ProbeTests(ITestOutputHelper output) { this.output = output; }

    [Fact]
    public void Probe()
    {
        output.WriteLine("startup=" + Application.StartupPath);
        output.WriteLine("base=" + AppDomain.CurrentDomain.BaseDirectory);
        output.WriteLine("cwd=" + Environment.CurrentDirectory);
        output.WriteLine("iomap=" + Environment.GetEnvironmentVariable("MONO_IOMAP"));
        output.WriteLine("display=" + Environment.GetEnvironmentVariable("DISPLAY"));
        throw new Exception("show");
    }
}
