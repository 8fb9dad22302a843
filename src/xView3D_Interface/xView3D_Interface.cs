/*
 * Drives a Sapera LT sensor from a Windows Forms dialog. It builds an acquisition device, a
 * two-buffer transfer with a trash buffer, and a view from a CCF file chosen by mode, then handles
 * every end-of-frame event on the UI thread. Each frame's sampled gray level is compared with a
 * reference to detect X-ray onset and end. Frames taken during exposure are copied into a native
 * block sized by PrepareBuffers, and the grab is frozen when the expected count is reached or the
 * level falls back. A client window drives everything through messages handled in WndProc and gets
 * status words, frame counts, temperature and cycle-finished notices back. The first frames of
 * each grab are averaged into a dark reference; dark subtraction, gain scaling and defect
 * correction are then applied in place before frames are written to disk, with settings and status
 * kept in a registry subkey under HKEY_CURRENT_USER.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using DALSA.SaperaLT.SapClassBasic;
using DALSA.SaperaLT.SapClassGui;

using Utility.ModifyRegistry;

namespace xView3D_Interface
{
    // Sensor acquisition dialog
    public class xView3DDlg : System.Windows.Forms.Form
    {
        // X-ray detection thresholds
        private const ushort m_XrayGAP_2D = 256;
        /// <summary>
        /// CreateNewObjects copies this into m_XrayGAP for the 3D modes 0, 1 and 4. ShowFrameNumber
        /// treats a rise of at least this much over the reference as X-ray onset, and
        /// VerifyAcquisitionCycleFinished treats a gap smaller than this as a return to the
        /// reference.
        /// </summary>
        private const ushort m_XrayGAP_3D = 256;
        private const long iMaxWaitForXRayFrame = 1000000L;

        /// <summary>
        /// Registry gain values are divided by this factor and truncated to give the value
        /// StartGrab writes to the device's Gain feature. For example, a stored Gain3D of 10
        /// becomes (int)(10 / 0.0359) = 278.
        /// </summary>
        public const float m_rGainConversion = 0.0359f;

        // Messages exchanged with the client application
        private const int WM_DeltaApp = 83;
        /// <summary>
        /// From here through WM_ExamWaitAllFrames, the identifiers are compared with msg.Msg in
        /// WndProc when the client sends them; unlisted values go straight to default handling.
        /// </summary>
        private const int WM_CloseApp = 1122;
        private const int WM_Connect = 1124;
        private const int WM_Disconnect = 1125;
        private const int WM_HideInterface = 1127;
        private const int WM_ShowFullInterface = 1128;
        private const int WM_ShowAcqInterface = 1129;
        private const int WM_SetFormPosition = 1130;
        private const int WM_SelectMode_0 = 1207;
        private const int WM_SelectMode_1 = 1208;
        private const int WM_SelectMode_2 = 1209;
        private const int WM_SelectMode_3 = 1210;
        private const int WM_SelectMode_4 = 1211;
        private const int WM_SelectMode_ALIGN_Open = 1221;
        private const int WM_SelectMode_ALIGN_Close = 1222;
        private const int WM_SelectMode_ExamPhase = 1227;
        private const int WM_StartAcq = 1307;
        private const int WM_StopAcq = 1308;
        private const int WM_FreezeAcq = 1309;
        private const int WM_SetDataInjection = 1310;
        private const int WM_StartDarkAcquisition = 1311;
        private const int WM_SaveAllFramesToSingleBuffer = 1357;
        private const int WM_CalibrateAllFrames = 1358;
        private const int WM_SaveAllFrameToManyFiles = 1359;
        private const int WM_DeleteTempFiles = 1360;
        private const int WM_DefectCorrection = 1361;
        private const int WM_ExamSelect = 1417;
        private const int WM_ExamWaitAllFrames = 1418;
        /// <summary>
        /// From here down, the identifiers are sent or posted to the client window whose handle
        /// arrived in WParam of WM_Connect.
        /// </summary>
        private const int WM_CurrentGrabberSN = 1202;
        private const int WM_CurrentGrabberTemp = 1203;
        private const int WM_AcqCycleFinished = 1204;
        private const int WM_CurrentGrabbedFrame = 1205;
        private const int WM_MachineStatus = 1206;

        /// <summary>
        /// Every registry read and write in this class uses this subkey of HKEY_CURRENT_USER:
        /// GrabStatus, the Timing and Gain values, and SensorSN.
        /// </summary>
        private const string m_RegistryKey = "SOFTWARE\\DIGITAL imaging\\TRIDENT_xView";

        /// <summary>
        /// Values written to GrabStatus. OK is written at construction, NoSensor when startup finds
        /// no server, and GenericError when a mode change or buffer allocation fails just before
        /// exit.
        /// </summary>
        private const int m_Status_OK = 0;
        private const int m_Status_NoSensor = 1;
        private const int m_Status_GenericError = 2;

        /// <summary>
        /// Default expected frame counts that GetDefFrameCount returns for modes 0 to 3; any other
        /// mode gets 100.
        /// </summary>
        private const ushort m_NumFramesMode_0 = 150;
        private const ushort m_NumFramesMode_1 = 150;
        private const ushort m_NumFramesMode_2 = 550;
        private const ushort m_NumFramesMode_3 = 550;
        /// <summary>
        /// Starting value of m_2DFrameRate. While the two are equal, Dalsa_GainCalibrationExecute
        /// looks for the 2D gain file without a frame-rate suffix.
        /// </summary>
        private const ushort m_2DDefFrameRate = 100;
        /// <summary>
        /// Number of frames after the ignored ones that CalcImageAverage copies into
        /// m_CalibrationFullBlock as dark frames. PrepareBuffers sizes that block as this many
        /// frames plus slack.
        /// </summary>
        private const int m_DarkFrameToAcquire = 3;
        /// <summary>
        /// Command id of the About item appended to the system menu; WndProc matches it against
        /// WParam of WM_SYSCOMMAND.
        /// </summary>
        private const int m_AboutID = 256;

        /// <summary>
        /// Incremented once per second by the background Thread_Clock loop and shown in
        /// label_seconds and progressBar1.
        /// </summary>
        public int clock_seconds;
        /// <summary>
        /// Applies the pixel-map correction in place on MemoryFullBlock. It is called from
        /// WM_DefectCorrection and RunFullCalibration with the serial-number-specific .dat file.
        /// </summary>
        public Utility.DefectCorrection.DefectCorrection m_wDefCorr;

        private DALSA.SaperaLT.SapClassGui.ImageBox m_ImageBox;
        private SapAcqDevice m_AcqDevice;
        /// <summary>
        /// Sapera buffer ring. Index marks the buffer the transfer just filled, which
        /// CalcImageAverage and SaveCurrentBuffer read from.
        /// </summary>
        private SapBuffer m_Buffers;
        private SapAcqDeviceToBuf m_Xfer;
        private SapView m_View;
        /// <summary>
        /// Set only by CreateNewObjects(int). CreateNewObjects(BufferDlg) reuses it, so that
        /// overload needs an earlier successful mode selection.
        /// </summary>
        private SapLocation m_ServerLocation;

        /// <summary>
        /// Filled from the DeviceID feature at startup. It forms the gain-file and pixel-map file
        /// names and is sent to the client as an integer after WM_Connect.
        /// </summary>
        private string m_sSensorSerialNumber;
        private bool m_bServerAvailable;
        private bool m_bIs3DExam;
        private bool m_bExternalTrigger;
        private string m_ConfigFileName;
        /// <summary>
        /// True while SelectAcqMode rebuilds the device; the client sees it as bit 2 of the status
        /// word.
        /// </summary>
        private bool m_bSettingSensorMode;

        /// <summary>
        /// Becomes true when the first frame after the ignored ones fixes the reference level;
        /// StartGrab clears it.
        /// </summary>
        private bool m_bIsAverage;
        /// <summary>
        /// Reference gray level. A rise of m_XrayGAP above it marks onset, and a return to within
        /// m_XrayGAP of it counts toward closing the cycle.
        /// </summary>
        private ushort m_ImgAverage;
        /// <summary>
        /// Reference saved before the latest capture. VerifyAcquisitionCycleFinished restores it on
        /// each frame counted toward closing.
        /// </summary>
        private ushort m_ImgAverage_Prev;
        /// <summary>
        /// Counts frames that came back near the reference after exposure. It is not reset between
        /// them, so they need not be consecutive; StartGrab clears it.
        /// </summary>
        private ushort m_ImgAveEndCount;
        /// <summary>
        /// Millisecond timestamp of the last frame handled while X-ray was on. timerChkFrames
        /// forces a close when it is more than 500 ms old.
        /// </summary>
        private long m_iTimeLastXRay;
        /// <summary>
        /// True from detected onset until the cycle closes. While it is set, every frame goes
        /// through counting and storing.
        /// </summary>
        private bool m_bXRayOn;
        /// <summary>
        /// Set through WM_StartDarkAcquisition. It lifts every frame's average two gaps above the
        /// reference, so onset fires without any exposure.
        /// </summary>
        private bool m_bForceAcquisition;
        /// <summary>
        /// Once set, no new onset is detected until StartGrab clears it at the next grab.
        /// </summary>
        private bool m_bXRayFinished;
        private long m_TimeAcquisitionFinished;
        /// <summary>
        /// Display scale for the SapView: 0.5 for modes 0 and 1, and 0.25 for modes 2, 3 and 4.
        /// </summary>
        private float rImageZoom;
        /// <summary>
        /// When true, CalcImageAverage overwrites the live buffer with a test pattern before
        /// measuring it. SendAcquisitionFinished turns it off.
        /// </summary>
        private bool bInsertDummyData;
        /// <summary>
        /// Holds -1 until the first frame of a grab; after that it is the millisecond start of the
        /// window UpdateFrameRate divides by.
        /// </summary>
        private long iFirstAcqFrameTime;
        /// <summary>
        /// Frames received in this grab, computed as the callback event count times the number of
        /// buffers.
        /// </summary>
        private long iTotalAcquiredFrames;
        /// <summary>
        /// Dark frames already copied in this grab. It runs from 0 to m_DarkFrameToAcquire and is
        /// reset by StartGrab.
        /// </summary>
        private int iDarkFrameSaved;

        private string m_FolderMain;
        private string m_FolderImages;
        private string m_FolderImagPh1;
        private string m_FolderLOG;
        private string m_LOGFullFileName;
        private string m_FolderBuffer;
        private string m_FolderDCalib;
        private string m_FolderGCalib;
        private string m_Folder3DReconstructionMain;
        private string m_Folder3DReconstructionImages;
        private string m_FolderSensorFiles;

        /// <summary>
        /// Set when the cycle closes. It stops VerifyAcquisitionCycleFinished from counting or
        /// storing more frames until StartGrab clears it.
        /// </summary>
        private bool bAcquisitionClosed;
        /// <summary>
        /// Number used in the AcquiredBuffer_N.bin file name written by SaveBufferToDisk.
        /// </summary>
        private long m_iCurrExamPhase;
        /// <summary>
        /// Active timing and gain for the current mode. CreateNewObjects copies them from the 3D or
        /// 2D pair below; the gain is already divided by m_rGainConversion.
        /// </summary>
        private long m_FrameRateParameter;
        private long m_GainParameter;
        /// <summary>
        /// Per-dimension values read from the registry by LoadConfiguration, which runs before
        /// every mode change and exam selection.
        /// </summary>
        private long m_FrameRateParameter3D;
        private long m_GainParameter3D;
        private long m_FrameRateParameter2D;
        private long m_GainParameter2D;

        /// <summary>
        /// Only true after CreateNewObjects recognises modes 0 to 4; StartGrab refuses to grab
        /// while it is false.
        /// </summary>
        private bool m_bSensorModeSelected;
        /// <summary>
        /// These three flags are raised while saving or calibrating and are reported to the client
        /// as status bits 6, 7 and 8.
        /// </summary>
        private bool m_bSavingInProgress;
        private bool m_bDarkCalibInProgress;
        private bool m_bGainCalibInProgress;
        private bool m_bRunningFullCalibration;
        private bool m_bIsAlignMode;
        /// <summary>
        /// Window handle of the client, taken from WParam of WM_Connect. A value of 0 means no
        /// client and suppresses every outgoing message.
        /// </summary>
        private int iConnectedClient;
        /// <summary>
        /// Both flags are cleared at each X-ray onset and set after their step runs, so
        /// RunFullCalibration applies dark and gain only once per exposure.
        /// </summary>
        private bool m_DarkCalibExecuted;
        private bool m_GainCalibExecuted;
        /// <summary>
        /// True after WM_ExamWaitAllFrames arrives with WParam 0. It lets 2D exams close when the
        /// level falls back instead of only at the expected count.
        /// </summary>
        private bool m_bCanCloseBeforeLastFrame;

        /// <summary>
        /// Holds -1 before onset and 0 at onset, then rises by one per stored frame up to
        /// m_ExpectedFrames. It is also the frame count passed to gain and defect correction.
        /// </summary>
        private int m_AcquiredFrames;
        /// <summary>
        /// Tracks m_AcquiredFrames and keeps the value at close. Dark subtraction and both save
        /// methods use it as the number of frames.
        /// </summary>
        private int m_LastAcquiredFrame;
        /// <summary>
        /// Frames to keep per exposure. It comes from WM_ExamSelect, SelectAcqMode or the mode-0
        /// default, and sizes MemoryFullBlock.
        /// </summary>
        private int m_ExpectedFrames;
        private int m_CurrentSelExam;
        /// <summary>
        /// Bytes per frame: width × height × 2, because each pixel is a 16-bit value.
        /// </summary>
        private int m_SingleBufferSize;
        /// <summary>
        /// Bytes for m_ExpectedFrames frames, not counting the 10% slack PrepareBuffers adds.
        /// </summary>
        private int m_FullMemoryBufferSize;
        private bool bMemoryIsAllocated;
        /// <summary>
        /// Native block holding the exposure's frames in arrival order. Frame slot k starts k ×
        /// width × height ushorts from the start.
        /// </summary>
        private unsafe ushort* MemoryFullBlock;
        private bool m_bIsInDarkCalibration;
        /// <summary>
        /// Holds the raw dark frames back to back, one slot per frame up to m_DarkFrameToAcquire.
        /// </summary>
        private unsafe ushort* m_CalibrationFullBlock;
        /// <summary>
        /// Per-pixel average of the dark frames. DarkCalibrationExecute subtracts it, and
        /// SaveCalibToDisk writes it to DarkBuffer.bin.
        /// </summary>
        private unsafe ushort* m_CalibrationSingleBlock;

        private SystemMenu m_SystemMenu;

        /// <summary>
        /// Set to 3 in the constructor. Three near-reference frames only bump the counter, and the
        /// fourth closes the cycle.
        /// </summary>
        private ushort m_ImgAveEndMax;
        /// <summary>
        /// Frames skipped at the start of each grab before averages are computed; the constructor
        /// sets it to 15.
        /// </summary>
        private ushort m_IgnoreFrameCount;
        /// <summary>
        /// Onset and return threshold in gray levels, copied from the 2D or 3D constant by
        /// CreateNewObjects.
        /// </summary>
        private ushort m_XrayGAP;
        private ushort m_2DFrameRate;
        /// <summary>
        /// Target level that frames are scaled to in Dalsa_GainCalibrationExecute; it is recomputed
        /// from each gain file loaded there.
        /// </summary>
        private float m_GainMultiplyVal;

        /// <summary>
        /// Blocks until the client window has handled the message; it is used for status when the
        /// caller passes bUseSend = true.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        public static extern int SendMessage(int hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// Queues the message and returns at once; it is used for frame counts, temperature, serial
        /// number and cycle-finished notices.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto)]
        public static extern int PostMessage(int hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// Signature used to run ShowFrameNumber on the UI thread from the transfer callback.
        /// </summary>
        private delegate void DisplayFrameAcquired(int number, bool trash);

        // Construction
        public xView3DDlg()
        {
            // initialize mangers objects
            m_AcqDevice = null;
            m_Buffers = null;
            m_Xfer = null;
            m_View = null;

            // Half-size display until a mode selection sets its own scale.
            rImageZoom = 0.5F;
            // No client is known until WM_Connect arrives, so status and notices are not sent
            // before then.
            iConnectedClient = 0;

            m_bExternalTrigger = false;

            // Various folder and file for TRIDENT_xView
            //
            m_FolderMain = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\TRIDENT_xView_3D";
            // The frames folder and the phase-1 folder are the same path, so
            // WM_SelectMode_ExamPhase leaves image output where it was.
            m_FolderImages = m_FolderMain + "\\Images\\Frames";
            m_FolderImagPh1 = m_FolderMain + "\\Images\\Frames";
            m_FolderLOG = m_FolderMain + "\\LOGs";

            // The log folder must exist before the first AddLOGMessage call, which
            // LoadConfiguration makes a few lines below.
            System.IO.Directory.CreateDirectory(m_FolderLOG);
            // A new log file for every start, named by start time to the second.
            m_LOGFullFileName = m_FolderLOG + "\\" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + "_SensorInterface.LOG";

            m_FolderBuffer = m_FolderMain + "\\Images\\Buffer";
            m_FolderDCalib = m_FolderMain + "\\DarkCalib";
            m_FolderGCalib = m_FolderMain + "\\GainCalib";
            m_FolderSensorFiles = m_FolderMain + "\\Sensor";
            m_Folder3DReconstructionMain = m_FolderMain + "\\3DOptions";
            m_Folder3DReconstructionImages = m_FolderMain + "\\3DOptions\\Images";

            // Set initial state
            m_bSettingSensorMode = false;

            m_bIsAverage = false;
            m_ImgAverage = 0;
            m_ImgAverage_Prev = 0;
            m_ImgAveEndCount = 0;
            m_ImgAveEndMax = 3;
            m_XrayGAP = 256;

            m_IgnoreFrameCount = 15;

            m_bXRayOn = false;
            m_bXRayFinished = false;
            m_TimeAcquisitionFinished = 0;

            bInsertDummyData = false;

            iDarkFrameSaved = 0;

            m_ExpectedFrames = 0;
            m_CurrentSelExam = 0;

            // A value of -1 means no exposure yet; VerifyAcquisitionCycleFinished returns before
            // counting while it stays negative.
            m_AcquiredFrames = -1;
            m_LastAcquiredFrame = -1;

            bAcquisitionClosed = false;

            m_bIsInDarkCalibration = false;

            // Keeps Dalsa_GainCalibrationExecute on the suffix-free 2D gain file name.
            m_2DFrameRate = m_2DDefFrameRate;
            m_FrameRateParameter = 429;
            m_GainMultiplyVal = 128.0F;

            iFirstAcqFrameTime = -1;
            iTotalAcquiredFrames = 0;

            m_bSensorModeSelected = false;
            m_bSavingInProgress = false;
            m_bDarkCalibInProgress = false;
            m_bGainCalibInProgress = false;
            m_bRunningFullCalibration = false;
            m_DarkCalibExecuted = false;
            m_GainCalibExecuted = false;
            m_iCurrExamPhase = 1;
            bMemoryIsAllocated = false;
            
            /////////////////////////////////////////////////////////////// 
            InitializeComponent();

            // The Sapera image box is created in code and laid over PanelImage, taking its
            // position and size; timerStart hides the panel later.
            m_ImageBox = new DALSA.SaperaLT.SapClassGui.ImageBox();

            //
            // 'm_ImageBox'
            //
            m_ImageBox.Location = PanelImage.Location;
            m_ImageBox.Name = "m_ImageBox";
            // The image box writes the pixel value under the cursor into the toolbar label.
            m_ImageBox.PixelValueDisplay = this.PixelDataValue;
            m_ImageBox.Size = PanelImage.Size;

            m_ImageBox.SliderEnable = true;
            m_ImageBox.SliderMaximum = 10;
            m_ImageBox.SliderMinimum = 0;
            m_ImageBox.SliderValue = 0;
            m_ImageBox.SliderVisible = false;
            m_ImageBox.TabIndex = 12;
            m_ImageBox.TrackerEnable = false;

            // No view until CreateNewObjects attaches one built on the buffers.
            m_ImageBox.View = null;

            // add controls to dialog box
            Controls.Add(m_ImageBox);

            ///////////////////////////////////////////////////////////////
            // Save configuration and set dialog box interface
            //
            ResetApplicationError();
            // Registry values must be loaded before CreateNewObjects copies the 2D or 3D pair into
            // the active parameters.
            LoadConfiguration();
            // Startup layout depends on the command line; see SetFormSize.
            SetFormSize(true);

            // Created once and reused for every defect-correction call.
            m_wDefCorr = new Utility.DefectCorrection.DefectCorrection(); 

            AddLOGMessage("Application start");

            // Device creation waits for the first timerStart tick instead of running in the
            // constructor.
            timerStart.Enabled = true;
        }

        //******************************************************************************
        // Transfer callback: forward the frame count to the UI thread
        static void xfer_XferNotify(object sender, SapXferNotifyEventArgs argsNotify)
        {
            // CreateNewObjects set the dialog as the transfer's context, so this cast recovers it.
            xView3DDlg dlg = argsNotify.Context as xView3DDlg;

            // The callback runs outside the UI thread. Invoke runs ShowFrameNumber on the UI
            // thread and waits for it to return before the callback goes on.
            if (argsNotify.Trash)
            {
                dlg.Invoke(new DisplayFrameAcquired(dlg.ShowFrameNumber), argsNotify.EventCount, true);
            }
            else
            {
                dlg.Invoke(new DisplayFrameAcquired(dlg.ShowFrameNumber), argsNotify.EventCount, false);
                // Only frames in the regular buffers refresh the on-screen view.
                dlg.m_View.Show();
            }
        }

        /// <summary>
        /// Writes each message to the on-screen text box and to the per-run log file.
        /// </summary>
        void AddLOGMessage(string msg, bool ClosingApp = false)
        {
            // The text box keeps every line of the session and is never trimmed.
            tbLOG.Text = tbLOG.Text + "\n" + System.DateTime.Now.ToString() + " - " + msg;

            // The header is written only when the file does not exist yet, which is the first
            // message of each run.
            if (System.IO.File.Exists(m_LOGFullFileName))
            {
                // nothing to do
            }
            else
            {
                using (System.IO.StreamWriter sw = System.IO.File.CreateText(m_LOGFullFileName))
                {
                	sw.WriteLine("===================================================================");
                	sw.WriteLine("                     Log file for xViewInterface: v. 2.0.0");
                	sw.WriteLine("                     Welcome");
                	sw.WriteLine("===================================================================");
                }
            }

            // The file is opened, appended and closed on every message, so every line is on disk
            // as soon as it is logged.
            using (System.IO.StreamWriter sw = System.IO.File.AppendText(m_LOGFullFileName))
            {
            	sw.WriteLine(System.DateTime.Now.ToString("HH:mm:ss") + " - " + msg);
            }

            // FormClosing passes true to add a footer after the last message.
            if (ClosingApp)
            {
                using (System.IO.StreamWriter sw = System.IO.File.AppendText(m_LOGFullFileName))
                {
                	sw.WriteLine("===================================================================");
                	sw.WriteLine("                     Log activity done");
                	sw.WriteLine("===================================================================");
                }
            }
        }

        /// <summary>
        /// Shows the average rate since the grab's first frame: frames × 1000 / elapsed ms. For
        /// example, 300 frames after 3000 ms gives 100 fps.
        /// </summary>
        void UpdateFrameRate()
        {
            // this for first frame received
            //
            if (iFirstAcqFrameTime < 0)
            {
                // The first call only records the start time and shows nothing.
                iFirstAcqFrameTime = System.DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                return;
            }

            int iFrameRate = 0;

            int AcqElapsedTime = (int)((System.DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond) - iFirstAcqFrameTime);
            // Avoids dividing by zero when the first two frames arrive in the same millisecond.
            if (AcqElapsedTime == 0) AcqElapsedTime = 1;

            iFrameRate = (int)(iTotalAcquiredFrames * 1000 / AcqElapsedTime);
            label_FrameRate.Text = (iFrameRate).ToString() + " fps";
        }

        /// <summary>
        /// Writes GrabStatus = OK at construction; SetApplicationError overwrites it if a later
        /// step fails.
        /// </summary>
        void ResetApplicationError()
        {
            ModifyRegistry reg = new ModifyRegistry();
            reg.SubKey = m_RegistryKey;			//will be created, because it not exist
            reg.ShowError = false;
            reg.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
            reg.Write("GrabStatus", m_Status_OK.ToString());
        }

        /// <summary>
        /// Reads both timing and gain pairs into the per-dimension fields and labels. Gains are
        /// stored as read and converted only when a mode is selected.
        /// </summary>
        void LoadConfiguration()
        {
            ModifyRegistry reg = new ModifyRegistry();
            reg.SubKey = m_RegistryKey;			//will be created, because it not exist
            reg.ShowError = false;
            reg.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;

            string valueRead;

            valueRead = reg.Read("Timing3D");
            m_FrameRateParameter3D = Convert.ToInt64(valueRead);
            this.labelTiming3D.Text = valueRead;

            valueRead = reg.Read("Timing2D");
            m_FrameRateParameter2D = Convert.ToInt64(valueRead);
            this.labelTiming2D.Text = valueRead;

            valueRead = reg.Read("Gain3D");
            m_GainParameter3D = Convert.ToInt64(valueRead);
            labelGain3D.Text = "Gain3D: " + m_GainParameter3D.ToString();

            valueRead = reg.Read("Gain2D");
            m_GainParameter2D = Convert.ToInt64(valueRead);
            labelGain2D.Text = "Gain2D: " + m_GainParameter2D.ToString();

            AddLOGMessage("LoadConfiguration - Timing3D: " + m_FrameRateParameter3D.ToString());
            AddLOGMessage("LoadConfiguration - Timing2D: " + m_FrameRateParameter2D.ToString());
            AddLOGMessage("LoadConfiguration - Gain3D: " + m_GainParameter3D.ToString());
            AddLOGMessage("LoadConfiguration - Gain2D: " + m_GainParameter2D.ToString());
        }

        /// <summary>
        /// Records a failure code in GrabStatus, just before the callers exit the application.
        /// </summary>
        void SetApplicationError(int iStatus)
        {
            ModifyRegistry reg = new ModifyRegistry();
            reg.SubKey = m_RegistryKey;				//will be created, because it not exist
            reg.ShowError = false;
            reg.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
            reg.Write("GrabStatus", iStatus.ToString());
        }

        //******************************************************************************
        // Send message to client application for every acquisition cycle finished
        void SendAcquisitionFinished(int iMode)
        {
            // Without a client nothing here runs, including the finish timestamp and switching off
            // the test pattern.
            if (iConnectedClient != 0)
            {
                AddLOGMessage("SendAcquisitionFinished - Acquired Frames: " + this.iTotalAcquiredFrames.ToString());
                this.labelacqfinished.Text = "Cycle Finished";
                // Unchecking the box also fires its CheckedChanged handler, which calls
                // SetDataInjection(0).
                bInsertDummyData = false;
                checkBox_InsertData.Checked = false;

                m_TimeAcquisitionFinished = System.DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                // WParam carries the frame count and LParam the reason: 1 when the level fell
                // back, 2 when the expected count was reached.
                PostMessage(iConnectedClient, WM_AcqCycleFinished, m_AcquiredFrames, iMode);
            }
        }

        /// <summary>
        /// Called for each frame while X-ray is on, or by timerChkFrames with bCloseNow when frames
        /// stop arriving; it decides whether the cycle closes, then counts and stores the frame.
        /// </summary>
        void VerifyAcquisitionCycleFinished(ushort iAverage, bool bCloseNow)
        {
            //
            //  2. Check end cycle
            if (m_bIs3DExam || m_bIsAlignMode || m_bCanCloseBeforeLastFrame || bCloseNow)
            {
                // A return counts when |average − reference| < gap. For example, reference 300,
                // gap 256 and average 500 give 200, which counts. bCloseNow skips the level test.
                if (Math.Abs(iAverage - m_ImgAverage) < this.m_XrayGAP || bCloseNow)
                {
                    if (m_ImgAveEndCount < m_ImgAveEndMax)
                    {
                        // Each return frame restores the earlier reference and bumps the counter.
                        // When the counter already equals m_ImgAveEndMax, the next return frame
                        // closes the cycle.
                        m_ImgAverage = m_ImgAverage_Prev;
                        m_ImgAveEndCount++;
                    }
                    else
                    {
                        // On close the last count is kept, the indicator turns green and the grab
                        // is frozen before the client is told.
                        m_bXRayOn = false;
                        m_bXRayFinished = true;
                        this.PanelXRay.BackColor = System.Drawing.Color.Lime;

                        m_LastAcquiredFrame = m_AcquiredFrames;
                        bAcquisitionClosed = true;

                        // FreezeGrab shows a modal wait dialog until the transfer stops.
                        FreezeGrab();

                        SendAcquisitionFinished(1);
                    }
                }
            }

            // Before onset m_AcquiredFrames is -1, so frames are neither counted nor stored.
            if (m_AcquiredFrames < 0) return;

            //  3. increment frame counter and store acquired image
            if (!bAcquisitionClosed)
            {
                // The count rises before storing, so the first frame after onset is frame 1 and
                // goes to slot 0.
                m_AcquiredFrames++;
                m_LastAcquiredFrame = m_AcquiredFrames;
                this.labelAcquired.Text = (m_AcquiredFrames).ToString();

                // check for maximum number reached
                if (m_AcquiredFrames >= (m_ExpectedFrames + 1))
                {
                    // this frame is not stored
                    m_AcquiredFrames = m_ExpectedFrames;
                    // The frame that goes past the expected count is dropped by clamping the count
                    // back. With 150 expected, frames 1–150 are stored and the 151st freezes the
                    // grab.
                    m_LastAcquiredFrame = m_AcquiredFrames;
                    AddLOGMessage("Acquisition completed");
                    AddLOGMessage("Frame acquired: " + m_AcquiredFrames.ToString());
                    FreezeGrab();
                    m_bXRayOn = false;
                    this.PanelXRay.BackColor = System.Drawing.Color.Lime;

                    SendAcquisitionFinished(2);
                    bAcquisitionClosed = true;
                }
                else
                {
                    // SaveCurrentBuffer copies the frame into slot m_AcquiredFrames − 1 of
                    // MemoryFullBlock.
                    SaveCurrentBuffer();
                }
            }
        }

        /// <summary>
        /// Handles every frame on the UI thread: it updates counters, computes the gray-level
        /// average, sets the reference, detects onset and passes exposure frames on for counting.
        /// </summary>
        private void ShowFrameNumber(int number, bool trash)
        {
            // show frame count
            string str;
            if (trash)
            {
                // The displayed total is the event count times the buffer count; with two buffers,
                // event 10 shows as 20.
                str = string.Format("Trash buffers: {0}", number * m_Buffers.Count);
                this.StatusLabelInfoTrash.Text = str;
                iTotalAcquiredFrames = number * m_Buffers.Count;
            }
            else
            {
                str = string.Format("Acq Frames :{0}", number * m_Buffers.Count);
                this.StatusLabelInfo.Text = str;
                iTotalAcquiredFrames = number * m_Buffers.Count;
            }

            // The frame rate comes from iTotalAcquiredFrames, so it is set just above before this
            // call.
            UpdateFrameRate();
            labelReceived.Text = iTotalAcquiredFrames.ToString() + " rcv";

            ushort iAverage;
            // Averages start only after m_IgnoreFrameCount frames. CalcImageAverage also collects
            // dark frames, so the dark frames are the first ones after the ignored ones.
            if (iTotalAcquiredFrames >= m_IgnoreFrameCount)
                iAverage = CalcImageAverage();
            else
                iAverage = 0;
            // Forced acquisition sets the average to reference + 2 × gap. For example, reference
            // 300 and gap 256 give 812, well above the onset threshold of 556.
            if (m_bForceAcquisition)
                iAverage = (ushort)(m_ImgAverage + (this.m_XrayGAP * 2));

            // The first frame past the ignore count becomes the reference and does nothing else.
            if (!m_bIsAverage && (iTotalAcquiredFrames > m_IgnoreFrameCount))
            {
                m_bIsAverage = true;
                // The old reference is kept as the fallback only if no return frames have been
                // counted yet.
                if (m_ImgAveEndCount == 0) m_ImgAverage_Prev = m_ImgAverage;
                m_ImgAverage = iAverage;

                return;
            }

            // While X-ray is on, each frame refreshes the timestamp timerChkFrames watches, then
            // goes through the close and count checks.
            if (m_bXRayOn)
            {
                m_iTimeLastXRay = System.DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                VerifyAcquisitionCycleFinished(iAverage, false);
            }
            else
            {
                if (!m_bXRayFinished)
                {
                    // Onset needs a rise: average − reference ≥ gap, with the ushort subtraction
                    // done in int so falls stay negative. For example, reference 300 and gap 256:
                    // 556 starts exposure and 555 does not.
                    if (((iAverage - m_ImgAverage) >= this.m_XrayGAP) && (iTotalAcquiredFrames >= m_IgnoreFrameCount))
                    {
                        // A new exposure invalidates earlier calibration, so RunFullCalibration
                        // redoes both steps on the new frames.
                        m_DarkCalibExecuted = false;
                        m_GainCalibExecuted = false;
                        m_bXRayOn = true;
                        m_bXRayFinished = false;
                        this.PanelXRay.BackColor = System.Drawing.Color.Red;
                        // Counting starts at 0. The onset frame itself is not stored; the next
                        // frame becomes frame 1.
                        m_AcquiredFrames = 0;
                        
                        // memorize current ticks +
                        //
                        m_iTimeLastXRay = System.DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                    }
                }
            }

            // The indicator goes back to green whenever X-ray is off, including right after a
            // close.
            if (!m_bXRayOn)
            {
                this.PanelXRay.BackColor = System.Drawing.Color.Lime;
            }

        }

        //
        // Create loaded configuration file
        public bool CreateNewObjects(int CameraMode)
        {
            // serverName will contain the name of server
            string serverName = "";

            // Builds the acquisition chain for a mode and returns false if there is no usable
            // server or any Sapera object fails to create.
            this.AddLOGMessage("CreateNewObjects. CameraMode: " + CameraMode.ToString());

            // Only server index 1 is used, so at least two servers must be reported.
            if (SapManager.GetServerCount() > 1)
            {
                try
                {
                    serverName = SapManager.GetServerName(1);
                    m_bServerAvailable = true;
                }
                catch { }
            }
            else
            {
                // With too few servers nothing is configured and the mode fields keep their old
                // values.
                m_bServerAvailable = false;
                serverName = "";
                return false;
            }

            // Each mode picks a CCF file, zoom, timing and gain pair, 3D or 2D, and whether the
            // external trigger is used: 0 is 3D without trigger, 1 is 3D with trigger, 2 is 2D
            // without, 3 is 2D with, and 4 is 3D without trigger using its own file at quarter
            // zoom.
            switch (CameraMode)
            {
                case 0:
                    m_ConfigFileName = m_FolderSensorFiles + "\\3DModeF.ccf";
                    this.rImageZoom = 0.5F;
                    m_FrameRateParameter = this.m_FrameRateParameter3D;
                    // The stored gain is divided by the conversion factor once here; StartGrab
                    // writes the result unchanged.
                    m_GainParameter = (int)(m_GainParameter3D / m_rGainConversion);
                    m_bIs3DExam = true;
                    m_bExternalTrigger = false;
                    m_bSensorModeSelected = true;
                    this.m_XrayGAP = m_XrayGAP_3D;
                    break;

                case 1:
                    m_ConfigFileName = m_FolderSensorFiles + "\\3DModeT.ccf";
                    this.rImageZoom = 0.5F;
                    m_FrameRateParameter = this.m_FrameRateParameter3D;
                    m_GainParameter = (int)(m_GainParameter3D / m_rGainConversion);
                    m_bIs3DExam = true;
                    m_bExternalTrigger = true;
                    m_bSensorModeSelected = true;
                    this.m_XrayGAP = m_XrayGAP_3D;
                    break;

                case 2:
                    m_ConfigFileName = m_FolderSensorFiles + "\\2DModeF.ccf";
                    this.rImageZoom = 0.25F;
                    m_FrameRateParameter = this.m_FrameRateParameter2D;
                    m_GainParameter = (int)(m_GainParameter2D / m_rGainConversion);
                    m_bIs3DExam = false;
                    m_bExternalTrigger = false;
                    m_bSensorModeSelected = true;
                    this.m_XrayGAP = m_XrayGAP_2D;
                    break;

                case 3:
                    m_ConfigFileName = m_FolderSensorFiles + "\\2DModeT.ccf";
                    this.rImageZoom = 0.25F;
                    m_FrameRateParameter = this.m_FrameRateParameter2D;
                    m_GainParameter = (int)(m_GainParameter2D / m_rGainConversion);
                    m_bIs3DExam = false;
                    m_bExternalTrigger = true;
                    m_bSensorModeSelected = true;
                    this.m_XrayGAP = m_XrayGAP_2D;
                    break;

                case 4:
                    m_ConfigFileName = m_FolderSensorFiles + "\\3DModeF_B1.ccf";
                    this.rImageZoom = 0.25F;
                    m_FrameRateParameter = this.m_FrameRateParameter3D;
                    m_GainParameter = (int)(m_GainParameter3D / m_rGainConversion);
                    m_bIs3DExam = true;
                    m_bExternalTrigger = false;
                    m_bSensorModeSelected = true;
                    this.m_XrayGAP = m_XrayGAP_3D;
                    break;

                default:
                    // Don't create object. The CCF file is not valid
                    m_bIs3DExam = false;
                    m_bExternalTrigger = false;
                    m_bSensorModeSelected = false;
                    this.m_XrayGAP = 256;
                    break;

            }

            // Also reached when GetServerName threw, because the empty catch leaves serverName
            // empty.
            if (serverName == "")
            {
                DisposeObjects();
                return false;
            }

            // create SapLocation object based upon resource information collected
            m_ServerLocation = new SapLocation(serverName, 0);
            AddLOGMessage("Load configuration file: " + m_ConfigFileName);

            //
            // 'm_AcqDevice'
            //
            m_AcqDevice = new SapAcqDevice(m_ServerLocation, m_ConfigFileName);
            //
            // 'm_Buffers'
            //
            if (SapBuffer.IsBufferTypeSupported(m_ServerLocation, SapBuffer.MemoryType.ScatterGather))
            {
                // Two buffers plus a trash buffer. ScatterGather memory is used when the server
                // supports it, otherwise ScatterGatherPhysical.
                m_Buffers = new SapBufferWithTrash(2, m_AcqDevice, SapBuffer.MemoryType.ScatterGather);
            }
            else
            {
                m_Buffers = new SapBufferWithTrash(2, m_AcqDevice, SapBuffer.MemoryType.ScatterGatherPhysical);
            }

            //
            // 'm_Xfer'
            //
            m_Xfer = new SapAcqDeviceToBuf(m_AcqDevice, m_Buffers);

            //
            // 'm_View'
            //
            m_View = new SapView(m_Buffers);
            // The same factor on both axes keeps the aspect ratio.
            m_View.SetScalingMode(this.rImageZoom, this.rImageZoom);

            m_ImageBox.View = m_View;

            // set frame callback info
            m_Xfer.Pairs[0].EventType = SapXferPair.XferEventType.EndOfFrame;
            // Each end-of-frame event calls xfer_XferNotify with this dialog as its context.
            m_Xfer.XferNotify += new SapXferNotifyHandler(xfer_XferNotify);
            m_Xfer.XferNotifyContext = this;

            StatusLabelInfo.Text = "Online... Waiting grabbed images";

            // create all objects needed for transfer
            if (!CreateObjects())
            {
                // CreateObjects has already destroyed what it created; disposing drops the
                // wrappers and detaches the view.
                DisposeObjects();
                return false;
            }

            // update window size
            m_ImageBox.OnSize();

            UpdateControls();
            return true;
        }

        //******************************************************************************
        public bool CreateNewObjects(BufferDlg dlg)
        {
            //Create acquisition device
            m_AcqDevice = new SapAcqDevice(m_ServerLocation, m_ConfigFileName);

            //Create buffer object
            if (dlg.Count > 1)
            {
                // More than one buffer gets a trash buffer; a single buffer uses a plain
                // SapBuffer.
                m_Buffers = new SapBufferWithTrash(dlg.Count, m_AcqDevice, dlg.Type);
            }
            else
            {
                m_Buffers = new SapBuffer(1, m_AcqDevice, dlg.Type);
            }

            //Create transfer object
            m_Xfer = new SapAcqDeviceToBuf(m_AcqDevice, m_Buffers);

            //Create view object
            m_View = new SapView(m_Buffers);
            m_ImageBox.View = m_View;

            // set frame callback info
            m_Xfer.Pairs[0].EventType = SapXferPair.XferEventType.EndOfFrame;
            m_Xfer.XferNotify += new SapXferNotifyHandler(xfer_XferNotify);
            m_Xfer.XferNotifyContext = this;

            StatusLabelInfo.Text = "Online... Waiting grabbed images";

            // create all objects needed for transfer
            if (!CreateObjects())
            {
                DisposeObjects();
                return false;
            }

            // update window size
            m_ImageBox.OnSize();

            UpdateControls();
            return true;
        }
        //******************************************************************************
        /// <summary>
        /// Create and configure needed objects
        /// </summary>
        /// <returns></returns>
        private bool CreateObjects()
        {
            // Creates device, buffers, view and transfer in that order, because the buffers take
            // their format from the device and the transfer links the two. Any failure destroys
            // everything created so far and returns false.
            if ((null != m_AcqDevice) && (!m_AcqDevice.Initialized))
            {
                if (!m_AcqDevice.Create())
                {
                    DestroyObjects();
                    return false;
                }
            }

            // see if we need to pause to allow acq to properly detect signal status
            if (!m_bExternalTrigger)
            {
                try
                {
                    Thread.Sleep(500);
                }
                catch { }
            }

            if ((null != m_Buffers) && (!m_Buffers.Initialized))
            {
                if (!m_Buffers.Create())
                {
                    DestroyObjects();
                    return false;
                }

                // clear buffers
                m_Buffers.Clear();
            }

            if ((null != m_View) && (!m_View.Initialized))
            {
                if (!m_View.Create())
                {
                    DestroyObjects();
                    return false;
                }
            }

            if (null != m_Xfer)
            {
                if ((null != m_Xfer.Pairs[0]))
                {
                    // The cycle mode is read back after being set; if the pair did not accept
                    // SynchronousWithTrash, setup fails.
                    m_Xfer.Pairs[0].Cycle = SapXferPair.CycleMode.SynchronousWithTrash;
                    if (m_Xfer.Pairs[0].Cycle != SapXferPair.CycleMode.SynchronousWithTrash)
                    {
                        DestroyObjects();
                        return false;
                    }
                }
            }

            if ((null != m_Xfer) && (!m_Xfer.Initialized))
            {
                if (!m_Xfer.Create())
                {
                    DestroyObjects();
                    return false;
                }
            }

            return true;
        }

        //******************************************************************************
        /// <summary>
        /// Destroy allocated objects
        /// </summary>
        private void DestroyObjects()
        {
            // Runs in reverse creation order, transfer first and device last. Only initialized
            // objects are destroyed, so a repeated call skips what is already gone.
            if ((null != m_Xfer) && (m_Xfer.Initialized))
                m_Xfer.Destroy();
            if ((null != m_View) && (m_View.Initialized))
                m_View.Destroy();
            if ((null != m_Buffers) && (m_Buffers.Initialized))
                m_Buffers.Destroy();
            if ((null != m_AcqDevice) && (m_AcqDevice.Initialized))
                m_AcqDevice.Destroy();
        }

        /// <summary>
        /// Free allocated objects
        /// </summary>
        private void DisposeObjects()
        {
            // Each field is set to null after disposal, so later null checks in StartGrab,
            // UpdateControls and SendSensorStatusToApp see no transfer.
            if (null != m_Xfer)
            {
                m_Xfer.Dispose();
                m_Xfer = null;
            }
            if (null != m_View)
            {
                m_View.Dispose();
                m_View = null;

                // IMPORTANT: Detach view from image displays
                m_ImageBox.View = null;
            }
            if (null != m_Buffers)
            {
                m_Buffers.Dispose();
                m_Buffers = null;
            }
            if (null != m_AcqDevice)
            {
                m_AcqDevice.Dispose();
                m_AcqDevice = null;
            }
        }

        //******************************************************************************
        //
        /// <summary>
        ///  Get defetct frame count for specific exam/mode
        /// </summary>
        ushort GetDefFrameCount(int iExamMode)
        {
            // Modes outside 0 to 3, including mode 4, fall back to 100 frames.
            ushort iFrCount = 100;

            switch (iExamMode)
            {
                case 0:
                    iFrCount = m_NumFramesMode_0;
                    break;

                case 1:
                    iFrCount = m_NumFramesMode_1;
                    break;

                case 2:
                    iFrCount = m_NumFramesMode_2;
                    break;

                case 3:
                    iFrCount = m_NumFramesMode_3;
                    break;
            }

            return iFrCount;
        }
        //******************************************************************************
        /// <summary>
        /// Called when dlg is resized
        /// </summary>
        /// <param name="argsPaint"></param>
        protected override void OnResize(EventArgs argsPaint)
        {
            // Resizing can happen inside InitializeComponent, before the image box is created in
            // the constructor.
            if (m_ImageBox != null)
            {
                // update demo window size after closing dlg window
                m_ImageBox.OnSize();
            }

            // call dlg resize
            base.OnResize(argsPaint);
        }

        //******************************************************************************
        /// <summary>
        /// Clean up
        /// </summary>
        private unsafe void GigECameraDemoDlg_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Writes the log footer first, then releases the Sapera objects, then the three native
            // blocks from PrepareBuffers.
            AddLOGMessage("Application done", true);
            DestroyObjects();
            DisposeObjects();

            // The flag guards against freeing blocks that were never allocated or were already
            // freed.
            if (bMemoryIsAllocated)
            {
                Memory.Free(MemoryFullBlock);
                MemoryFullBlock = null;

                Memory.Free(m_CalibrationFullBlock);
                m_CalibrationFullBlock = null;

                Memory.Free(m_CalibrationSingleBlock);
                m_CalibrationSingleBlock = null;

                bMemoryIsAllocated = false;
            }
        }

        //******************************************************************************
        /// <summary>
        /// Called when user clicks on Snap button
        /// </summary>
        private void button_Snap_Click(object sender, System.EventArgs e)
        {
            this.SnapImage();
        }

        //******************************************************************************
        private void StartGrab()
        {

            // Starts a continuous grab and resets all per-cycle detection state first, so each
            // grab begins with ignored frames, then dark frames, then a new reference.
            AddLOGMessage("StartGrab - Requested");

            // Grabbing needs an existing, idle transfer; with no transfer, both flags are false
            // and nothing happens.
            bool bGrabbing = (null != m_Xfer) && m_Xfer.Grabbing;
            bool bNotGrabbing = (null != m_Xfer) && !m_Xfer.Grabbing;

            if (!bGrabbing && bNotGrabbing)
            {
                // Without a successful mode selection the request is only logged.
                if (m_bSensorModeSelected)
                {
                    AddLOGMessage("StartGrab - Execute");
                    this.StatusLabelInfo.Text = "";
                    this.StatusLabelInfoTrash.Text = "";

                    // These resets make X-ray detection, dark-frame collection, counting and the
                    // frame-rate window start fresh for this grab.
                    this.m_bSettingSensorMode = false;
                    this.m_bIsAverage = false;
                    this.m_ImgAverage = 0;
                    this.m_ImgAverage_Prev = 0;
                    this.m_ImgAveEndCount = 0;
                    this.m_bXRayOn = false;
                    this.m_bXRayFinished = false;
                    this.iDarkFrameSaved = 0;
                    m_AcquiredFrames = -1;
                    m_LastAcquiredFrame = -1;
                    bAcquisitionClosed = false;
                    this.m_bIsInDarkCalibration = false;
                    this.iFirstAcqFrameTime = -1;
                    this.iTotalAcquiredFrames = 0;

                    // Half-second pause before the gain is set and the grab starts.
                    Thread.Sleep(500);

                    try
                    {
                        // A failure to set the Gain feature is ignored and the grab still starts.
                        m_AcqDevice.SetFeatureValue("Gain", this.m_GainParameter);
                    }
                    catch { }

                    if (m_Xfer.Grab())
                    {
                        UpdateControls();
                    }
                }
            }
        }

        //******************************************************************************
        private void FreezeGrab()
        {
            bool bGrabbing = (null != m_Xfer) && m_Xfer.Grabbing;
            AddLOGMessage("FreezeGrab - Requested");
            if (bGrabbing)
            {
                // Freeze lets the current frame finish; AbortDlg waits for that and aborts the
                // transfer if the wait is not OK.
                AddLOGMessage("FreezeGrab - Execute");
                // freeze a grab
                AbortDlg abort = new AbortDlg(m_Xfer);
                // Controls are refreshed only when Freeze was accepted.
                if (m_Xfer.Freeze())
                {
                    // show dlg to wait and wait until EOF arrives
                    if (abort.ShowDialog() != DialogResult.OK)
                    {
                        //abort current operation
                        m_Xfer.Abort();
                    }
                    UpdateControls();
                }
            }
        }

        //******************************************************************************
        private void StopGrab()
        {
            AddLOGMessage("StopGrab - Execute");
            // Stops the transfer at once, without the wait dialog. It needs a transfer object.
            m_Xfer.Abort();
        }

        //******************************************************************************
        private void SnapImage()
        {
            // snap an image
            AbortDlg abort = new AbortDlg(m_Xfer);
            // Takes one frame, with the same wait-or-abort dialog FreezeGrab uses.
            if (m_Xfer.Snap())
            {
                // show dlg to wait and wait until EOF arrives
                if (abort.ShowDialog() != DialogResult.OK)
                {
                    //abort snap
                    m_Xfer.Abort();
                }
                UpdateControls();
            }
        }

        //******************************************************************************
        private void StartDarkAcquisition(bool bActivate)
        {
            AddLOGMessage("StartDarkAcquisition: " + bActivate.ToString());
            // While true, ShowFrameNumber lifts every average above the threshold, so frames are
            // stored as an exposure without any X-ray.
            this.m_bForceAcquisition = bActivate;
        }

        //******************************************************************************
        /// <summary>
        /// Called when user clicks on the Grab button
        /// </summary>
        private void button_Grab_Click(object sender, System.EventArgs e)
        {
            this.StartGrab();
        }

        //******************************************************************************
        /// <summary>
        /// Called when user clicks on the Freeze button
        /// </summary>
        private void button_Freeze_Click(object sender, System.EventArgs e)
        {
            this.FreezeGrab();
        }

        //******************************************************************************
        //
        public unsafe ushort CalcImageAverage()
        {
            int ii, jj;
            ushort pictureValue;

            System.IntPtr address;

            // Address of the buffer the transfer just filled; the dark copy and the test pattern
            // work on this same memory.
            m_Buffers.GetAddress(m_Buffers.Index, out address);

            // Check to see if is dark calib
            if (this.iDarkFrameSaved < m_DarkFrameToAcquire)
            {
                // The first m_DarkFrameToAcquire calls copy dark frames. With 3, calls 1–3 fill
                // slots 0–2, and call 4 averages them and writes DarkBuffer.bin.
                this.m_bIsInDarkCalibration = true;
                iDarkFrameSaved++;
                SaveCurrentBuffer();
            }
            else
            {
                // check to close dark calibration
                if (this.m_bIsInDarkCalibration)
                {
                    // Runs once per grab, on the first call after the dark frames, because the
                    // flag is cleared right after.
                    DarkCalibrationGenerate();
                    SaveCalibToDisk();
                }
                this.m_bIsInDarkCalibration = false;
            }

            // add data to image to test gray scale of histogram on client side
            if (this.bInsertDummyData)
            {
                // The test pattern overwrites the live buffer row by row: each row's value grows
                // by iStep, and rows 81–99 are set to 4095. In 2D mode row 0 is 1024 and row 1 is
                // 1088; in 3D mode rows start at 0 with step 25.
                ushort* pImgPointer = (ushort*)address;
                ushort iPixValue;
                ushort iStep;

                if (m_bIs3DExam)
                {
                    iPixValue = 0;
                    iStep = 25;
                }
                else
                {
                    iPixValue = 1024;
                    iStep = 64;
                }

                for (ii = 0; ii < m_Buffers.Height; ii++)
                {
                    for (jj = 0; jj < m_Buffers.Width; jj++)
                    {
                        // add bright area for stress panels
                        if ((ii > 80) && (ii < 100))
                        {
                            *pImgPointer = (4095);
                        }
                        else
                        {
                            *pImgPointer = iPixValue;
                        }

                        pImgPointer++;
                    }

                    iPixValue += iStep;
                }
            }

            // 1. check if image average is bigger that selected Xraygap
            int iLineSample;

            // Each band spans width × 4 pixels, which is four rows.
            iLineSample = (m_Buffers.Width * 4);

            pictureValue = 0;

            long lTotalA = 0;
            long lTotalB = 0;
            long lTotalC = 0;
            long lAverA;
            long lAverB;
            long lAverC;

            // calc line average in the central point of the image
            //

            ushort* pImagePointer = (ushort*)address;
            // The first band starts at row 64.
            pImagePointer += 64 * m_Buffers.Width;

            for (ii = 0; ii <= iLineSample; ii++)
            {
                lTotalA += *pImagePointer++;
            }

            lAverA = lTotalA / (iLineSample);

            pImagePointer = (ushort*)address;
            // The second band starts at the middle row.
            pImagePointer += ((m_Buffers.Height / 2) * m_Buffers.Width);

            for (ii = 0; ii <= iLineSample; ii++)
            {
                lTotalB += *pImagePointer++;
            }

            lAverB = lTotalB / (iLineSample);

            pImagePointer = (ushort*)address;
            // The third band ends four rows' worth before row height − 64, so it starts at row
            // height − 68.
            pImagePointer += (((m_Buffers.Height - 64) * m_Buffers.Width) - iLineSample);

            for (ii = 0; ii <= iLineSample; ii++)
            {
                lTotalC += *pImagePointer++;
            }

            lAverC = lTotalC / (iLineSample);

            // The result is the mean of the three band averages; bands of 400, 500 and 600 give
            // 500.
            pictureValue = (ushort)(Math.Abs((lAverA + lAverB + lAverC) / 3));

            this.labelImageAverage.Text = "Avg: " + pictureValue.ToString();
            this.labelRefAve.Text = "Ref: " + this.m_ImgAverage.ToString();

            // Every averaged frame adds one line to the log.
            AddLOGMessage("Frame gray level average: " + pictureValue.ToString());
            return pictureValue;
        }

        //******************************************************************************
        //
        public unsafe bool PrepareBuffers(int iNumBuffers)
        {
            // Any earlier blocks are freed first, so each call replaces all three blocks; a
            // failure below leaves none allocated.
            if (bMemoryIsAllocated)
            {
                Memory.Free(MemoryFullBlock);
                MemoryFullBlock = null;

                Memory.Free(m_CalibrationFullBlock);
                m_CalibrationFullBlock = null;

                Memory.Free(m_CalibrationSingleBlock);
                m_CalibrationSingleBlock = null;

                bMemoryIsAllocated = false;
            }

            this.labelFrameSize.Text = "Image: " + m_Buffers.Width.ToString() + " x " + m_Buffers.Height.ToString();

            // Negative counts are rejected after the old memory is freed.
            if (iNumBuffers < 0)
            {
                return false;
            }

            // Two bytes per pixel. A 1000 × 1000 frame is 2,000,000 bytes, and 550 frames make
            // 1.1e9; with 10% slack that is 1.21e9, still under int.MaxValue (about 2.147e9).
            long lSingleBufferSize = (long)m_Buffers.Width * m_Buffers.Height * 2;
            long lFullMemoryBufferSize = iNumBuffers * lSingleBufferSize;

            // Sizes are checked as long values before narrowing to int, so the slack cannot
            // overflow the int sizes below.
            if (lSingleBufferSize <= 0 ||
                lFullMemoryBufferSize + (long)(lFullMemoryBufferSize * 0.1) > int.MaxValue ||
                m_DarkFrameToAcquire * lSingleBufferSize + (long)(lFullMemoryBufferSize * 0.1) > int.MaxValue)
            {
                return false;
            }

            m_SingleBufferSize = (int)lSingleBufferSize;
            m_FullMemoryBufferSize = (int)lFullMemoryBufferSize;

            int iSizeToAlloc;
            // 10% extra beyond the exact total for all frames.
            iSizeToAlloc = m_FullMemoryBufferSize + (int)(m_FullMemoryBufferSize * 0.1);

            MemoryFullBlock = (ushort*)Memory.Alloc(iSizeToAlloc);

            //
            // allocate dark calibration blocks
            //
            iSizeToAlloc = m_DarkFrameToAcquire * m_SingleBufferSize;
            // The dark block's slack is 10% of the full frame block, not of the dark frames' size.
            iSizeToAlloc = iSizeToAlloc + (int)(m_FullMemoryBufferSize * 0.1);

            m_CalibrationFullBlock = (ushort*)Memory.Alloc(iSizeToAlloc);

            iSizeToAlloc = m_SingleBufferSize;
            m_CalibrationSingleBlock = (ushort*)Memory.Alloc(iSizeToAlloc);

            // Success depends only on the frame block.
            bool bResult = (MemoryFullBlock != null);

            bMemoryIsAllocated = bResult;
            return bResult;
        }

        //******************************************************************************
        //
        public unsafe void SaveCurrentBuffer()
        {
            // Frames that arrive before PrepareBuffers succeeds are dropped.
            if (!bMemoryIsAllocated)
            {
                return;
            }

            // check for dark calibration
            if (this.m_bIsInDarkCalibration)
            {
                System.IntPtr AddressOfBuffer;
                ushort* pointerToFirstBuffer;
                ushort* pointerToMemory;
                int iOffsetToSet;

                m_Buffers.GetAddress(m_Buffers.Index, out AddressOfBuffer);
                pointerToFirstBuffer = (ushort*)AddressOfBuffer;

                pointerToMemory = m_CalibrationFullBlock;

                // Offsets are in ushorts, so one frame is m_SingleBufferSize / 2. Dark frame n,
                // counted from 1 in iDarkFrameSaved, goes to slot n − 1.
                iOffsetToSet = m_SingleBufferSize / 2 * (this.iDarkFrameSaved - 1);
                pointerToMemory += iOffsetToSet;

                Memory.Copy(pointerToFirstBuffer, pointerToMemory, m_SingleBufferSize);
                return;
            }

            //
            // Memorize data up to the ExpectedFrame
            //
            if (this.m_AcquiredFrames <= m_ExpectedFrames)
            {
                System.IntPtr AddressOfBuffer;
                ushort* pointerToFirstBuffer;
                ushort* pointerToMemory;
                int iOffsetToSet;


                m_Buffers.GetAddress(m_Buffers.Index, out AddressOfBuffer);
                pointerToFirstBuffer = (ushort*)AddressOfBuffer;

                pointerToMemory = this.MemoryFullBlock;

                // Frame n goes to slot n − 1, and a count of 0 also maps to slot 0. With
                // 2,000,000-byte frames, frame 3 starts 2,000,000 ushorts into the block.
                if (this.m_AcquiredFrames > 0)
                    iOffsetToSet = m_SingleBufferSize / 2 * (m_AcquiredFrames - 1);
                else
                    iOffsetToSet = m_SingleBufferSize / 2 * (m_AcquiredFrames);
                pointerToMemory += iOffsetToSet;

                Memory.Copy(pointerToFirstBuffer, pointerToMemory, m_SingleBufferSize);
            }
        }

        //******************************************************************************
        private void UpdateControls()
        {
            // bNotGrabbing needs an idle transfer that exists, but bIdle is also true with no
            // transfer. So Grab and Snap stay disabled until a device exists, while calibration,
            // save and mode buttons are enabled.
            bool bGrabbing = (null != m_Xfer) && m_Xfer.Grabbing;
            bool bNotGrabbing = (null != m_Xfer) && !m_Xfer.Grabbing;
            bool bIdle = (null == m_Xfer) || !m_Xfer.Grabbing;


            button_Grab.Enabled = bNotGrabbing;
            button_Snap.Enabled = bNotGrabbing;
            button_Freeze.Enabled = bGrabbing;

            button_DarkGenerate.Enabled = bIdle;
            button_DarkCalibration.Enabled = bIdle;
            button_SaveBuffer.Enabled = bIdle;

            button_SetMode_0.Enabled = bIdle;
            button_SetMode_1.Enabled = bIdle;
            button_SetMode_2.Enabled = bIdle;
            button_SetMode_3.Enabled = bIdle;
        }

        private void SystemEvents_SessionEnded(object sender, Microsoft.Win32.SessionEndedEventArgs e)
        {
            // Releases the Sapera objects when the Windows session ends; the handler is registered
            // in the Load handler.
            DestroyObjects();
            DisposeObjects();
        }

        private void button_Exit_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Wraps the title in markers, appends the About item to the system menu, and subscribes to
        /// session-end events.
        /// </summary>
        private void GigECameraDemoDlg_Load(object sender, EventArgs e)
        {
            // prepend current title
            this.Text = ">" + this.Text + "<";

            // add "About..." menu item to system menu
            m_SystemMenu = SystemMenu.FromForm(this);
            if (m_SystemMenu != null)
            {
                m_SystemMenu.AppendSeparator();
                m_SystemMenu.AppendMenu(m_AboutID, "About this...");
            }

            // Register to event handler
            Microsoft.Win32.SystemEvents.SessionEnded += new Microsoft.Win32.SessionEndedEventHandler(SystemEvents_SessionEnded);
        }

        private void GigECameraDemoDlg_Paint(object sender, PaintEventArgs e)
        {
        }

        protected unsafe override void WndProc(ref Message msg)
        {
            // WM_SYSCOMMAND
            if (msg.Msg == 0x0112)
            {
                // handle the About menu item
                if (msg.WParam.ToInt32() == m_AboutID)
                {
                    // create and display the about box
                    AboutBox dlg = new AboutBox();
                    // The About box is modal; the dialog is redrawn after it closes.
                    dlg.ShowDialog();
                    // the call below to Invalidate is a safeguard for incorrectly drawn demo.
                    this.Invalidate();
                    this.Update();
                }
            }
            else
            {
                // Every case falls through to base.WndProc at the end, so these messages also get
                // default handling.
                switch (msg.Msg)
                {

                    case WM_CloseApp:
                        try
                        {
                            Application.Exit();
                        }
                        catch { }
                        break;

                    case WM_Connect:
                        // WParam carries the client's window handle. The reply posts the sensor
                        // serial number, converted to an int, in LParam.
                        this.iConnectedClient = (int)msg.WParam;

                        if (iConnectedClient != 0)
                        {
                            PostMessage(this.iConnectedClient, WM_CurrentGrabberSN, 0, System.Convert.ToInt32(this.m_sSensorSerialNumber));
                        }
                        break;

                    case WM_Disconnect:
                        this.iConnectedClient = 0;
                        break;


                    case WM_HideInterface:
                        this.ShowInterfaceMode(WM_HideInterface);
                        break;

                    case WM_ShowFullInterface:
                        this.ShowInterfaceMode(WM_ShowFullInterface);
                        break;

                    case WM_ShowAcqInterface:
                        this.ShowInterfaceMode(WM_ShowAcqInterface);
                        break;

                    case WM_SetFormPosition:
                        this.SetFormPosition((int)msg.WParam, (int)msg.LParam);
                        break;

                    case WM_SelectMode_0:
                        AddLOGMessage("WM_SelectMode_0");
                        // The counts passed here differ from GetDefFrameCount: modes 0, 1 and 4
                        // expect 100 frames, and modes 2 and 3 expect 200.
                        SelectAcqMode(0, 100);
                        break;

                    case WM_SelectMode_1:
                        AddLOGMessage("WM_SelectMode_1");
                        SelectAcqMode(1, 100);
                        break;

                    case WM_SelectMode_2:
                        AddLOGMessage("WM_SelectMode_2");
                        SelectAcqMode(2, 200);
                        break;

                    case WM_SelectMode_3:
                        AddLOGMessage("WM_SelectMode_3");
                        this.SelectAcqMode(3, 200);
                        break;

                    case WM_SelectMode_4:
                        this.SelectAcqMode(4, 100);
                        break;

                    case WM_SelectMode_ALIGN_Open:
                        {
                            AddLOGMessage("WM_SelectMode_ALIGN_Open");
                            this.m_bIsAlignMode = true;
                            this.labelAlignMode.Text = "Align mode";

                            // StopGrab comes first because SelectAcqMode rebuilds the device only
                            // while no grab is running.
                            StopGrab();

                            // WParam 0 selects mode 1 (3D); any other value selects mode 2 (2D);
                            // both use 500 frames.
                            int iRequest = (int)msg.WParam;
                            if (iRequest == 0)
                            {
                                SelectAcqMode(1, 500);
                                this.labelAlignMode.Text = labelAlignMode.Text + " 3D";
                            }
                            else
                            {
                                SelectAcqMode(2, 500);
                                this.labelAlignMode.Text = labelAlignMode.Text + " 2D";
                            }
                            StartGrab();
                        }
                        break;

                    case WM_SelectMode_ALIGN_Close:
                        AddLOGMessage("WM_SelectMode_ALIGN_Close");
                        this.m_bIsAlignMode = false;
                        this.labelAlignMode.Text = "Standard mode";
                        // Leaving align mode restarts the grab with the current device and
                        // settings.
                        StopGrab();
                        StartGrab();
                        break;

                    case WM_ExamSelect:
                        {
                            // WParam is the expected frame count. LParam is the exam id, which
                            // returns in the low 16 bits of the status LParam.
                            this.m_ExpectedFrames = (int)msg.WParam;
                            m_CurrentSelExam = (int)msg.LParam;

                            AddLOGMessage("WM_ExamSelect - m_ExpectedFrames: " + this.m_ExpectedFrames.ToString());
                            AddLOGMessage("WM_ExamSelect - m_CurrentSelExam: " + this.m_CurrentSelExam.ToString());

                            this.labelFrames.Text = "Frames: " + this.m_ExpectedFrames.ToString();
                            LoadConfiguration();
                            // If buffers for the new count cannot be allocated, GenericError is
                            // recorded and the application exits.
                            if (!this.PrepareBuffers(m_ExpectedFrames))
                            {
                                this.SetApplicationError(m_Status_GenericError);
                                Application.Exit();
                            }
                        }
                        break;

                    case WM_SelectMode_ExamPhase:
                        {
                            // Sets phase 1, which gives AcquiredBuffer_1.bin, and makes sure the
                            // image folder exists.
                            m_FolderImages = m_FolderImagPh1;
                            m_iCurrExamPhase = 1;

                            if (!System.IO.Directory.Exists(m_FolderImages))
                            {
                                // create the directory
                                System.IO.Directory.CreateDirectory(m_FolderImages);
                            }
                        }
                        break;

                    case WM_StartAcq:
                        StartGrab();
                        break;

                    case WM_StopAcq:
                        StopGrab();
                        break;

                    case WM_FreezeAcq:
                        FreezeGrab();
                        break;

                    case WM_StartDarkAcquisition:
                        {
                            int iTemp = (int)msg.WParam;

                            // Only WParam 1 turns forced acquisition on; any other value turns it
                            // off.
                            if (iTemp == 1)
                                StartDarkAcquisition(true);
                            else
                                StartDarkAcquisition(false);
                        }
                        break;

                    case WM_SetDataInjection:
                        {
                            int iTemp = (int)msg.WParam;
                            SetDataInjection(iTemp);
                        }
                        break;

                    case WM_SaveAllFramesToSingleBuffer:
                        // Both save messages run RunFullCalibration before writing, so the files
                        // hold corrected frames.
                        SaveBufferToDisk();
                        break;

                    case WM_SaveAllFrameToManyFiles:
                        SaveSingleFilesToDisk();
                        break;

                    case WM_DefectCorrection:
                        {
                            int iResult = 0;
                            AddLOGMessage("Calibration requested (0)");

                            if (m_bIs3DExam)
                            {
                                // Applies only pixel-map correction, without dark or gain. The
                                // last argument is 0 for 3D and 593 for 2D, passed unchanged to
                                // the correction call.
                                AddLOGMessage("Apply 3D calibration (0): " + this.m_FolderSensorFiles + "\\PixelMap_" + this.m_sSensorSerialNumber + ".dat");
                                iResult = m_wDefCorr.LoadFileAndApplyCorrection(m_FolderSensorFiles + "\\PixelMap_" + m_sSensorSerialNumber + ".dat", MemoryFullBlock, m_AcquiredFrames, m_Buffers.Height * m_Buffers.Width * 2, m_bIs3DExam, m_Buffers.Height, 0);
                                // A result of 0 means success and turns the defects panel green;
                                // other codes are only logged.
                                if (iResult == 0)
                                {
                                    this.paneldefects.BackColor = System.Drawing.Color.Lime;
                                }
                                else
                                {
                                    AddLOGMessage("Cannot apply 3D calibration (0): " + iResult.ToString());
                                }
                            }

                            if (!m_bIs3DExam)
                            {
                                AddLOGMessage("Apply 2D calibration (0): " + this.m_FolderSensorFiles + "\\PixelMap_" + this.m_sSensorSerialNumber + ".dat");
                                iResult = m_wDefCorr.LoadFileAndApplyCorrection(m_FolderSensorFiles + "\\PixelMap_" + m_sSensorSerialNumber + ".dat", MemoryFullBlock, m_AcquiredFrames, m_Buffers.Height * m_Buffers.Width * 2, m_bIs3DExam, m_Buffers.Height, 593);
                                if (iResult == 0)
                                {
                                    this.paneldefects.BackColor = System.Drawing.Color.Lime;
                                }
                                else
                                {
                                    AddLOGMessage("Cannot apply 2D calibration (0): " + iResult.ToString());
                                }
                            }
                        }
                        break;

                    case WM_CalibrateAllFrames:
                        RunFullCalibration();
                        break;

                    case WM_DeleteTempFiles:
                        this.DeleteTemporaryFiles();
                        break;

                    case WM_ExamWaitAllFrames:
                        // WParam 0 allows the cycle to close when the level falls back; any other
                        // value requires all expected frames.
                        int iNotWait = (int)msg.WParam;

                        if (iNotWait == 0)
                            m_bCanCloseBeforeLastFrame = true;
                        else
                            m_bCanCloseBeforeLastFrame = false;

                        if (m_bCanCloseBeforeLastFrame)
                            labelCloseBefore.Text = "yes";
                        else
                            labelCloseBefore.Text = "no";

                        break;

                }
            }
            // Forwarding every message keeps normal window behaviour for the handled ones too.
            base.WndProc(ref msg);
        }
        //******************************************************************************
        //
        private unsafe void RunFullCalibration()
        {
            // Order matters: dark subtraction comes before gain scaling, both on the raw frames in
            // MemoryFullBlock, and pixel-map correction runs last. The executed flags skip steps
            // already done for this exposure, but defect correction runs on every call.
            m_bRunningFullCalibration = true;
            SendSensorStatusToApp(true);

            if (!m_DarkCalibExecuted)
            {
                DarkCalibrationExecute();
            }

            // Gain scaling is skipped in align mode.
            if (!m_bIsAlignMode && (!m_GainCalibExecuted))
            {
                Dalsa_GainCalibrationExecute();
            }

            AddLOGMessage("Calibration requested");

            int iResult = 0;

            if (m_bIs3DExam)
            {
                this.AddLOGMessage("Apply 3D calibration: " + m_FolderSensorFiles + "\\PixelMap_" + this.m_sSensorSerialNumber + ".dat");
                iResult = m_wDefCorr.LoadFileAndApplyCorrection(m_FolderSensorFiles + "\\PixelMap_" + m_sSensorSerialNumber + ".dat", MemoryFullBlock, m_AcquiredFrames, m_Buffers.Height * m_Buffers.Width * 2, m_bIs3DExam, m_Buffers.Height, 0);
                if (iResult == 0)
                {
                    this.paneldefects.BackColor = System.Drawing.Color.Lime;
                }
                else
                {
                    AddLOGMessage("Cannot apply 3D calibration: " + iResult.ToString());
                }
            }

            if (!this.m_bIs3DExam)
            {
                AddLOGMessage("Apply 2D calibration: " + m_FolderSensorFiles + "\\PixelMap_" + this.m_sSensorSerialNumber + ".dat");
                iResult = m_wDefCorr.LoadFileAndApplyCorrection(m_FolderSensorFiles + "\\PixelMap_" + m_sSensorSerialNumber + ".dat", MemoryFullBlock, m_AcquiredFrames, m_Buffers.Height * m_Buffers.Width * 2, m_bIs3DExam, m_Buffers.Height, 593);
                if (iResult == 0)
                {
                    this.paneldefects.BackColor = System.Drawing.Color.Lime;
                }
                else
                {
                    AddLOGMessage("Cannot apply 2D calibration: " + iResult.ToString());
                }
            }

            // Bit 10 is cleared without sending a new status; the next status tick reports it.
            m_bRunningFullCalibration = false;
        }

        //******************************************************************************
        //
        //
        private void DeleteTemporaryFiles()
        {
            // Missing folders are created first so the enumerations below find them. Then the
            // top-level files in the images, Slices, buffer, dark, 3D options and 3D images
            // folders are deleted; subfolders and the gain folder are left in place.
            if (!System.IO.Directory.Exists(m_FolderMain))
            {
                // create the directory
                System.IO.Directory.CreateDirectory(m_FolderMain);
            }

            if (!System.IO.Directory.Exists(m_FolderDCalib))
            {
                // create the directory
                System.IO.Directory.CreateDirectory(m_FolderDCalib);
            }

            if (!System.IO.Directory.Exists(m_FolderGCalib))
            {
                // create the directory
                System.IO.Directory.CreateDirectory(m_FolderGCalib);
            }

            if (!System.IO.Directory.Exists(m_Folder3DReconstructionMain))
            {
                // create the directory
                System.IO.Directory.CreateDirectory(m_Folder3DReconstructionMain);
            }

            if (!System.IO.Directory.Exists(m_Folder3DReconstructionImages))
            {
                // create the directory
                System.IO.Directory.CreateDirectory(m_Folder3DReconstructionImages);
            }

            if (!System.IO.Directory.Exists(m_FolderImages))
            {
                // create the directory
                System.IO.Directory.CreateDirectory(m_FolderImages);
            }

            if (!System.IO.Directory.Exists(m_FolderBuffer))
            {
                // create the directory
                System.IO.Directory.CreateDirectory(m_FolderBuffer);
            }

            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(m_FolderImages);
            foreach (System.IO.FileInfo file in di.GetFiles())
            {
                file.Delete();
            }

            if (System.IO.Directory.Exists(m_FolderImages + "\\Slices"))
            {
                System.IO.DirectoryInfo di1 = new System.IO.DirectoryInfo(m_FolderImages + "\\Slices");
                foreach (System.IO.FileInfo file in di1.GetFiles())
                {
                    file.Delete();
                }
            }

            System.IO.DirectoryInfo di2 = new System.IO.DirectoryInfo(m_FolderBuffer);
            foreach (System.IO.FileInfo file in di2.GetFiles())
            {
                file.Delete();
            }


            System.IO.DirectoryInfo di3 = new System.IO.DirectoryInfo(m_FolderDCalib);
            foreach (System.IO.FileInfo file in di3.GetFiles())
            {
                file.Delete();
            }

            System.IO.DirectoryInfo di4 = new System.IO.DirectoryInfo(m_Folder3DReconstructionMain);
            foreach (System.IO.FileInfo file in di4.GetFiles())
            {
                file.Delete();
            }

            System.IO.DirectoryInfo di5 = new System.IO.DirectoryInfo(m_Folder3DReconstructionImages);
            foreach (System.IO.FileInfo file in di5.GetFiles())
            {
                file.Delete();
            }

            // This is normally the same path as m_FolderImages, in which case this pass finds
            // nothing left.
            System.IO.DirectoryInfo di6 = new System.IO.DirectoryInfo(m_FolderImagPh1);
            foreach (System.IO.FileInfo file in di6.GetFiles())
            {
                file.Delete();
            }

            if (System.IO.Directory.Exists(m_FolderImagPh1 + "\\Slices"))
            {
                System.IO.DirectoryInfo di1 = new System.IO.DirectoryInfo(m_FolderImagPh1 + "\\Slices");
                foreach (System.IO.FileInfo file in di1.GetFiles())
                {
                    file.Delete();
                }
            }
        }

        private void timerStart_Tick(object sender, EventArgs e)
        {
            // Runs once: the timer is disabled on its first tick.
            timerStart.Enabled = false;

            this.Cursor = Cursors.WaitCursor;
            bool bError = false;

            // Startup wipes files left by an earlier run before building the device in mode 0.
            DeleteTemporaryFiles();

            DestroyObjects();
            DisposeObjects();

            // Without a sensor, NoSensor is recorded and the application exits.
            if (!CreateNewObjects(0))
            {
                bError = true;
                SetApplicationError(m_Status_NoSensor);
                System.Windows.Forms.Application.Exit();
            }

            if (!bError)
            {
                // The serial number is read only after the device exists; GetDeviceID also stores
                // it in the registry.
                m_sSensorSerialNumber = this.GetDeviceID();
                this.labelSensorSN.Text = "SN: " + m_sSensorSerialNumber.ToString();

                // The mode-0 default of 150 frames sizes the first allocation.
                m_ExpectedFrames = GetDefFrameCount(0);
                PrepareBuffers(m_ExpectedFrames);
            }

            // The placeholder panel is hidden, leaving only the image box.
            PanelImage.Visible = false;
            m_ImageBox.Refresh();

            // Temperature polling starts only now because timerTemp reads from m_AcqDevice.
            timerExists.Enabled = true;
            timerTemp.Enabled = true;

            this.Cursor = Cursors.Default;
        }

        ////////////////////////////////////////////////////////////////////////////////////
        //Exist
        private void timerExists_Tick(object sender, EventArgs e)
        {
        }

////////////////////////////////////////////////////////////////////////////////////
private void button_SetMode_0_Click(object sender, EventArgs e)
{
    // All four mode buttons share this handler, and the mode comes from the Tag, not the button
    // name; button_SetMode_3 carries Tag 2.
    Button btCL = (Button)sender;
    string strID = btCL.Tag.ToString();
    Int16 scInd = Convert.ToInt16(strID);

    SelectAcqMode(scInd, GetDefFrameCount(scInd));
}

//
//
void SelectAcqMode(int iMode, int iNumFrames)
{
    // Status is sent synchronously before and after, so the client sees bit 2 set while the device
    // is rebuilt.
    this.m_bSettingSensorMode = true;
    this.SendSensorStatusToApp(true);

    LoadConfiguration();

    bool bGrabbing = (null != m_Xfer) && m_Xfer.Grabbing;

    // While a grab runs, the device is not rebuilt; only the configuration reload and the status
    // messages happen.
    if (!bGrabbing)
    {
        this.Cursor = Cursors.WaitCursor;

        DestroyObjects();
        DisposeObjects();

        // A failed rebuild records GenericError and asks the application to exit.
        if (!CreateNewObjects(iMode))
        {
            this.SetApplicationError(m_Status_GenericError);
            Application.Exit();
        }

        m_ImageBox.Refresh();

        // A value of -1 keeps the current frame count and buffers; any other value resets counters
        // and reallocates.
        if (iNumFrames != (-1))
        {
            m_AcquiredFrames = -1;
            m_LastAcquiredFrame = -1;
            m_ExpectedFrames = iNumFrames;
            this.labelFrames.Text = "Frames: " + this.m_ExpectedFrames.ToString();

            if (!PrepareBuffers(m_ExpectedFrames))
            {
                this.SetApplicationError(m_Status_GenericError);
                Application.Exit();
            }
        }

        SetFormSize(false);

        this.Cursor = Cursors.Default;
    }

    this.m_bSettingSensorMode = false;
    this.SendSensorStatusToApp(true);
}

void checkBox_InsertData_CheckedChanged(object sender, EventArgs e)
{
	// Checked maps to 1, which turns the test pattern on.
	SetDataInjection(Convert.ToInt32(checkBox_InsertData.Checked));
}

////////////////////////////////////////////////////////////////////////////////////
//
private unsafe void DarkCalibrationGenerate()
{
    this.Cursor = Cursors.WaitCursor;

    this.label_Status.Text = "Generate DarkCalibration";


    ushort* pointerToFirstBuffer;
    ushort* pointerToMemory;
    int iOffsetToSet;

    // Builds a running mean over the dark frames: frame 0 is copied, then frame i updates each
    // pixel to (mean·i + value)/(i+1), truncated. For example, 100, 103 and 106 give 100, then
    // 101, then (202+106)/3 = 102.
    pointerToFirstBuffer = m_CalibrationFullBlock;
    pointerToMemory = m_CalibrationSingleBlock;

    // Stride between dark-frame slots, in ushorts.
    iOffsetToSet = m_Buffers.Height * m_Buffers.Width;

        for (int i = 0; i < (m_Buffers.Height * m_Buffers.Width); i++)
        {
            *pointerToMemory = *pointerToFirstBuffer;
            pointerToFirstBuffer++;
            pointerToMemory++;
        }

        for (int iBuffIndex = 1; iBuffIndex < m_DarkFrameToAcquire; iBuffIndex++)
        {
            pointerToFirstBuffer = m_CalibrationFullBlock;
            pointerToFirstBuffer = pointerToFirstBuffer + (iOffsetToSet * iBuffIndex);
            pointerToMemory = m_CalibrationSingleBlock;

            for (int i = 0; i < (m_Buffers.Height * m_Buffers.Width); i++)
            {
                *pointerToMemory = (ushort)((*pointerToMemory * iBuffIndex + *pointerToFirstBuffer) / (iBuffIndex + 1));
                pointerToFirstBuffer++;
                pointerToMemory++;
            }
        }

    this.label_Status.Text = "";

    this.Cursor = Cursors.Default;
}

////////////////////////////////////////////////////////////////////////////////////
//
private unsafe void SaveCalibToDisk()
{
    this.Cursor = Cursors.WaitCursor;

    // SAVE IN A SINGLE FILE

    // init stream object
    System.IO.FileStream ws;

    // Overwrites DarkBuffer.bin with the averaged dark frame as raw pixel bytes in memory order,
    // without a header.
    ws = new System.IO.FileStream((m_FolderDCalib + "\\DarkBuffer.bin"), System.IO.FileMode.Create,
                                    System.IO.FileAccess.Write);

    byte[] bImgBufferArray;

    // init dimension of an array of byte loaded from file
    bImgBufferArray = new byte[m_SingleBufferSize];

    System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)m_CalibrationSingleBlock, bImgBufferArray, 0, bImgBufferArray.Length);

    ws.Write(bImgBufferArray, 0, bImgBufferArray.Length);

    // close the file stream
    ws.Close();

    this.Cursor = Cursors.Default;

}

////////////////////////////////////////////////////////////////////////////////////
//
private unsafe void Dalsa_GainCalibrationExecute()
{
    this.Cursor = Cursors.WaitCursor;

    m_bGainCalibInProgress = true;
    SendSensorStatusToApp(true);

    this.label_Status.Text = "GainCalibration running";

    ushort* pointerToFirstBuffer;
    int jj, kk;
    ushort us;
    float usVal;

    int iSizeToLoad;
    string sGainFileName;

    // check for exact gain calib file
    //
    if (m_bIs3DExam)
        sGainFileName = m_FolderGCalib + "\\FGainCalib_3D_";
    else
    {
        // The 2D file name gains a frame-rate suffix only when m_2DFrameRate differs from the
        // default. The serial number and .bin are then appended; for example, 3D gives
        // FGainCalib_3D_<serial>.bin.
        if (this.m_2DFrameRate == m_2DDefFrameRate)
            sGainFileName = m_FolderGCalib + "\\FGainCalib_2D_";
        else
            sGainFileName = m_FolderGCalib + "\\FGainCalib_2D_" + this.m_2DFrameRate.ToString() + "_";
    }

    sGainFileName = sGainFileName + m_sSensorSerialNumber + ".bin";

    // check for exact gain calib file
    if (System.IO.File.Exists(sGainFileName))
    {
        // The file holds one 16-bit gain value per pixel, read as one frame's worth of bytes.
        iSizeToLoad = m_Buffers.Height * m_Buffers.Width * 2;
        byte[] tempbyte1 = new byte[iSizeToLoad];

        System.IO.FileStream ws = new System.IO.FileStream(sGainFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);

        ws.Read(tempbyte1, 0, iSizeToLoad);
        ws.Close();

        ushort[] gainArray = new ushort[(iSizeToLoad / 2)];

        // byteBuffer to array gainArray
        System.Buffer.BlockCopy(tempbyte1, 0, gainArray, 0, iSizeToLoad);

        int iSingleBufferLength = m_Buffers.Height * m_Buffers.Width;
        float rTotInsert = 0.0F;

        // Find center gray level value
        for (jj = 0; jj < iSingleBufferLength; jj++)
        {
            rTotInsert += gainArray[jj];
        }

        // rTotInsert is the mean gain value over all pixels.
        rTotInsert = rTotInsert / iSingleBufferLength;

        // find peak level
        ushort iMaxValue = 0;
        ushort iTempValue = 0;
        // The target level set after this loop is halfway between the mean and the peak gain; a
        // mean of 1000 and a peak of 1400 give 1200.
        for (jj = 0; jj < iSingleBufferLength; jj++)
        {
            iTempValue = gainArray[jj];
            if (iTempValue > iMaxValue)
                iMaxValue = iTempValue;
        }

        // set half peak level
        this.m_GainMultiplyVal = rTotInsert + ((iMaxValue - rTotInsert) / 2);

        // do gain calib here.
        for (kk = 0; kk < m_AcquiredFrames; kk++)
        {

            // Each pixel becomes raw / gain × target, capped at 16383, and zero-gain pixels become
            // 0. For example, raw 500 with gain 1000 and target 1200 gives 600.
            pointerToFirstBuffer = this.MemoryFullBlock;
            pointerToFirstBuffer = pointerToFirstBuffer + (iSingleBufferLength * kk);

            for (jj = 0; jj < iSingleBufferLength; jj++)
            {
                if (gainArray[jj] != 0)
                    usVal = (float)*pointerToFirstBuffer / gainArray[jj];
                else
                    usVal = 0;
                usVal = usVal * this.m_GainMultiplyVal;
                us = (ushort)Math.Min(usVal, 16383F);

                if (us < 0)
                    us = 0;
                else if (us > 16383)
                    us = 16383;

                *pointerToFirstBuffer = us;
                pointerToFirstBuffer++;
            }
        }
    }

    this.label_Status.Text = "";

    m_bGainCalibInProgress = false;
    // Marking the step done stops RunFullCalibration from scaling the same frames again.
    m_GainCalibExecuted = true;
    this.Cursor = Cursors.Default;
}

////////////////////////////////////////////////////////////////////////////////////
//
private unsafe void GainCalibrationExecute()
{
    // Variant used by the Calibrate frames button. It reads GainCalib_*.bin as one 32-bit float
    // per pixel and multiplies each raw pixel by it, capped at 16383; raw 500 with gain 1.2 gives
    // 600.
    this.Cursor = Cursors.WaitCursor;

    m_bGainCalibInProgress = true;
    SendSensorStatusToApp(true);

    this.label_Status.Text = "GainCalibration running";

    ushort* pointerToFirstBuffer;
    int ii, lSizePx;
    int kk;
    ushort us;

    int iSizeToLoad;
    string sGainFileName;

    if (m_bIs3DExam)
        sGainFileName = m_FolderGCalib + "\\GainCalib_3D_";
    else
        sGainFileName = m_FolderGCalib + "\\GainCalib_2D_";

    sGainFileName = sGainFileName + m_sSensorSerialNumber + ".bin";

    if (System.IO.File.Exists(sGainFileName))
    {
        // The file is read as four bytes per pixel, one frame's worth.
        iSizeToLoad = m_Buffers.Height * m_Buffers.Width * 4;

        byte[] tempbyte = new byte[iSizeToLoad];
        System.IO.FileStream ws = new System.IO.FileStream(sGainFileName, System.IO.FileMode.Open,
                                            System.IO.FileAccess.Read);

        ws.Read(tempbyte, 0, iSizeToLoad);
        ws.Close();

        float[] gainArray = new float[(iSizeToLoad / 4)];

        // byteBuffer to floatBuffer
        System.Buffer.BlockCopy(tempbyte, 0, gainArray, 0, iSizeToLoad);

        lSizePx = m_Buffers.Height * m_Buffers.Width;

        // Scales the first m_AcquiredFrames frames of MemoryFullBlock.
        for (kk = 0; kk < m_AcquiredFrames; kk++)
        {
            pointerToFirstBuffer = this.MemoryFullBlock;
            pointerToFirstBuffer = pointerToFirstBuffer + (lSizePx * kk);

            for (ii = 0; ii < lSizePx; ii++)
            {
                us = (ushort)Math.Min(*pointerToFirstBuffer * gainArray[ii], 16383F);

                if (us < 0)
                    us = 0;
                else if (us > 16383)
                    us = 16383;

                *pointerToFirstBuffer = us;
                pointerToFirstBuffer++;
            }
        }
    }

    this.label_Status.Text = "";

    m_bGainCalibInProgress = false;
    m_GainCalibExecuted = true;
    this.Cursor = Cursors.Default;
}

////////////////////////////////////////////////////////////////////////////////////
//
private unsafe void DarkCalibrationExecute()
{
    this.Cursor = Cursors.WaitCursor;

    m_bDarkCalibInProgress = true;
    this.label_Status.Text = "DarkCalibration running";

    ushort* pointerToFirstBuffer;
    ushort* pointerToMemory;
    int ii;

    int iSingleBufferLength = m_Buffers.Height * m_Buffers.Width;


    // Subtracts the averaged dark frame from each of the first m_LastAcquiredFrame frames,
    // clamping to 0..16383; raw 90 minus dark 102 gives 0.
    for (int kk = 0; kk < this.m_LastAcquiredFrame; kk++)
    {
        pointerToMemory = m_CalibrationSingleBlock;

        pointerToFirstBuffer = MemoryFullBlock;
        pointerToFirstBuffer = pointerToFirstBuffer + (iSingleBufferLength * kk);

        int iPixelResult;
        unsafe
        {
            for (ii = 0; ii < iSingleBufferLength; ii++)
            {
                iPixelResult = *pointerToFirstBuffer - *pointerToMemory;
                if (iPixelResult < 0)
                    iPixelResult = 0;
                else if (iPixelResult > 16383)
                    iPixelResult = 16383;
                *pointerToFirstBuffer = (ushort)iPixelResult;

                pointerToMemory++;
                pointerToFirstBuffer++;
            }
        }
    }

    this.label_Status.Text = "";

    m_bDarkCalibInProgress = false;
    m_DarkCalibExecuted = true;
    this.Cursor = Cursors.Default;
}

////////////////////////////////////////////////////////////////////////////////////
private void button_DarkCalibration_Click(object sender, EventArgs e)
{
    // Unlike RunFullCalibration, this checks no executed flags, so every click subtracts and
    // scales again.
    DarkCalibrationExecute();
    GainCalibrationExecute();
}

////////////////////////////////////////////////////////////////////////////////////
//
private unsafe void SaveBufferToDisk()
{
    AddLOGMessage("SaveBufferToDisk - Prepare to Save");
    // Calibration runs first, so the file holds corrected frames.
    this.RunFullCalibration();

    this.Cursor = Cursors.WaitCursor;

    m_bSavingInProgress = true;
    SendSensorStatusToApp(true);

    this.label_Status.Text = "Saving buffers";
    // DoEvents lets the status label paint before the blocking copy and write.
    System.Windows.Forms.Application.DoEvents();

    // Prepare to save all memorized frames
    System.IO.FileStream ws;
    // One file per exam phase, overwritten on every save.
    ws = new System.IO.FileStream(m_FolderBuffer + "\\AcquiredBuffer_" + m_iCurrExamPhase.ToString() + ".bin", System.IO.FileMode.Create,
                                    System.IO.FileAccess.Write);

    int iBufferSize;
    // Size is frames × frame bytes, clamped to the allocated total; before any exposure
    // m_LastAcquiredFrame is -1, which gives 0 bytes.
    iBufferSize = m_SingleBufferSize * this.m_LastAcquiredFrame;

    if (iBufferSize > m_FullMemoryBufferSize)
    {
        iBufferSize = m_FullMemoryBufferSize;
    }
    else if (iBufferSize < 0)
    {
        // no frame stored yet
        iBufferSize = 0;
    }

    AddLOGMessage("SaveBufferToDisk - Buffer size: " + iBufferSize.ToString());
    byte[] bImgBufferArray = new byte[iBufferSize];


    System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)MemoryFullBlock, bImgBufferArray, 0, bImgBufferArray.Length);

    ws.Write(bImgBufferArray, 0, bImgBufferArray.Length);

    // close the file stream
    ws.Close();
    AddLOGMessage("SaveBufferToDisk - Save Done");

    this.label_Status.Text = "";

    m_bSavingInProgress = false;
    this.Cursor = Cursors.Default;
}

////////////////////////////////////////////////////////////////////////////////////
//
private unsafe void SaveSingleFilesToDisk()
{
    AddLOGMessage("SaveSingleFilesToDisk - Requested");
    this.RunFullCalibration();

    this.Cursor = Cursors.WaitCursor;

    m_bSavingInProgress = true;
    SendSensorStatusToApp(true);

    this.label_Status.Text = "Saving buffers to single files";
    System.Windows.Forms.Application.DoEvents();

    // Prepare to save all memorized frames
    AddLOGMessage("SaveSingleFilesToDisk - Executing for frames count: " + m_LastAcquiredFrame.ToString());

    ushort* pointerToFirstBuffer;

    byte[] bImgBufferArray = new byte[m_SingleBufferSize];

    // One file per frame, named with a four-digit zero-padded index: frame 7 becomes
    // Image_0007.bin.
    for (int kk = 0; kk < m_LastAcquiredFrame; kk++)
    {
        pointerToFirstBuffer = MemoryFullBlock;
        pointerToFirstBuffer = pointerToFirstBuffer + ((m_SingleBufferSize / 2) * kk);

        System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)pointerToFirstBuffer, bImgBufferArray, 0, bImgBufferArray.Length);

        string strSlideNo = kk.ToString();
        while (strSlideNo.Length < 4)
            strSlideNo = "0" + strSlideNo;

        System.IO.FileStream ws;
        ws = new System.IO.FileStream(m_FolderImages + "\\Image_" + strSlideNo + ".bin", System.IO.FileMode.Create,
                                        System.IO.FileAccess.Write);

        ws.Write(bImgBufferArray, 0, bImgBufferArray.Length);
        ws.Close();
    }

    AddLOGMessage("SaveSingleFilesToDisk - Done");

    this.label_Status.Text = "";

    m_bSavingInProgress = false;
    this.Cursor = Cursors.Default;
}

////////////////////////////////////////////////////////////////////////////////////
private void button_SaveBuffer_Click(object sender, EventArgs e)
{
    // Both saves call RunFullCalibration. The executed flags keep the second call from repeating
    // dark and gain, but defect correction runs again.
    SaveBufferToDisk();
    SaveSingleFilesToDisk();
}

////////////////////////////////////////////////////////////////////////////////////
private void button_DarkGenerate_Click(object sender, EventArgs e)
{
    // Rebuilds the dark average from whatever the dark block currently holds and rewrites
    // DarkBuffer.bin.
    this.DarkCalibrationGenerate();
    this.SaveCalibToDisk();
}

////////////////////////////////////////////////////////////////////////////////////
//
private void SetDataInjection(int iMode)
{
    // Only 1 turns the test pattern on; any other value turns it off.
    this.bInsertDummyData = (iMode == 1);
}

////////////////////////////////////////////////////////////////////////////////////
//
private void ShowInterfaceMode(int iMode)
{
    // Full mode shows the bordered dialog with the toolbar and command panel; acquisition mode
    // shows only the image area on black, without border or toolbar. Hide only makes the window
    // invisible.
    switch (iMode)
    {
        case WM_HideInterface:
            this.Visible = false;
            break;

        case WM_ShowFullInterface:
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.toolStrip_main.Visible = true;
            // Centering uses the width from before the change two lines below.
            this.Left = (Screen.PrimaryScreen.Bounds.Width - this.Width) / 2;
            this.Top = (Screen.PrimaryScreen.Bounds.Height - this.Height) / 2;
            this.Width = PanelImage.Left * 2 + PanelImage.Width + panel_Commands.Width + 16;
            this.BackColor = Color.LightGray;
            this.Visible = true;
            break;

        case WM_ShowAcqInterface:
            this.FormBorderStyle = FormBorderStyle.None;
            this.toolStrip_main.Visible = false;
            this.Width = PanelImage.Left * 2 + PanelImage.Width;
            this.BackColor = Color.Black;
            this.Visible = true;
            break;

        default:
            break;
    }
}

////////////////////////////////////////////////////////////////////////////////////
//
private void SetFormPosition(int iLeft, int iTop)
{
    this.Left = iLeft;
    this.Top = iTop;
}

////////////////////////////////////////////////////////////////////////////////////
//
private void SetFormSize(bool bInitial)
{
    // Only the startup call changes anything.
    if (bInitial)
    {
        string strKey = System.Environment.CommandLine.ToString();
        // When the command line contains a fixed marker after its start, the full dialog is
        // centred. Otherwise the window is borderless, image-only and placed at 10000,10000, off
        // the visible area, until a show or position message moves it.
        if (strKey.IndexOf(">>28Luca Rinaldi04<<") > 0)
        {
            this.Left = (Screen.PrimaryScreen.Bounds.Width - this.Width) / 2;
            this.Top = (Screen.PrimaryScreen.Bounds.Height - this.Height) / 2;
        }
        else
        {
            this.BackColor = Color.Black;
            PanelImage.BackColor = Color.Black;
            this.FormBorderStyle = FormBorderStyle.None;
            this.toolStrip_main.Visible = false;
            this.Width = PanelImage.Left * 2 + PanelImage.Width;
            this.Left = 10000;
            this.Top = 10000;
        }
    }
}

////////////////////////////////////////////////////////////////////////////////////
private void button1_Click(object sender, EventArgs e)
{
    Reconstruction.MyMessage("Pippo");
}

////////////////////////////////////////////////////////////////////////////////////
private unsafe void button2_Click(object sender, EventArgs e)
{
    string sFileIni = m_Folder3DReconstructionMain + "\\Parameters.ini";

    System.Windows.Forms.MessageBox.Show(sFileIni);

    // The same frame block is passed as both buffer arguments, with Parameters.ini from the 3D
    // options folder; the returned code is shown.
    ushort* pointerNat = MemoryFullBlock;
    ushort* pointerMir = MemoryFullBlock;
    int buffSign = 1;


    int iRes = Reconstruction.Build3DProject(pointerNat, pointerMir, sFileIni, buffSign);

    System.Windows.Forms.MessageBox.Show("Result: " + iRes.ToString());
}

////////////////////////////////////////////////////////////////////////////////////
//
private void SendSensorStatusToApp(bool bUseSend)
{
    // Does nothing without a client.
    if (this.iConnectedClient != 0)
    {
        bool bGrabbing = (null != m_Xfer) && m_Xfer.Grabbing;
        bool bNotGrabbing = (null != m_Xfer) && !m_Xfer.Grabbing;

        // Packs the state into WParam: bit 0 grabbing, 1 idle with a transfer, 2 setting mode, 3
        // server available, 4 3D, 5 external trigger, 6 saving, 7 dark calibration, 8 gain
        // calibration, 9 X-ray on, 10 full calibration. For example, an idle 3D sensor with a
        // server gives 2 + 8 + 16 = 26.
        int iRes = System.Convert.ToUInt16(bGrabbing) + (System.Convert.ToUInt16(bNotGrabbing) << 1) +
                    (System.Convert.ToUInt16(m_bSettingSensorMode) << 2) + (System.Convert.ToUInt16(m_bServerAvailable) << 3) +
                    (System.Convert.ToUInt16(m_bIs3DExam) << 4) + (System.Convert.ToUInt16(m_bExternalTrigger) << 5) +
                    (System.Convert.ToUInt16(m_bSavingInProgress) << 6) + (System.Convert.ToUInt16(m_bDarkCalibInProgress) << 7) +
                    (System.Convert.ToUInt16(m_bGainCalibInProgress) << 8) + (System.Convert.ToUInt16(m_bXRayOn) << 9) +
                    (System.Convert.ToUInt16(m_bRunningFullCalibration) << 10);

        // LParam carries the expected frames in the high 16 bits and the exam id in the low 16;
        // 150 frames and exam 2 give 150 × 65536 + 2 = 9830402.
        int iRes1 = (this.m_ExpectedFrames << 16) + this.m_CurrentSelExam;

        // Mode changes and calibration steps send synchronously; the 250 ms status timer posts.
        if (bUseSend)
            SendMessage(this.iConnectedClient, WM_MachineStatus, iRes, iRes1);

        else
            PostMessage(this.iConnectedClient, WM_MachineStatus, iRes, iRes1);

        // During exposure, the current and expected frame counts follow every status message.
        if (this.m_bXRayOn)
        {
            PostMessage(this.iConnectedClient, WM_CurrentGrabbedFrame, m_AcquiredFrames, m_ExpectedFrames);
        }
    }
}

////////////////////////////////////////////////////////////////////////////////////////
//
private void timerSysStatus_Tick(object sender, EventArgs e)
{
    // Runs every 250 ms from startup and posts so the UI thread never waits on the client.
    SendSensorStatusToApp(false);
}

////////////////////////////////////////////////////////////////////////////////////////
//
private delegate void StringParameterDelegate(string value);
public void Update_Label_Seconds(string value)
{
    // Called from the clock thread; BeginInvoke re-enters this method on the UI thread without
    // waiting.
    if (this.InvokeRequired)
    {
        StringParameterDelegate d = new StringParameterDelegate(Update_Label_Seconds);
        this.BeginInvoke(d, new object[] { value });
    }
    else
    {
        this.label_seconds.Text = value + " seconds";
    }
}

////////////////////////////////////////////////////////////////////////////////////////
//
private delegate void ProgressBarDelegate(int value);
public void Update_ProgressBar(int value)
{
    if (this.InvokeRequired)
    {
        ProgressBarDelegate d = new ProgressBarDelegate(Update_ProgressBar);
        this.BeginInvoke(d, new object[] { value });
    }
    else
    {
        // Values at or above Maximum are ignored, so the bar stops at Maximum − 1.
        if (value < progressBar1.Maximum)
            progressBar1.Value = value;
    }
}

private void Thread_Clock()
{
    // Loops until the process ends; as a background thread it does not keep the application alive.
    while (true)
    {
        clock_seconds++;
        Update_Label_Seconds(clock_seconds.ToString());
        Update_ProgressBar(clock_seconds);

        System.Threading.Thread.Sleep(1000);
    }
}

private void StartThread()
{
    Thread t = new Thread(new ThreadStart(Thread_Clock));
    t.IsBackground = true;
    t.Start();
}

private void button_Thread_Click(object sender, EventArgs e)
{
    StartThread();
    // Disabling the button after one start keeps a single clock thread.
    button_Thread.Enabled = false;
}

////////////////////////////////////////////////////////////////////////////////////////
//
string GetDeviceID()
{
    string sTemp;

    // Reads the DeviceID feature as a string and stores it as SensorSN on every call.
    this.m_AcqDevice.GetFeatureValue("DeviceID", out sTemp);

    ModifyRegistry reg = new ModifyRegistry();
    reg.SubKey = m_RegistryKey;				//will be created, because it not exist
    reg.ShowError = false;
    reg.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
    reg.Write("SensorSN", sTemp);

    return sTemp;
}

////////////////////////////////////////////////////////////////////////////////////////
//
private void button3_Click(object sender, EventArgs e)
{
    string sTemp = GetDeviceID();

    System.Windows.Forms.MessageBox.Show("Device ID: " + sTemp);
}

private void timerTemp_Tick(object sender, EventArgs e)
{
    // The timer is stopped while the device is read so ticks cannot overlap, and the interval is
    // raised to at least 5000 ms after the first tick.
    System.Windows.Forms.Timer ts = (System.Windows.Forms.Timer)sender;
    ts.Enabled = false;
    if (ts.Interval < 5000)
    {
        ts.Interval = 5000;
    }

    double dTemp;

    // device temperature
    this.m_AcqDevice.GetFeatureValue("TemperatureAbs", out dTemp);
    this.labelTemperature.Text = dTemp.ToString();

    if (this.iConnectedClient != 0)
    {
        // The temperature is truncated into WParam as a ushort; 41.7 becomes 41.
        PostMessage(iConnectedClient, WM_CurrentGrabberTemp, (ushort)dTemp, 0);
    }

    ts.Enabled = true;
}

private void paneldefects_DoubleClick(object sender, EventArgs e)
{
}

private void timerChkFrames_Tick(object sender, EventArgs e)
{
    long timeDiff;

    // While X-ray is off the timestamp is kept current, so timeDiff stays near 0.
    if (!m_bXRayOn)
        m_iTimeLastXRay = System.DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

    timeDiff = (System.DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond) - m_iTimeLastXRay;

    this.labelAlignMode.Text = timeDiff.ToString();

    // If no frame arrives for more than 500 ms during exposure, a close is forced with bCloseNow.
    // That still goes through the return counter, so it takes m_ImgAveEndMax + 1 such ticks unless
    // frames resume.
    if (m_bXRayOn && (timeDiff > 500))
    {
        VerifyAcquisitionCycleFinished(0, true);
    }
}

private void panel_Commands_DoubleClick(object sender, EventArgs e)
{
    // Widens the window enough to show the log text box next to the command panel.
    this.Width = PanelImage.Left * 2 + PanelImage.Width + panel_Commands.Width + tbLOG.Width + 16;
}

        ////////////////////////////////////////////////////////////////////////////////////////
        // Designer support

        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ToolStrip toolStrip_main;
        private System.Windows.Forms.ToolStripLabel StatusLabel;
        private System.Windows.Forms.ToolStripLabel StatusLabelInfo;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripLabel PixelLabel;
        private System.Windows.Forms.ToolStripLabel PixelDataValue;
        private System.Windows.Forms.ToolStripLabel StatusLabelInfoTrash;
        private System.Windows.Forms.Panel panel_Commands;
        private System.Windows.Forms.GroupBox groupBox_File_Control;
        private System.Windows.Forms.GroupBox groupBox_Acquisition_Control;
        private System.Windows.Forms.Button button_Freeze;
        private System.Windows.Forms.Button button_Grab;
        private System.Windows.Forms.Button button_Snap;
        private System.Windows.Forms.Button button_Exit;
        private System.Windows.Forms.Panel PanelImage;
        /// <summary>
        /// timerStart fires once after 250 ms to build the device; timerSysStatus (250 ms) and
        /// timerChkFrames run from startup; timerTemp is started after the device exists.
        /// </summary>
        private System.Windows.Forms.Timer timerStart;
        private System.Windows.Forms.Timer timerExists;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button button_SetMode_3;
        private System.Windows.Forms.Button button_SetMode_2;
        private System.Windows.Forms.Button button_SetMode_1;
        private System.Windows.Forms.Button button_SetMode_0;
        private System.Windows.Forms.Panel PanelXRay;
        private System.Windows.Forms.CheckBox checkBox_InsertData;
        private System.Windows.Forms.Label labelFrames;
        private System.Windows.Forms.Label labelAcquired;
        private System.Windows.Forms.Button button_SaveBuffer;
        private System.Windows.Forms.Button button_DarkGenerate;
        private System.Windows.Forms.Button button_DarkCalibration;
        private System.Windows.Forms.Label label_FrameRate;
        private System.Windows.Forms.Label label_Status;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Timer timerSysStatus;
        private System.Windows.Forms.Label label_seconds;
        private System.Windows.Forms.Button button_Thread;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Label labelAlignMode;
        private System.Windows.Forms.Label labelTemperature;
        private System.Windows.Forms.Timer timerTemp;
        private System.Windows.Forms.Label labelCloseBefore;
        private System.Windows.Forms.Label labelFrameSize;
        private System.Windows.Forms.Label labelGain3D;
        private System.Windows.Forms.Label labelGain2D;
        private System.Windows.Forms.Panel paneldefects;
        private System.Windows.Forms.Label labelSensorSN;
        private System.Windows.Forms.Label labelImageAverage;
        private System.Windows.Forms.Label labelReceived;
        private System.Windows.Forms.Label labelacqfinished;
        private System.Windows.Forms.Timer timerChkFrames;
        private System.Windows.Forms.Label labelRefAve;
        private System.Windows.Forms.Label labelTiming3D;
        private System.Windows.Forms.Label labelTiming2D;
        private System.Windows.Forms.TextBox tbLOG;

        /// <summary>
        /// Only designer components are released here; Sapera objects and native blocks are freed
        /// in the FormClosing handler.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The four mode buttons share one Click handler and pass their mode
        /// number through Tag.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(xView3DDlg));
            this.toolStrip_main = new System.Windows.Forms.ToolStrip();
            this.StatusLabel = new System.Windows.Forms.ToolStripLabel();
            this.StatusLabelInfo = new System.Windows.Forms.ToolStripLabel();
            this.StatusLabelInfoTrash = new System.Windows.Forms.ToolStripLabel();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.PixelLabel = new System.Windows.Forms.ToolStripLabel();
            this.PixelDataValue = new System.Windows.Forms.ToolStripLabel();
            this.panel_Commands = new System.Windows.Forms.Panel();
            this.labelTiming3D = new System.Windows.Forms.Label();
            this.labelTiming2D = new System.Windows.Forms.Label();
            this.labelRefAve = new System.Windows.Forms.Label();
            this.labelacqfinished = new System.Windows.Forms.Label();
            this.labelReceived = new System.Windows.Forms.Label();
            this.labelImageAverage = new System.Windows.Forms.Label();
            this.labelSensorSN = new System.Windows.Forms.Label();
            this.paneldefects = new System.Windows.Forms.Panel();
            this.labelGain3D = new System.Windows.Forms.Label();
            this.labelGain2D = new System.Windows.Forms.Label();
            this.labelFrameSize = new System.Windows.Forms.Label();
            this.labelCloseBefore = new System.Windows.Forms.Label();
            this.labelTemperature = new System.Windows.Forms.Label();
            this.labelAlignMode = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.button_Thread = new System.Windows.Forms.Button();
            this.label_seconds = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.label_Status = new System.Windows.Forms.Label();
            this.label_FrameRate = new System.Windows.Forms.Label();
            this.checkBox_InsertData = new System.Windows.Forms.CheckBox();
            this.labelAcquired = new System.Windows.Forms.Label();
            this.PanelXRay = new System.Windows.Forms.Panel();
            this.labelFrames = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.button_SetMode_3 = new System.Windows.Forms.Button();
            this.button_SetMode_2 = new System.Windows.Forms.Button();
            this.button_SetMode_1 = new System.Windows.Forms.Button();
            this.button_SetMode_0 = new System.Windows.Forms.Button();
            this.groupBox_File_Control = new System.Windows.Forms.GroupBox();
            this.button_SaveBuffer = new System.Windows.Forms.Button();
            this.button_DarkCalibration = new System.Windows.Forms.Button();
            this.button_DarkGenerate = new System.Windows.Forms.Button();
            this.groupBox_Acquisition_Control = new System.Windows.Forms.GroupBox();
            this.button_Freeze = new System.Windows.Forms.Button();
            this.button_Grab = new System.Windows.Forms.Button();
            this.button_Snap = new System.Windows.Forms.Button();
            this.button_Exit = new System.Windows.Forms.Button();
            this.PanelImage = new System.Windows.Forms.Panel();
            this.timerStart = new System.Windows.Forms.Timer(this.components);
            this.timerExists = new System.Windows.Forms.Timer(this.components);
            this.timerSysStatus = new System.Windows.Forms.Timer(this.components);
            this.timerTemp = new System.Windows.Forms.Timer(this.components);
            this.timerChkFrames = new System.Windows.Forms.Timer(this.components);
            this.tbLOG = new System.Windows.Forms.TextBox();
            this.toolStrip_main.SuspendLayout();
            this.panel_Commands.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox_File_Control.SuspendLayout();
            this.groupBox_Acquisition_Control.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip_main
            // 
            this.toolStrip_main.Dock = System.Windows.Forms.DockStyle.None;
            this.toolStrip_main.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.StatusLabel,
            this.StatusLabelInfo,
            this.StatusLabelInfoTrash,
            this.toolStripSeparator1,
            this.PixelLabel,
            this.PixelDataValue});
            this.toolStrip_main.Location = new System.Drawing.Point(0, 365);
            this.toolStrip_main.Name = "toolStrip_main";
            this.toolStrip_main.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.toolStrip_main.Size = new System.Drawing.Size(241, 25);
            this.toolStrip_main.TabIndex = 10;
            this.toolStrip_main.Text = "toolStrip_main";
            // 
            // StatusLabel
            // 
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(45, 22);
            this.StatusLabel.Text = "Status :";
            // 
            // StatusLabelInfo
            // 
            this.StatusLabelInfo.Name = "StatusLabelInfo";
            this.StatusLabelInfo.Size = new System.Drawing.Size(49, 22);
            this.StatusLabelInfo.Text = "nothing";
            // 
            // StatusLabelInfoTrash
            // 
            this.StatusLabelInfoTrash.Name = "StatusLabelInfoTrash";
            this.StatusLabelInfoTrash.Size = new System.Drawing.Size(0, 22);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // PixelLabel
            // 
            this.PixelLabel.Name = "PixelLabel";
            this.PixelLabel.Size = new System.Drawing.Size(37, 22);
            this.PixelLabel.Text = "Pixel :";
            // 
            // PixelDataValue
            // 
            this.PixelDataValue.Name = "PixelDataValue";
            this.PixelDataValue.Size = new System.Drawing.Size(92, 22);
            this.PixelDataValue.Text = "Data not avaible";
            // 
            // panel_Commands
            // 
            this.panel_Commands.Controls.Add(this.labelTiming3D);
            this.panel_Commands.Controls.Add(this.labelTiming2D);
            this.panel_Commands.Controls.Add(this.labelRefAve);
            this.panel_Commands.Controls.Add(this.labelacqfinished);
            this.panel_Commands.Controls.Add(this.labelReceived);
            this.panel_Commands.Controls.Add(this.labelImageAverage);
            this.panel_Commands.Controls.Add(this.labelSensorSN);
            this.panel_Commands.Controls.Add(this.paneldefects);
            this.panel_Commands.Controls.Add(this.labelGain3D);
            this.panel_Commands.Controls.Add(this.labelGain2D);
            this.panel_Commands.Controls.Add(this.labelFrameSize);
            this.panel_Commands.Controls.Add(this.labelCloseBefore);
            this.panel_Commands.Controls.Add(this.labelTemperature);
            this.panel_Commands.Controls.Add(this.labelAlignMode);
            this.panel_Commands.Controls.Add(this.button3);
            this.panel_Commands.Controls.Add(this.progressBar1);
            this.panel_Commands.Controls.Add(this.button_Thread);
            this.panel_Commands.Controls.Add(this.label_seconds);
            this.panel_Commands.Controls.Add(this.button2);
            this.panel_Commands.Controls.Add(this.button1);
            this.panel_Commands.Controls.Add(this.label_Status);
            this.panel_Commands.Controls.Add(this.label_FrameRate);
            this.panel_Commands.Controls.Add(this.checkBox_InsertData);
            this.panel_Commands.Controls.Add(this.labelAcquired);
            this.panel_Commands.Controls.Add(this.PanelXRay);
            this.panel_Commands.Controls.Add(this.labelFrames);
            this.panel_Commands.Controls.Add(this.groupBox3);
            this.panel_Commands.Controls.Add(this.groupBox_File_Control);
            this.panel_Commands.Controls.Add(this.groupBox_Acquisition_Control);
            this.panel_Commands.Controls.Add(this.button_Exit);
            this.panel_Commands.Location = new System.Drawing.Point(364, 6);
            this.panel_Commands.Name = "panel_Commands";
            this.panel_Commands.Size = new System.Drawing.Size(299, 359);
            this.panel_Commands.TabIndex = 11;
            this.panel_Commands.DoubleClick += new System.EventHandler(this.panel_Commands_DoubleClick);
            // 
            // labelTiming3D
            // 
            this.labelTiming3D.AutoSize = true;
            this.labelTiming3D.Location = new System.Drawing.Point(134, 284);
            this.labelTiming3D.Name = "labelTiming3D";
            this.labelTiming3D.Size = new System.Drawing.Size(31, 13);
            this.labelTiming3D.TabIndex = 38;
            this.labelTiming3D.Text = "????";
            // 
            // labelTiming2D
            // 
            this.labelTiming2D.AutoSize = true;
            this.labelTiming2D.Location = new System.Drawing.Point(134, 264);
            this.labelTiming2D.Name = "labelTiming2D";
            this.labelTiming2D.Size = new System.Drawing.Size(31, 13);
            this.labelTiming2D.TabIndex = 37;
            this.labelTiming2D.Text = "????";
            // 
            // labelRefAve
            // 
            this.labelRefAve.AutoSize = true;
            this.labelRefAve.Location = new System.Drawing.Point(220, 146);
            this.labelRefAve.Name = "labelRefAve";
            this.labelRefAve.Size = new System.Drawing.Size(55, 13);
            this.labelRefAve.TabIndex = 36;
            this.labelRefAve.Text = "???? AVE";
            // 
            // labelacqfinished
            // 
            this.labelacqfinished.AutoSize = true;
            this.labelacqfinished.Location = new System.Drawing.Point(133, 246);
            this.labelacqfinished.Name = "labelacqfinished";
            this.labelacqfinished.Size = new System.Drawing.Size(31, 13);
            this.labelacqfinished.TabIndex = 35;
            this.labelacqfinished.Text = "????";
            // 
            // labelReceived
            // 
            this.labelReceived.AutoSize = true;
            this.labelReceived.Location = new System.Drawing.Point(220, 67);
            this.labelReceived.Name = "labelReceived";
            this.labelReceived.Size = new System.Drawing.Size(49, 13);
            this.labelReceived.TabIndex = 34;
            this.labelReceived.Text = "???? rcv";
            // 
            // labelImageAverage
            // 
            this.labelImageAverage.AutoSize = true;
            this.labelImageAverage.Location = new System.Drawing.Point(220, 130);
            this.labelImageAverage.Name = "labelImageAverage";
            this.labelImageAverage.Size = new System.Drawing.Size(55, 13);
            this.labelImageAverage.TabIndex = 33;
            this.labelImageAverage.Text = "???? AVE";
            // 
            // labelSensorSN
            // 
            this.labelSensorSN.AutoSize = true;
            this.labelSensorSN.Location = new System.Drawing.Point(113, 130);
            this.labelSensorSN.Name = "labelSensorSN";
            this.labelSensorSN.Size = new System.Drawing.Size(49, 13);
            this.labelSensorSN.TabIndex = 32;
            this.labelSensorSN.Text = "???? SN";
            // 
            // paneldefects
            // 
            this.paneldefects.BackColor = System.Drawing.Color.Red;
            this.paneldefects.Location = new System.Drawing.Point(209, 6);
            this.paneldefects.Name = "paneldefects";
            this.paneldefects.Size = new System.Drawing.Size(75, 25);
            this.paneldefects.TabIndex = 31;
            this.paneldefects.DoubleClick += new System.EventHandler(this.paneldefects_DoubleClick);
            // 
            // labelGain3D
            // 
            this.labelGain3D.AutoSize = true;
            this.labelGain3D.Location = new System.Drawing.Point(220, 111);
            this.labelGain3D.Name = "labelGain3D";
            this.labelGain3D.Size = new System.Drawing.Size(71, 13);
            this.labelGain3D.TabIndex = 30;
            this.labelGain3D.Text = "???? gain 3D";
            // 
            // labelGain2D
            // 
            this.labelGain2D.AutoSize = true;
            this.labelGain2D.Location = new System.Drawing.Point(113, 116);
            this.labelGain2D.Name = "labelGain2D";
            this.labelGain2D.Size = new System.Drawing.Size(71, 13);
            this.labelGain2D.TabIndex = 29;
            this.labelGain2D.Text = "???? gain 2D";
            // 
            // labelFrameSize
            // 
            this.labelFrameSize.AutoSize = true;
            this.labelFrameSize.Location = new System.Drawing.Point(112, 90);
            this.labelFrameSize.Name = "labelFrameSize";
            this.labelFrameSize.Size = new System.Drawing.Size(52, 13);
            this.labelFrameSize.TabIndex = 28;
            this.labelFrameSize.Text = "???? size";
            // 
            // labelCloseBefore
            // 
            this.labelCloseBefore.AutoSize = true;
            this.labelCloseBefore.Location = new System.Drawing.Point(113, 103);
            this.labelCloseBefore.Name = "labelCloseBefore";
            this.labelCloseBefore.Size = new System.Drawing.Size(80, 13);
            this.labelCloseBefore.TabIndex = 27;
            this.labelCloseBefore.Text = "???? can close";
            // 
            // labelTemperature
            // 
            this.labelTemperature.AutoSize = true;
            this.labelTemperature.Location = new System.Drawing.Point(112, 77);
            this.labelTemperature.Name = "labelTemperature";
            this.labelTemperature.Size = new System.Drawing.Size(45, 13);
            this.labelTemperature.TabIndex = 26;
            this.labelTemperature.Text = "???? °C";
            // 
            // labelAlignMode
            // 
            this.labelAlignMode.AutoSize = true;
            this.labelAlignMode.Location = new System.Drawing.Point(133, 228);
            this.labelAlignMode.Name = "labelAlignMode";
            this.labelAlignMode.Size = new System.Drawing.Size(31, 13);
            this.labelAlignMode.TabIndex = 25;
            this.labelAlignMode.Text = "????";
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(121, 179);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(75, 23);
            this.button3.TabIndex = 24;
            this.button3.Text = "Gain";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(128, 333);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(156, 23);
            this.progressBar1.TabIndex = 23;
            // 
            // button_Thread
            // 
            this.button_Thread.Location = new System.Drawing.Point(128, 304);
            this.button_Thread.Name = "button_Thread";
            this.button_Thread.Size = new System.Drawing.Size(75, 23);
            this.button_Thread.TabIndex = 22;
            this.button_Thread.Text = "Start Thread";
            this.button_Thread.UseVisualStyleBackColor = true;
            this.button_Thread.Click += new System.EventHandler(this.button_Thread_Click);
            // 
            // label_seconds
            // 
            this.label_seconds.AutoSize = true;
            this.label_seconds.Location = new System.Drawing.Point(118, 18);
            this.label_seconds.Name = "label_seconds";
            this.label_seconds.Size = new System.Drawing.Size(75, 13);
            this.label_seconds.TabIndex = 21;
            this.label_seconds.Text = "label_seconds";
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(121, 202);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 20;
            this.button2.Text = "Build3D";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(202, 179);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 19;
            this.button1.Text = "Message";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label_Status
            // 
            this.label_Status.AutoSize = true;
            this.label_Status.Location = new System.Drawing.Point(116, 3);
            this.label_Status.Name = "label_Status";
            this.label_Status.Size = new System.Drawing.Size(73, 13);
            this.label_Status.TabIndex = 18;
            this.label_Status.Text = "Status: ?????";
            // 
            // label_FrameRate
            // 
            this.label_FrameRate.AutoSize = true;
            this.label_FrameRate.Location = new System.Drawing.Point(116, 35);
            this.label_FrameRate.Name = "label_FrameRate";
            this.label_FrameRate.Size = new System.Drawing.Size(48, 13);
            this.label_FrameRate.TabIndex = 17;
            this.label_FrameRate.Text = "???? fps";
            // 
            // checkBox_InsertData
            // 
            this.checkBox_InsertData.AutoSize = true;
            this.checkBox_InsertData.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.checkBox_InsertData.Location = new System.Drawing.Point(125, 158);
            this.checkBox_InsertData.Name = "checkBox_InsertData";
            this.checkBox_InsertData.Size = new System.Drawing.Size(76, 17);
            this.checkBox_InsertData.TabIndex = 14;
            this.checkBox_InsertData.Text = "Insert data";
            this.checkBox_InsertData.UseVisualStyleBackColor = true;
            this.checkBox_InsertData.CheckedChanged += new System.EventHandler(this.checkBox_InsertData_CheckedChanged);
            // 
            // labelAcquired
            // 
            this.labelAcquired.AutoSize = true;
            this.labelAcquired.Location = new System.Drawing.Point(220, 48);
            this.labelAcquired.Name = "labelAcquired";
            this.labelAcquired.Size = new System.Drawing.Size(52, 13);
            this.labelAcquired.TabIndex = 16;
            this.labelAcquired.Text = "???? acq";
            // 
            // PanelXRay
            // 
            this.PanelXRay.Location = new System.Drawing.Point(5, 42);
            this.PanelXRay.Name = "PanelXRay";
            this.PanelXRay.Size = new System.Drawing.Size(102, 23);
            this.PanelXRay.TabIndex = 13;
            // 
            // labelFrames
            // 
            this.labelFrames.AutoSize = true;
            this.labelFrames.Location = new System.Drawing.Point(113, 48);
            this.labelFrames.Name = "labelFrames";
            this.labelFrames.Size = new System.Drawing.Size(65, 13);
            this.labelFrames.TabIndex = 15;
            this.labelFrames.Text = "???? frames";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.button_SetMode_3);
            this.groupBox3.Controls.Add(this.button_SetMode_2);
            this.groupBox3.Controls.Add(this.button_SetMode_1);
            this.groupBox3.Controls.Add(this.button_SetMode_0);
            this.groupBox3.Location = new System.Drawing.Point(2, 139);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(104, 123);
            this.groupBox3.TabIndex = 12;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "General Options";
            // 
            // button_SetMode_3
            // 
            this.button_SetMode_3.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.button_SetMode_3.Location = new System.Drawing.Point(6, 69);
            this.button_SetMode_3.Name = "button_SetMode_3";
            this.button_SetMode_3.Size = new System.Drawing.Size(91, 23);
            this.button_SetMode_3.TabIndex = 5;
            this.button_SetMode_3.Tag = "2";
            this.button_SetMode_3.Text = "2D Free";
            this.button_SetMode_3.UseVisualStyleBackColor = true;
            this.button_SetMode_3.Click += new System.EventHandler(this.button_SetMode_0_Click);
            // 
            // button_SetMode_2
            // 
            this.button_SetMode_2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.button_SetMode_2.Location = new System.Drawing.Point(6, 94);
            this.button_SetMode_2.Name = "button_SetMode_2";
            this.button_SetMode_2.Size = new System.Drawing.Size(91, 23);
            this.button_SetMode_2.TabIndex = 4;
            this.button_SetMode_2.Tag = "3";
            this.button_SetMode_2.Text = "2D Ext";
            this.button_SetMode_2.UseVisualStyleBackColor = true;
            this.button_SetMode_2.Click += new System.EventHandler(this.button_SetMode_0_Click);
            // 
            // button_SetMode_1
            // 
            this.button_SetMode_1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.button_SetMode_1.Location = new System.Drawing.Point(6, 44);
            this.button_SetMode_1.Name = "button_SetMode_1";
            this.button_SetMode_1.Size = new System.Drawing.Size(91, 23);
            this.button_SetMode_1.TabIndex = 3;
            this.button_SetMode_1.Tag = "1";
            this.button_SetMode_1.Text = "3D Ext";
            this.button_SetMode_1.UseVisualStyleBackColor = true;
            this.button_SetMode_1.Click += new System.EventHandler(this.button_SetMode_0_Click);
            // 
            // button_SetMode_0
            // 
            this.button_SetMode_0.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.button_SetMode_0.Location = new System.Drawing.Point(6, 19);
            this.button_SetMode_0.Name = "button_SetMode_0";
            this.button_SetMode_0.Size = new System.Drawing.Size(91, 23);
            this.button_SetMode_0.TabIndex = 1;
            this.button_SetMode_0.Tag = "0";
            this.button_SetMode_0.Text = "3D Free";
            this.button_SetMode_0.UseVisualStyleBackColor = true;
            this.button_SetMode_0.Click += new System.EventHandler(this.button_SetMode_0_Click);
            // 
            // groupBox_File_Control
            // 
            this.groupBox_File_Control.Controls.Add(this.button_SaveBuffer);
            this.groupBox_File_Control.Controls.Add(this.button_DarkCalibration);
            this.groupBox_File_Control.Controls.Add(this.button_DarkGenerate);
            this.groupBox_File_Control.Location = new System.Drawing.Point(2, 262);
            this.groupBox_File_Control.Name = "groupBox_File_Control";
            this.groupBox_File_Control.Size = new System.Drawing.Size(104, 96);
            this.groupBox_File_Control.TabIndex = 11;
            this.groupBox_File_Control.TabStop = false;
            this.groupBox_File_Control.Text = "File Ctrl";
            // 
            // button_SaveBuffer
            // 
            this.button_SaveBuffer.Location = new System.Drawing.Point(6, 69);
            this.button_SaveBuffer.Name = "button_SaveBuffer";
            this.button_SaveBuffer.Size = new System.Drawing.Size(91, 23);
            this.button_SaveBuffer.TabIndex = 17;
            this.button_SaveBuffer.Text = "Save buffer";
            this.button_SaveBuffer.UseVisualStyleBackColor = true;
            this.button_SaveBuffer.Click += new System.EventHandler(this.button_SaveBuffer_Click);
            // 
            // button_DarkCalibration
            // 
            this.button_DarkCalibration.Location = new System.Drawing.Point(7, 42);
            this.button_DarkCalibration.Name = "button_DarkCalibration";
            this.button_DarkCalibration.Size = new System.Drawing.Size(91, 23);
            this.button_DarkCalibration.TabIndex = 19;
            this.button_DarkCalibration.Text = "Calibrate frames";
            this.button_DarkCalibration.UseVisualStyleBackColor = true;
            this.button_DarkCalibration.Click += new System.EventHandler(this.button_DarkCalibration_Click);
            // 
            // button_DarkGenerate
            // 
            this.button_DarkGenerate.Location = new System.Drawing.Point(6, 17);
            this.button_DarkGenerate.Name = "button_DarkGenerate";
            this.button_DarkGenerate.Size = new System.Drawing.Size(91, 23);
            this.button_DarkGenerate.TabIndex = 18;
            this.button_DarkGenerate.Text = "D Calib Create";
            this.button_DarkGenerate.UseVisualStyleBackColor = true;
            this.button_DarkGenerate.Click += new System.EventHandler(this.button_DarkGenerate_Click);
            // 
            // groupBox_Acquisition_Control
            // 
            this.groupBox_Acquisition_Control.Controls.Add(this.button_Freeze);
            this.groupBox_Acquisition_Control.Controls.Add(this.button_Grab);
            this.groupBox_Acquisition_Control.Controls.Add(this.button_Snap);
            this.groupBox_Acquisition_Control.Location = new System.Drawing.Point(2, 67);
            this.groupBox_Acquisition_Control.Name = "groupBox_Acquisition_Control";
            this.groupBox_Acquisition_Control.Size = new System.Drawing.Size(104, 72);
            this.groupBox_Acquisition_Control.TabIndex = 9;
            this.groupBox_Acquisition_Control.TabStop = false;
            this.groupBox_Acquisition_Control.Text = "Acquisition Ctrl";
            // 
            // button_Freeze
            // 
            this.button_Freeze.Location = new System.Drawing.Point(7, 44);
            this.button_Freeze.Name = "button_Freeze";
            this.button_Freeze.Size = new System.Drawing.Size(90, 23);
            this.button_Freeze.TabIndex = 2;
            this.button_Freeze.Text = "Freeze";
            this.button_Freeze.UseVisualStyleBackColor = true;
            this.button_Freeze.Click += new System.EventHandler(this.button_Freeze_Click);
            // 
            // button_Grab
            // 
            this.button_Grab.Location = new System.Drawing.Point(54, 19);
            this.button_Grab.Name = "button_Grab";
            this.button_Grab.Size = new System.Drawing.Size(43, 23);
            this.button_Grab.TabIndex = 1;
            this.button_Grab.Text = "Grab";
            this.button_Grab.UseVisualStyleBackColor = true;
            this.button_Grab.Click += new System.EventHandler(this.button_Grab_Click);
            // 
            // button_Snap
            // 
            this.button_Snap.Location = new System.Drawing.Point(7, 19);
            this.button_Snap.Name = "button_Snap";
            this.button_Snap.Size = new System.Drawing.Size(43, 23);
            this.button_Snap.TabIndex = 0;
            this.button_Snap.Text = "Snap";
            this.button_Snap.UseVisualStyleBackColor = true;
            this.button_Snap.Click += new System.EventHandler(this.button_Snap_Click);
            // 
            // button_Exit
            // 
            this.button_Exit.ForeColor = System.Drawing.Color.Black;
            this.button_Exit.Location = new System.Drawing.Point(3, 3);
            this.button_Exit.Name = "button_Exit";
            this.button_Exit.Size = new System.Drawing.Size(104, 35);
            this.button_Exit.TabIndex = 10;
            this.button_Exit.Text = "Exit";
            this.button_Exit.UseVisualStyleBackColor = true;
            this.button_Exit.Click += new System.EventHandler(this.button_Exit_Click);
            // 
            // PanelImage
            // 
            this.PanelImage.BackColor = System.Drawing.SystemColors.Desktop;
            this.PanelImage.Location = new System.Drawing.Point(9, 6);
            this.PanelImage.Name = "PanelImage";
            this.PanelImage.Size = new System.Drawing.Size(342, 345);
            this.PanelImage.TabIndex = 12;
            // 
            // timerStart
            // 
            this.timerStart.Interval = 250;
            this.timerStart.Tick += new System.EventHandler(this.timerStart_Tick);
            // 
            // timerExists
            // 
            this.timerExists.Tick += new System.EventHandler(this.timerExists_Tick);
            // 
            // timerSysStatus
            // 
            this.timerSysStatus.Enabled = true;
            this.timerSysStatus.Interval = 250;
            this.timerSysStatus.Tick += new System.EventHandler(this.timerSysStatus_Tick);
            // 
            // timerTemp
            // 
            this.timerTemp.Tick += new System.EventHandler(this.timerTemp_Tick);
            // 
            // timerChkFrames
            // 
            this.timerChkFrames.Enabled = true;
            this.timerChkFrames.Tick += new System.EventHandler(this.timerChkFrames_Tick);
            // 
            // tbLOG
            // 
            this.tbLOG.Location = new System.Drawing.Point(673, 6);
            this.tbLOG.Multiline = true;
            this.tbLOG.Name = "tbLOG";
            this.tbLOG.Size = new System.Drawing.Size(271, 354);
            this.tbLOG.TabIndex = 14;
            // 
            // xView3DDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(956, 389);
            this.Controls.Add(this.tbLOG);
            this.Controls.Add(this.PanelImage);
            this.Controls.Add(this.toolStrip_main);
            this.Controls.Add(this.panel_Commands);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "xView3DDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "xView 3D";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GigECameraDemoDlg_FormClosing);
            this.Load += new System.EventHandler(this.GigECameraDemoDlg_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.GigECameraDemoDlg_Paint);
            this.toolStrip_main.ResumeLayout(false);
            this.toolStrip_main.PerformLayout();
            this.panel_Commands.ResumeLayout(false);
            this.panel_Commands.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox_File_Control.ResumeLayout(false);
            this.groupBox_Acquisition_Control.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    } // class 
} //End of namespace
