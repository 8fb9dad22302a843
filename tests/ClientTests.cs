/*
 * Drives the real main form through window messages that the Interface harness posts, and checks
 * the replies its Client form collects. Commands are numbered in the 1100s to 1400s, and replies
 * from 1202 to 1206. Each test makes its own Interface, whose Dispose ends the UI thread. Status
 * replies (1206) carry state bits in wParam and the frame count in the upper half of lParam.
 * Several tests also read the form's private fields, its newest log file, the frame store or files
 * under Interface.Folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The client application's commands, as window messages
public class ClientTests
{
    /// <summary>
    /// Bits of the status wParam as the tests read them; the mask 3 covers Grabbing and NotGrabbing
    /// together, and the 8 in the connect test is a further bit these tests leave unnamed.
    /// </summary>
    const int Grabbing = 1, NotGrabbing = 2, SettingMode = 4, Is3D = 16, ExternalTrigger = 32, XRay = 512;
    /// <summary>
    /// One frame of 320 x 256 two-byte pixels: 163840 bytes.
    /// </summary>
    const int FrameBytes = Interface.Width * Interface.Height * 2;

    // A cycle of 10 frames of the test pattern, commanded by the client
    static void CountedCycle(Interface app)
    {
        app.Connect();
        app.Post(1417, 10, 0);
        app.Expose(() => app.Post(1307), () => app.Post(1310, 1));
        app.Expect(1204);
    }

    [Fact]
    public void Connect_brings_the_serial_then_status_and_temperature_until_disconnect()
    {
        using (Interface app = new Interface())
        {
            app.Connect();
            // The first reply after 1124 carries the serial number in lParam.
            Assert.Equal(new[] { 1202, 0, Interface.SerialNumber }, app.Expect(1202));
            int[] status = app.Expect(1206);
            // Just after connecting the camera is idle and in 3D mode; lParam 150 << 16 means 150
            // frames with zero in the low half.
            Assert.Equal(NotGrabbing | 8 | Is3D, status[1]);
            Assert.Equal(150 << 16, status[2]);
            // A 1203 with wParam 36 is awaited as the temperature report; only wParam is checked.
            app.Expect(1203, m => m[1] == 36);

            app.Forget();
            Thread.Sleep(1000);
            // Status keeps arriving while connected; the range 3 to 5 in one second leaves room
            // for timing jitter.
            Assert.InRange(app.Received().Count(m => m[0] == 1206), 3, 5);

            // 1125 disconnects; the 300 ms pause lets messages already in flight arrive before
            // Forget, so the next 600 ms must bring none.
            app.Post(1125);
            Thread.Sleep(300);
            app.Forget();
            Thread.Sleep(600);
            Assert.Empty(app.Received());
        }
    }

    [Fact]
    public void Interface_modes_hide_show_and_move_the_window()
    {
        using (Interface app = new Interface())
        {
            Form form = app.Form;
            // 1127 hides the window, 1128 shows it framed on light grey with the toolbar, 1129
            // shows it borderless on black, and 1130 moves it to left wParam, top lParam; form
            // properties are read through On, on the UI thread.
            app.Post(1127);
            Interface.WaitFor(() => !app.On(() => form.Visible));
            app.Post(1128);
            Interface.WaitFor(() => app.On(() => form.Visible && form.FormBorderStyle == FormBorderStyle.FixedDialog && form.BackColor == Color.LightGray));
            Assert.True(app.On(() => app.Control<ToolStrip>("toolStrip_main").Visible));
            app.Post(1129);
            Interface.WaitFor(() => app.On(() => form.Visible && form.FormBorderStyle == FormBorderStyle.None && form.BackColor == Color.Black));
            app.Post(1130, 100, 50);
            Interface.WaitFor(() => app.On(() => form.Left == 100 && form.Top == 50));
        }
    }

    [Fact]
    public void Mode_selection_reconnects_the_camera_and_sizes_the_frame_store()
    {
        using (Interface app = new Interface())
        {
            app.Connect();
            // Each camera-mode command with the frame count, image width and status bits it must
            // give; because SettingMode is in the mask and never in Bits, a status sent while the
            // mode is still being set does not match.
            var modes = new[]
            {
                new { Msg = 1207, Frames = 100, Width = 320, Bits = Is3D },
                new { Msg = 1208, Frames = 100, Width = 320, Bits = Is3D | ExternalTrigger },
                new { Msg = 1209, Frames = 200, Width = 480, Bits = 0 },
                new { Msg = 1210, Frames = 200, Width = 480, Bits = ExternalTrigger },
                new { Msg = 1211, Frames = 100, Width = 480, Bits = Is3D },
            };
            foreach (var mode in modes)
            {
                app.Post(mode.Msg);
                // Status clears earlier replies before waiting, so a status left over from the
                // previous mode cannot pass.
                int[] status = app.Status(bits => (bits & (Is3D | ExternalTrigger | SettingMode)) == mode.Bits);
                Assert.Equal(mode.Frames, status[2] >> 16);
                Assert.Equal("Frames: " + mode.Frames, app.Text("labelFrames"));
                Assert.StartsWith("Image: " + mode.Width + " x ", app.Text("labelFrameSize"));
            }
        }
    }

    [Fact]
    public void Exam_selection_sets_frames_exam_folder_and_wait_option()
    {
        using (Interface app = new Interface())
        {
            app.Connect();
            // 1417 sets 20 frames in wParam; its lParam 3 comes back in the low half of the status
            // lParam, so (20 << 16) + 3 = 1310723 is awaited.
            app.Post(1417, 20, 3);
            app.Expect(1206, m => m[2] == (20 << 16) + 3);
            Assert.Equal("Frames: 20", app.Text("labelFrames"));

            // Deleting the frames folder first means only 1227 can make it exist again.
            Directory.Delete(Interface.Folder + "Images/Frames", true);
            app.Post(1227, 1);
            Interface.WaitFor(() => Directory.Exists(Interface.Folder + "Images/Frames"));

            // 1418 with 0 shows yes in labelCloseBefore, and with 1 shows no.
            app.Post(1418, 0);
            Interface.WaitFor(() => app.Text("labelCloseBefore") == "yes");
            app.Post(1418, 1);
            Interface.WaitFor(() => app.Text("labelCloseBefore") == "no");
        }
    }

    [Fact]
    public void Start_freeze_and_stop_acquisition_then_save_with_no_exposure()
    {
        using (Interface app = new Interface())
        {
            app.Connect();
            // 1307 starts grabbing, and 1309 and 1308 each stop it; (bits & 3) == Grabbing also
            // requires NotGrabbing to be clear.
            app.Post(1307);
            app.Status(bits => (bits & 3) == Grabbing);
            app.Post(1309);
            app.Status(bits => (bits & 3) == NotGrabbing);
            app.Post(1307);
            app.Status(bits => (bits & 3) == Grabbing);
            app.Post(1308);
            app.Status(bits => (bits & 3) == NotGrabbing);

            // no frame was stored: the buffer is empty
            app.Post(1357);
            // Completion is taken from the newest log file, since no reply message is awaited
            // here.
            Interface.WaitFor(() => Interface.Log().Contains("SaveBufferToDisk - Save Done"));
            Assert.Equal(0, new FileInfo(Interface.Folder + "Images/Buffer/AcquiredBuffer_1.bin").Length);
        }
    }

    [Fact]
    public void A_cycle_ends_when_the_expected_frames_are_stored()
    {
        // The dark frame is deleted first, so its later size proves that the cycle wrote a new one
        // of exactly one frame.
        File.Delete(Interface.Folder + "DarkCalib/DarkBuffer.bin");
        using (Interface app = new Interface())
        {
            app.Connect();
            app.Post(1417, 10, 0);
            app.Expose(() => app.Post(1307), () => app.Post(1310, 1));
            // wParam 10 is the count of stored frames, and lParam 2 marks this way of ending; the
            // 3D and forced tests expect 1 there.
            Assert.Equal(new[] { 1204, 10, 2 }, app.Expect(1204));
            // A 1205 and a status with the XRay bit must also have been sent during the cycle.
            Assert.Contains(app.Received(), m => m[0] == 1205);
            Assert.Contains(app.Received(), m => m[0] == 1206 && (m[1] & XRay) != 0);
            Assert.Equal(FrameBytes, new FileInfo(Interface.Folder + "DarkCalib/DarkBuffer.bin").Length);
        }
    }

    [Fact]
    public void A_3D_cycle_ends_when_the_grey_level_falls_back()
    {
        using (Interface app = new Interface())
        {
            app.Connect();
            // With 200 frames requested, 1310 with 0 stops the pattern, so the cycle has to end
            // early on the drop in grey level: between 1 and 199 frames, with lParam 1.
            app.Post(1417, 200, 0);
            app.Expose(() => app.Post(1307), () => app.Post(1310, 1));
            app.Post(1310, 0);
            int[] finished = app.Expect(1204);
            Assert.Equal(1, finished[2]);
            Assert.InRange(finished[1], 1, 199);
        }
    }

    [Fact]
    public void A_forced_cycle_ends_when_frames_stop_coming()
    {
        using (Interface app = new Interface())
        {
            app.Connect();
            app.Post(1417, 200, 0);
            // 1311 starts the pattern in forced mode; 1308 then freezes the transfer, and the lack
            // of new frames must end the cycle with lParam 1.
            app.Expose(() => app.Post(1307), () => app.Post(1311, 1));
            app.Post(1308);
            Assert.Equal(1, app.Expect(1204)[2]);
        }
    }

    [Fact]
    public void Align_mode_opens_in_3D_trigger_or_2D_free_with_500_frames_and_closes()
    {
        using (Interface app = new Interface())
        {
            app.Connect();
            // 1221 with 0 opens align mode in 3D with external trigger and 1221 with 1 opens it in
            // 2D free run, both grabbing 500 frames; m_bIsAlignMode is read by reflection. 1222
            // closes the mode, and grabbing goes on.
            app.Post(1221, 0);
            Assert.Equal(500, app.Status(bits => (bits & (Grabbing | Is3D | ExternalTrigger)) == (Grabbing | Is3D | ExternalTrigger))[2] >> 16);
            Assert.True((bool)app.Field("m_bIsAlignMode"));
            app.Post(1221, 1);
            Assert.Equal(500, app.Status(bits => (bits & (Grabbing | Is3D | ExternalTrigger)) == Grabbing)[2] >> 16);
            app.Post(1222);
            Interface.WaitFor(() => !(bool)app.Field("m_bIsAlignMode"));
            app.Status(bits => (bits & 3) == Grabbing);
        }
    }

    [Fact]
    public void Saving_writes_the_single_buffer_and_one_file_a_frame()
    {
        using (Interface app = new Interface())
        {
            CountedCycle(app);
            // 1357 saves the whole buffer in one file and 1359 writes one file per frame, each
            // logging when done: 10 frames give 10 x 163840 = 1638400 bytes and files
            // Image_0000.bin to Image_0009.bin.
            app.Post(1357);
            app.Post(1359);
            Interface.WaitFor(() => Interface.Log().Contains("SaveBufferToDisk - Save Done") && Interface.Log().Contains("SaveSingleFilesToDisk - Done"));

            Assert.Equal(10 * FrameBytes, new FileInfo(Interface.Folder + "Images/Buffer/AcquiredBuffer_1.bin").Length);
            string[] frames = Directory.GetFiles(Interface.Folder + "Images/Frames").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(Enumerable.Range(0, 10).Select(i => $"Image_{i:0000}.bin"), frames);
        }
    }

    [Fact]
    public void Calibration_subtracts_the_dark_frame_and_goes_on_without_a_defect_map()
    {
        // Without a defect map, 1358 must still subtract the dark frame; the log line ending in
        // -17 is awaited as the end of the step.
        File.Delete(Interface.Folder + "Sensor/PixelMap_41023.dat");
        using (Interface app = new Interface())
        {
            CountedCycle(app);
            app.Post(1358);
            Interface.WaitFor(() => Interface.Log().Contains("Cannot apply 3D calibration: -17"));

            // the 3D test pattern: 25 a row, rows 81 to 99 at 4095
            Assert.Equal(0, app.Pixel(0, 7, 2));
            // Row 10 holds 25 x 10 = 250, so 250 - 100 = 150; in frame 9, row 90 is 4095, giving
            // 3995.
            Assert.Equal(250 - Interface.Dark, app.Pixel(0, 7, 10));
            Assert.Equal(4095 - Interface.Dark, app.Pixel(9, 300, 90));
        }
    }

    [Fact]
    public void Defect_correction_replaces_the_mapped_pixels_and_turns_the_panel_green()
    {
        // The map marks one defect at column 50, row 40; the panel must be red before correction
        // and lime after 1361.
        File.WriteAllLines(Interface.Folder + "Sensor/PixelMap_41023.dat", Defects.Map(Interface.Width, Interface.Height, (50, 40)));
        try
        {
            using (Interface app = new Interface())
            {
                CountedCycle(app);
                Assert.Equal(Color.Red, app.On(() => app.Control<Panel>("paneldefects").BackColor));
                unsafe
                {
                    // Written from the test thread straight into the unmanaged frame store: frame
                    // 0, row 40, column 50.
                    app.FrameStore[40 * Interface.Width + 50] = 4000;
                }
                app.Post(1361);
                Interface.WaitFor(() => app.On(() => app.Control<Panel>("paneldefects").BackColor) == Color.Lime);
                // After correction the pixel holds 25 x 40 = 1000, its row's pattern value, and no
                // longer 4000.
                Assert.Equal(25 * 40, app.Pixel(0, 50, 40));
            }
        }
        finally
        {
            File.Delete(Interface.Folder + "Sensor/PixelMap_41023.dat");
        }
    }

    [Fact]
    public void Delete_temp_files_empties_the_temporary_folders()
    {
        // The test creates GainCalib/Slices and removes it in finally; the assertion checks only
        // the five listed folders.
        Directory.CreateDirectory(Interface.Folder + "GainCalib/Slices");
        try
        {
            using (Interface app = new Interface())
            {
                string[] folders = { "Images/Frames", "Images/Buffer", "DarkCalib", "3DOptions", "3DOptions/Images" };
                foreach (string folder in folders)
                    File.WriteAllText(Interface.Folder + folder + "/old.bin", "x");
                // 1360 must empty all five folders of the old.bin written into each.
                app.Post(1360);
                Interface.WaitFor(() => folders.All(f => Directory.GetFiles(Interface.Folder + f).Length == 0));
            }
        }
        finally
        {
            Directory.Delete(Interface.Folder + "GainCalib/Slices");
        }
    }

    [Fact]
    public void Close_app_ends_the_program_and_closes_the_log()
    {
        using (Interface app = new Interface())
        {
            // 1122 ends the form's message loop, so Ended, a zero-wait Join on the UI thread,
            // turns true; the log must then hold its closing line.
            app.Post(1122);
            Interface.WaitFor(() => app.Ended);
            Assert.Contains("Log activity done", Interface.Log());
        }
    }
}

public static class Defects
{
    // A defect map in the text format that DefectCorrection reads: Line_Count before Sensor_Pixel_Width,
    // then one record a defect: name, column, row, sensor column, sensor row
    public static string[] Map(int width, int height, params (int X, int Y)[] defects)
    {
        // The Line_Count and Sensor_Pixel_Width labels are padded to 27 characters before their
        // number, so 256 follows the first and 320 the second.
        string[] header =
        {
            "File_Serial,   ", "Camera_Serial, 41023", "", "",
            "Line_Count,".PadRight(27) + height, "Sensor_Pixel_Width,".PadRight(27) + width,
            "", "Laser_File,", "Blemish_File,", "Blemish_Type,Radiant", "", "row_Col_List_Start,"
        };
        // Every coordinate is zero-padded to six digits: (50, 40) gives
        // 2500001,000050,000040,000050,000040.
        return header.Concat(defects.Select(d => $"2500001,{d.X:000000},{d.Y:000000},{d.X:000000},{d.Y:000000}")).ToArray();
    }
}
