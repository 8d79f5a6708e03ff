/*
 * Opens displays through APIControls and checks what their areas show: each layout places its
 * areas on a square grid and hides the rest, a still image from the files folder is drawn, a video
 * source gets a media player with its file and loop flag, and a sequence of panes switches after
 * its seconds. Each test reaches the newest Display and its areas through the Harness helpers.
 */
using Software_Spot_Monitor;
using System.Drawing;
using System.IO;
using System.Linq;
using AxWMPLib;
using Xunit;

public class DisplayTests : Harness
{
    /// <summary>
    /// Areas in order as column, row and span on the layout's square grid.
    /// </summary>
    [Fact]
    public void LayoutsPlaceTheirAreasAndHideTheRest()
    {
        string[][] layouts =
        {
            new[] { "Single Camera", "001" },
            new[] { "4 Camera Division", "001 101 011 111" },
            new[] { "7 Camera Division", "002 202 022 221 321 231 331" },
            new[] { "9 Camera Division", "001 101 201 011 111 211 021 121 221" },
            new[] { "10 Camera Division", "002 202 021 121 221 321 031 131 231 331" },
            new[] { "13 Camera Division", "112 001 101 201 301 011 311 021 321 031 131 231 331" },
            new[] { "16 Camera Division", "001 101 201 301 011 111 211 311 021 121 221 321 031 131 231 331" },
        };
        foreach (string[] layout in layouts)
        {
            this.Api.createDisplay(1, Config(false, layout[0], "0", "1"), "");
            Display display = LastDisplay();
            // Each code such as "112" becomes the digits [1, 1, 2], which are column, row and span
            // in grid cells.
            int[][] cells = layout[1].Split(' ').Select(c => c.Select(d => d - '0').ToArray()).ToArray();
            // The grid size is the largest column plus span. For "7 Camera Division", "321" gives
            // 3 + 1 = 4, so the grid is 4 by 4.
            int grid = cells.Max(c => c[0] + c[2]);
            int width = display.Width / grid, height = display.Height / grid;
            for (int area = 1; area <= 16; area++)
            {
                // Areas past the layout's own count, up to 16, must be hidden. "Single Camera"
                // shows only area 1.
                bool shown = area <= cells.Length;
                Assert.Equal(shown, Area(display, area).Visible);
                if (shown)
                {
                    int[] c = cells[area - 1];
                    // For "13 Camera Division", the first code "112" expects area 1 at (w, h) with
                    // a size of 2w by 2h, the centre block of the 4 by 4 grid.
                    Assert.Equal(new Rectangle(c[0] * width, c[1] * height, c[2] * width, c[2] * height), Area(display, area).Bounds);
                }
            }
            // Each layout gets its own display, and the checked one is closed before the next
            // layout.
            display.Close();
        }
    }

    [Fact]
    public void StillImagePaneShowsTheImageFromTheFilesFolder()
    {
        using (Bitmap image = new Bitmap(8, 8))
        {
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.Lime);
            }
            // The image is written into the folder that sources are resolved against, under the
            // plain file name the pane is given.
            image.Save(Path.Combine(FilesFolder, "ssm-test-still.png"));
        }
        this.Api.createDisplay(1, Config(false, "4 Camera Division", "0", "ssm-test-still.png"), "");
        Display display = LastDisplay();
        // The test polls with the default ten seconds until the pixel is within the Near tolerance
        // of lime.
        Assert.True(WaitFor(() => Near(Pixel(Area(display, 1), 100, 100), Color.Lime)));
        // Area 2 has no source in this pane, so it must be exactly black.
        Assert.Equal(Color.Black.ToArgb(), Pixel(Area(display, 2), 100, 100).ToArgb());
    }

    [Fact]
    public void VideoPanePlayerGetsTheFileAndItsLoopFlag()
    {
        // Only the looping file is created, so the second source must report that it was not
        // found.
        File.WriteAllText(Path.Combine(FilesFolder, "ssm-test-loop.avi"), "");
        // Commas separate the sources of areas 1 and 2, and "|true" sets the loop flag for area 1.
        this.Api.createDisplay(1, Config(false, "4 Camera Division", "0", "ssm-test-loop.avi|true,ssm-test-once.avi"), "");
        AxWindowsMediaPlayer loop = Area(LastDisplay(), 1).Controls.OfType<AxWindowsMediaPlayer>().Single();
        AxWindowsMediaPlayer once = Area(LastDisplay(), 2).Controls.OfType<AxWindowsMediaPlayer>().Single();
        Assert.Equal(Path.Combine(FilesFolder, "ssm-test-loop.avi"), loop.URL);
        Assert.Equal("Playing ssm-test-loop.avi (loop)", loop.Text);
        Assert.True(loop.Visible);
        Assert.Equal("File not found: " + Path.Combine(FilesFolder, "ssm-test-once.avi"), once.Text);
    }

    /// <summary>
    /// A one-second video pane, then a one-second live pane, which stops the player, and back.
    /// </summary>
    [Fact]
    public void SequenceMovesToTheNextPaneAfterItsSeconds()
    {
        File.WriteAllText(Path.Combine(FilesFolder, "ssm-test-loop.avi"), "");
        // Two panes of one second each: the looping video alone, then "4 Camera Division" with
        // sources 1 and 2.
        this.Api.createDisplay(1, Config(true, "Single Camera", "1", "ssm-test-loop.avi|true", "4 Camera Division", "1", "1,2"), "");
        Display display = LastDisplay();
        AxWindowsMediaPlayer player = Area(display, 1).Controls.OfType<AxWindowsMediaPlayer>().Single();
        // The player is taken from area 1 while the first pane shows. Each switch must happen
        // within five seconds.
        Assert.True(WaitFor(() => Area(display, 2).Visible && !player.Visible, 5));
        Assert.True(WaitFor(() => !Area(display, 2).Visible && player.Visible, 5));
    }
}
