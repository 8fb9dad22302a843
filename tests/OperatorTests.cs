/*
 * Drives the running operator form through the Interface helper. Each test opens it in a using
 * block, clicks buttons, then waits on or asserts label texts, enabled states, registry values,
 * log text and files under Interface.Folder. The helpers at the top turn label texts into counts
 * and button states. Cycle runs one full exposure of the Insert data test pattern, which the
 * calibration and save tests build on. Tests that write gain files delete them in finally blocks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DALSA.SaperaLT.SapClassGui;
using Xunit;

// The operator screen's own controls
public class OperatorTests
{
    /// <summary>
    /// Bytes in one frame at two bytes a pixel, matching the 16-bit reads made with
    /// BitConverter.ToUInt16 below.
    /// </summary>
    const int FrameBytes = Interface.Width * Interface.Height * 2;

    /// <summary>
    /// Parses the first space-separated word of a label, so "2 rcv" gives 2. Text that is not a
    /// number gives -1, which keeps WaitFor conditions such as &gt;= 3 false until the label shows
    /// a count.
    /// </summary>
    static int Count(Interface app, string label) => int.TryParse(app.Text(label).Split(' ')[0], out int count) ? count : -1;

    static int Received(Interface app) => Count(app, "labelReceived");

    static bool Enabled(Interface app, string button) => app.On(() => app.Control<Button>(button).Enabled);

    // An exposure of the test pattern from the Insert data box, until its cycle closes
    static void Cycle(Interface app)
    {
        // Both the Grab click and checking Insert data are handed to Expose.
        app.Expose(() => app.Click("button_Grab"), () => app.On(() => app.Control<CheckBox>("checkBox_InsertData").Checked = true));
        Interface.WaitFor(() => Count(app, "labelAcquired") >= 3);
        // Unchecking Insert data lets the cycle end; callers continue only once the X-ray panel is
        // lime and Grab is enabled again.
        app.On(() => app.Control<CheckBox>("checkBox_InsertData").Checked = false);
        Interface.WaitFor(() => app.On(() => app.Control<Panel>("PanelXRay").BackColor) == Color.Lime && Enabled(app, "button_Grab"), what: "the cycle to close");
    }

    [Fact]
    public void Snap_takes_one_frame_and_the_wait_dialog_closes_by_itself()
    {
        using (Interface app = new Interface())
        {
            app.Click("button_Snap");
            // The wait is for the exact text, so a count other than 2 keeps it waiting.
            Interface.WaitFor(() => app.Text("labelReceived") == "2 rcv");
            Assert.True(Enabled(app, "button_Grab"));
        }
    }

    [Fact]
    public void Grab_streams_frames_until_Freeze()
    {
        using (Interface app = new Interface())
        {
            app.Click("button_Grab");
            Interface.WaitFor(() => Received(app) > 10);
            Assert.False(Enabled(app, "button_Grab"));
            Assert.False(Enabled(app, "button_SetMode_0"));
            Assert.True(Enabled(app, "button_Freeze"));
            Assert.EndsWith(" fps", app.Text("label_FrameRate"));
            Assert.StartsWith("Acq Frames :", app.On(() => app.Control<ToolStrip>("toolStrip_main").Items["StatusLabelInfo"].Text));

            app.Click("button_Freeze");
            Assert.True(Enabled(app, "button_Grab"));
            Assert.False(Enabled(app, "button_Freeze"));
            // The first pause lets frames already in flight reach the label; the count must then
            // stay the same over the next half second.
            Thread.Sleep(200);
            int frozen = Received(app);
            Thread.Sleep(500);
            Assert.Equal(frozen, Received(app));
        }
    }

    [Fact]
    public void Mode_buttons_reconnect_the_camera_with_the_default_frame_count()
    {
        using (Interface app = new Interface())
        {
            var modes = new[]
            {
                new { Button = "button_SetMode_0", Frames = 150, Size = "320 x 256" },
                new { Button = "button_SetMode_1", Frames = 150, Size = "320 x 256" },
                new { Button = "button_SetMode_3", Frames = 550, Size = "480 x 384" },
                new { Button = "button_SetMode_2", Frames = 550, Size = "480 x 384" },
            };
            foreach (var mode in modes)
            {
                // Clearing the label first makes the assert check the text written by this click,
                // not text left from the previous mode.
                app.On(() => app.Control<Label>("labelFrames").Text = "");
                app.Click(mode.Button);
                Assert.Equal("Frames: " + mode.Frames, app.Text("labelFrames"));
                Assert.Equal("Image: " + mode.Size, app.Text("labelFrameSize"));
            }
            // These flags are read after the last click, which is mode 2.
            Assert.True((bool)app.Field("m_bExternalTrigger"));
            Assert.False((bool)app.Field("m_bIs3DExam"));
        }
    }

    [Fact]
    public void Insert_data_is_detected_as_X_ray_and_frames_are_counted()
    {
        using (Interface app = new Interface())
        {
            app.Expose(() => app.Click("button_Grab"), () => app.On(() => app.Control<CheckBox>("checkBox_InsertData").Checked = true));
            Interface.WaitFor(() => Count(app, "labelAcquired") >= 3);
            // Substring(5) skips the label's five-character prefix. The average must exceed the
            // dark level by more than 256.
            Assert.True(int.Parse(app.Text("labelImageAverage").Substring(5)) > Interface.Dark + 256);
        }
    }

    [Fact]
    public void D_Calib_Create_averages_the_dark_frames_into_DarkBuffer()
    {
        string dark = Interface.Folder + "DarkCalib/DarkBuffer.bin";
        using (Interface app = new Interface())
        {
            app.Grab(() => app.Click("button_Grab"));
            Interface.WaitFor(() => File.Exists(dark));
            app.Click("button_Freeze");
            // Deleting the file written while grabbing makes the read below see only what
            // DarkGenerate writes.
            File.Delete(dark);

            app.Click("button_DarkGenerate");
            byte[] bytes = File.ReadAllBytes(dark);
            Assert.Equal(FrameBytes, bytes.Length);
            // Every 16-bit pixel of the result must equal Interface.Dark.
            Assert.All(Enumerable.Range(0, bytes.Length / 2), i => Assert.Equal(Interface.Dark, BitConverter.ToUInt16(bytes, 2 * i)));
        }
    }

    [Fact]
    public void Calibrate_frames_subtracts_the_dark_frame_and_applies_the_float_gain()
    {
        string gain = Interface.Folder + "GainCalib/GainCalib_3D_41023.bin";
        using (Interface app = new Interface())
        {
            Cycle(app);
            // A gain of 2.0f for every pixel: FrameBytes / 2 pixels, four bytes each.
            File.WriteAllBytes(gain, Enumerable.Repeat(BitConverter.GetBytes(2.0f), FrameBytes / 2).SelectMany(b => b).ToArray());
            try
            {
                app.Click("button_DarkCalibration");
                // Each expected value is (raw - Dark) * 2, with a raw value of 250 at Pixel(0, 7,
                // 10) and 4095 at Pixel(0, 7, 90).
                Assert.Equal(2 * (250 - Interface.Dark), app.Pixel(0, 7, 10));
                Assert.Equal(2 * (4095 - Interface.Dark), app.Pixel(0, 7, 90));
            }
            finally
            {
                File.Delete(gain);
            }
        }
    }

    [Fact]
    public void Save_buffer_calibrates_once_then_writes_the_buffer_and_the_frame_files()
    {
        // FGainCalib: 1000 on even columns, 2000 on odd ones; the frames are multiplied by
        // 1750 (half-way from the mean to the peak) over the gain
        string gain = Interface.Folder + "GainCalib/FGainCalib_3D_41023.bin";
        // Pixel index i gets 1000 when it is even and 2000 when it is odd.
        File.WriteAllBytes(gain, Enumerable.Range(0, FrameBytes / 2).SelectMany(i => BitConverter.GetBytes((ushort)(i % 2 == 0 ? 1000 : 2000))).ToArray());
        try
        {
            using (Interface app = new Interface())
            {
                Cycle(app);
                int frames = (int)app.Field("m_LastAcquiredFrame");
                app.Click("button_SaveBuffer");

                byte[] buffer = File.ReadAllBytes(Interface.Folder + "Images/Buffer/AcquiredBuffer_1.bin");
                Assert.Equal(frames * FrameBytes, buffer.Length);
                // Index 10 * Width + 6 is even, so its gain is 1000, and the expected value is
                // (250 - Dark) / 1000 * 1750, truncated to ushort.
                Assert.Equal((ushort)((250 - Interface.Dark) / 1000f * 1750f), BitConverter.ToUInt16(buffer, 2 * (10 * Interface.Width + 6)));
                // There is one Image_*.bin per acquired frame, and Image_0000.bin must equal the
                // first frame of the buffer.
                Assert.Equal(frames, Directory.GetFiles(Interface.Folder + "Images/Frames", "Image_*.bin").Length);
                Assert.Equal(buffer.Take(FrameBytes), File.ReadAllBytes(Interface.Folder + "Images/Frames/Image_0000.bin"));
            }
        }
        finally
        {
            File.Delete(gain);
        }
    }

    [Fact]
    public void Gain_shows_the_device_ID_and_writes_it_to_the_registry()
    {
        using (Interface app = new Interface())
        {
            // Removing SensorSN first means the value read below must come from this click.
            Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\DIGITAL imaging\\TRIDENT_xView", true).DeleteValue("SensorSN");
            // The click opens a message box, so it goes through Start, and CloseMessageBox reads
            // the box's text.
            app.Start(() => app.Control<Button>("button3").PerformClick());
            Assert.Equal("Device ID: 41023", app.CloseMessageBox());
            Assert.Equal("41023", Interface.Registry("SensorSN"));
        }
    }

    [Fact]
    public void Message_and_Build3D_reach_the_reconstruction_engine()
    {
        using (Interface app = new Interface())
        {
            app.Start(() => app.Control<Button>("button1").PerformClick());
            Assert.Equal("Pippo", app.CloseMessageBox());

            // An empty Parameters.ini is written so the file exists before Build3D runs. Two boxes
            // follow: the path first, then the result.
            File.WriteAllText(Interface.Folder + "3DOptions/Parameters.ini", "");
            app.Start(() => app.Control<Button>("button2").PerformClick());
            Assert.EndsWith("3DOptions\\Parameters.ini", app.CloseMessageBox());
            Assert.Equal("Result: 0", app.CloseMessageBox());
        }
    }

    [Fact]
    public void Start_Thread_counts_the_seconds()
    {
        using (Interface app = new Interface())
        {
            app.Click("button_Thread");
            Interface.WaitFor(() => app.Text("label_seconds") == "2 seconds");
            // The bar may sit one step either side of the two seconds shown.
            Assert.InRange(app.On(() => app.Control<ProgressBar>("progressBar1").Value), 1, 3);
        }
    }

    [Fact]
    public void The_about_item_of_the_system_menu_opens_the_AboutBox()
    {
        using (Interface app = new Interface())
        {
            // The about item is on the form's ContextMenu and is found by its text.
            app.On(() => app.Form.ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == "About this...").PerformClick());
            Form about = app.Dialog(f => f is AboutBox && f.Visible);
            // Clicking the AcceptButton must hide the dialog.
            app.On(() => ((Button)about.AcceptButton).PerformClick());
            Interface.WaitFor(() => app.On(() => !about.Visible));
        }
    }

    [Fact]
    public void Double_click_on_the_command_panel_shows_the_log()
    {
        using (Interface app = new Interface())
        {
            Panel panel = app.Control<Panel>("panel_Commands");
            TextBox log = app.Control<TextBox>("tbLOG");
            // At start the command panel lies beyond the client width.
            Assert.True(app.On(() => app.Form.ClientSize.Width < panel.Left));
            // OnDoubleClick is protected, so it is invoked through reflection to raise the panel's
            // DoubleClick.
            app.On(() => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { EventArgs.Empty }));
            // Mono scales the widths set in code with the form's font, give or take a pixel
            Assert.True(app.On(() => app.Form.ClientSize.Width >= log.Right - 2));
        }
    }

    [Fact]
    public void Exit_ends_the_program_and_closes_the_log()
    {
        using (Interface app = new Interface())
        {
            Interface.WaitFor(() => app.Text("labelTemperature") == "36.5");
            app.Start(() => app.Control<Button>("button_Exit").PerformClick());
            Interface.WaitFor(() => app.Ended);
            // The log must end with the closing message and a separator line of equals signs.
            Assert.EndsWith("Log activity done" + Environment.NewLine + "===================================================================" + Environment.NewLine, Interface.Log());
        }
    }
}
