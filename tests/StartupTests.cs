/*
 * Checks start-up with and without a camera configuration. The first test removes the Images
 * folder, then expects start-up to recreate Images/Frames and Images/Buffer, show and store the
 * serial number, set GrabStatus to 0 and log the start. The second expects the program to end by
 * itself with GrabStatus set to 1.
 */
using System.IO;
using Xunit;

public class StartupTests
{
    [Fact]
    public void Startup_connects_the_camera_of_mode_0()
    {
        // as on a new machine, where the images folders were never made
        if (Directory.Exists(Interface.Folder + "Images"))
            Directory.Delete(Interface.Folder + "Images", true);
        using (Interface app = new Interface())
        {
            Assert.True(Directory.Exists(Interface.Folder + "Images/Frames") && Directory.Exists(Interface.Folder + "Images/Buffer"));
            Assert.Equal("SN: " + Interface.SerialNumber, app.Text("labelSensorSN"));
            Assert.Equal(Interface.SerialNumber.ToString(), Interface.Registry("SensorSN"));
            Assert.Equal("0", Interface.Registry("GrabStatus"));
            Assert.Contains("Application start", Interface.Log());
            Assert.Contains("3DModeF.ccf", Interface.Log());
        }
    }

    [Fact]
    public void Startup_without_the_configuration_sets_GrabStatus_1_and_exits()
    {
        using (Interface app = new Interface(withCamera: false))
        {
            Interface.WaitFor(() => app.Ended);
            Assert.Equal("1", Interface.Registry("GrabStatus"));
        }
    }
}
