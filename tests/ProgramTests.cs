/*
 * Runs Program against a settings file in a temp path: the shipped example must open one display,
 * and a rewritten file must be applied on Poll. Each test copies or writes that file, and Dispose
 * deletes it after the base class closes the displays.
 */
using System;
using System.IO;
using System.Linq;
using Software_Spot_Monitor;
using Xunit;

public class ProgramTests : Harness
{
    private readonly string path = Path.GetTempFileName();

    public override void Dispose()
    {
        base.Dispose();
        File.Delete(this.path);
    }

    [Fact]
    public void ShippedExampleOpensItsDisplays()
    {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.example.xml"), this.path, true);
        new Program(this.Api, this.path).Start();
        Assert.True(this.Logged("Display 1 created succesfully."));
        Display display = LastDisplay();
        // The example's display is expected to show area 4 and hide area 5.
        Assert.True(Area(display, 4).Visible);
        Assert.False(Area(display, 5).Visible);
        Assert.Single(System.Windows.Forms.Application.OpenForms.OfType<Display>());
    }

    [Fact]
    public void ChangedSettingsFileIsApplied()
    {
        // {0} and {1} fill in the Enabled flags of the two displays. The port comes from FreePort.
        string settings = "<Settings><Port>" + FreePort() + "</Port>" +
            "<Display Enabled='{0}'><Pane Layout='Single Camera' Sources='1' /></Display>" +
            "<Display Enabled='{1}'><Pane Layout='Single Camera' Sources='2' /></Display></Settings>";
        File.WriteAllText(this.path, string.Format(settings, "true", "false"));
        Program program = new Program(this.Api, this.path);
        program.Start();
        Display first = LastDisplay();
        File.WriteAllText(this.path, string.Format(settings, "false", "true"));
        // The write time is moved a minute ahead so that it surely differs from the time seen at
        // Start.
        File.SetLastWriteTimeUtc(this.path, DateTime.UtcNow.AddMinutes(1));
        program.Poll();
        // After Poll, display 1 must be gone and a new display 2 opened in its place.
        Assert.True(first.IsDisposed);
        Assert.True(this.Logged("Display 2 created succesfully."));
        Assert.NotSame(first, LastDisplay());
    }
}
