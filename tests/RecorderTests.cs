using Software_Spot_Monitor;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class RecorderTests : Harness
{
    /// <summary>
    /// Starts the stand-in recorder on a free port and connects to it as admin.
    /// </summary>
    private int ConnectToRecorder(string cameras, string password)
    {
        int port = FreePort();
        this.StartRecorder(port, cameras);
        this.Api.Connect("127.0.0.1", port, "admin", password);
        return port;
    }

    /// <summary>
    /// Camera 1 shows live with its name as caption, camera 2 has no video and gets the black
    /// image; with OSDName off the caption goes.
    /// </summary>
    [Fact]
    public void LiveCamerasShowInTheirAreas()
    {
        // The quoted name keeps "Front Door" as one argument for camera 1. Camera 2, given as "-",
        // is the one expected to have no video.
        this.ConnectToRecorder("\"Front Door\" -", "secret");
        Assert.True(WaitFor(() => this.Logged("Connected Succesfully")));
        this.Api.createDisplay(1, Config(false, "4 Camera Division", "0", "1,2"), "");
        Display display = LastDisplay();
        // The blue background keeps area 2 from passing as black before the program draws its
        // black image.
        Area(display, 2).BackColor = Color.Blue;
        Control live = Area(display, 1);
        // Brightness near the bottom right corner shows that live video has arrived in area 1.
        Assert.True(WaitFor(() => Pixel(live, live.Width - 20, live.Height - 20).GetBrightness() > 0.2));
        Assert.True(WaitFor(() => Pixel(Area(display, 2), 100, 100).ToArgb() == Color.Black.ToArgb()));
        // While captions are on, the pixel at (1, 1) must be black. Once OSDName is false, it must
        // come near the video colour.
        Assert.Equal(Color.Black.ToArgb(), Pixel(live, 1, 1).ToArgb());
        this.Api.OSDName = false;
        Assert.True(WaitFor(() => Near(Pixel(live, 1, 1), Pixel(live, live.Width - 20, live.Height - 20))));
    }

    [Fact]
    public void ConnectionErrorsAreLogged()
    {
        // Connecting with "wrong" must log the login error, not a socket error.
        this.ConnectToRecorder("One", "wrong");
        Assert.True(WaitFor(() => this.Logged("Unable to connect to recorder, username or password is incorrect.")));
        this.StopRecorder();
        Assert.True(WaitFor(() => this.Logged("Unable to connect to recorder, socket error."), 15));
        this.Api.Dispose();
        int errors = this.Count("Unable to connect to recorder, socket error.");
        // After Dispose, no further socket error may be logged within seven seconds, so retries
        // must have stopped.
        Assert.False(WaitFor(() => this.Count("Unable to connect to recorder, socket error.") > errors, 7));
    }

    [Fact]
    public void LostLinkIsMarkedAndConnectsAgain()
    {
        int port = this.ConnectToRecorder("One", "secret");
        Assert.True(WaitFor(() => this.Logged("Connected Succesfully")));
        this.StopRecorder();
        Assert.True(WaitFor(() => this.Logged("Unable to connect to recorder, socket error.")));
        // The recorder is restarted on the same port, so the API's own retries can reach it again.
        this.StartRecorder(port, "One");
        // The same address, port and login must not count as a new connection once it is back.
        Assert.True(WaitFor(() => this.Logged("Connected Succesfully") && this.Api.IsNewDVRConnection("127.0.0.1", port, "admin", "secret") == false, 15));
    }
}
