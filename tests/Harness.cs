using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using xView3D_Interface;

// Runs the real form on a UI thread of its own, as Program.Main does; a form of the test's
// own plays the client application, through the user32 stand-in.
public sealed class Interface : IDisposable
{
    public const string Folder = "/usr/share/TRIDENT_xView_3D/";
    public const int Width = 320, Height = 256, Dark = 100, SerialNumber = 41023;

    public readonly xView3DDlg Form;
    private readonly Thread m_UiThread;
    private readonly int m_Handle;
    private Client m_Client;

    [DllImport("user32.dll")]
    private static extern int PostMessage(int hWnd, uint Msg, int wParam, int lParam);

    public Interface(bool withCamera = true)
    {
        Directory.CreateDirectory(Folder + "Sensor");
        foreach (string ccf in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sensor")))
            File.Copy(ccf, Folder + "Sensor/" + Path.GetFileName(ccf), true);
        if (!withCamera)
            File.Delete(Folder + "Sensor/3DModeF.ccf");

        xView3DDlg form = null;
        ManualResetEventSlim created = new ManualResetEventSlim();
        m_UiThread = new Thread(() =>
        {
            form = new xView3DDlg();
            form.Load += (sender, e) => created.Set();
            Application.Run(form);
        });
        m_UiThread.SetApartmentState(ApartmentState.STA);
        m_UiThread.Start();
        created.Wait();
        Form = form;
        m_Handle = (int)Form.Handle;
        if (withCamera)
            WaitFor(() => Text("labelSensorSN").StartsWith("SN: "));
    }

    public bool Ended => m_UiThread.Join(0);

    public void Dispose()
    {
        if (!Ended)
            Form.BeginInvoke(new MethodInvoker(Application.Exit));
        Assert.True(m_UiThread.Join(10000), "the form did not close");
    }

    // Runs on the UI thread and waits for it
    public T On<T>(Func<T> function)
    {
        IAsyncResult result = Form.BeginInvoke(function);
        Assert.True(result.AsyncWaitHandle.WaitOne(20000), "the UI thread did not answer");
        return (T)Form.EndInvoke(result);
    }

    public void On(Action action) => On(() => { action(); return 0; });

    // Runs on the UI thread without waiting, for what opens a modal dialog
    public void Start(Action action) => Form.BeginInvoke(action);

    public object Field(string name) =>
        typeof(xView3DDlg).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

    public T Control<T>(string name) where T : Control => (T)Field(name);

    public string Text(string control) => On(() => Control<Control>(control).Text);

    public void Click(string button) => On(() => Control<Button>(button).PerformClick());

    // The form's frame store (reflection on pointer fields is not reliable under Mono)
    private static readonly Func<xView3DDlg, IntPtr> s_FrameStore = FrameStoreReader();

    private static Func<xView3DDlg, IntPtr> FrameStoreReader()
    {
        DynamicMethod method = new DynamicMethod("FrameStore", typeof(IntPtr), new[] { typeof(xView3DDlg) }, typeof(xView3DDlg), true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, typeof(xView3DDlg).GetField("MemoryFullBlock", BindingFlags.NonPublic | BindingFlags.Instance));
        il.Emit(OpCodes.Conv_I);
        il.Emit(OpCodes.Ret);
        return (Func<xView3DDlg, IntPtr>)method.CreateDelegate(typeof(Func<xView3DDlg, IntPtr>));
    }

    public unsafe ushort* FrameStore => (ushort*)s_FrameStore(Form);

    public unsafe ushort Pixel(int frame, int x, int y) => FrameStore[(frame * Height + y) * Width + x];

    public static void WaitFor(Func<bool> condition, int milliseconds = 15000, string what = null)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out waiting for " + (what ?? "the condition"));
            Thread.Sleep(50);
        }
    }

    // The modal dialog that the UI thread shows, once it is open
    public Form Dialog(Func<Form, bool> which)
    {
        Form found = null;
        WaitFor(() => (found = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f != m_Client && which(f)))) != null, what: "a dialog");
        return found;
    }

    // Text of the message box that the UI thread shows; closes it
    public string CloseMessageBox()
    {
        Form box = Dialog(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
        return On(() =>
        {
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Close();
            return text;
        });
    }

    // Grabs until the reference grey level is set: the exposure must come after it
    public void Grab(Action start)
    {
        start();
        WaitFor(() => Text("labelRefAve") == "Ref: " + Dark, what: "the reference grey level");
    }

    // Starts the test pattern once the reference is set, and waits until X-ray is detected (panel red)
    public void Expose(Action start, Action pattern)
    {
        Grab(start);
        pattern();
        WaitFor(() => On(() => Control<Panel>("PanelXRay").BackColor) == System.Drawing.Color.Red, what: "X-ray");
    }

    public static string Registry(string name)
    {
        using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\DIGITAL imaging\\TRIDENT_xView"))
            return key?.GetValue(name)?.ToString();
    }

    public static string Log() =>
        File.ReadAllText(Directory.GetFiles(Folder + "LOGs").OrderBy(File.GetLastWriteTimeUtc).Last());

    // ---- the client application ----

    public class Client : Form
    {
        public readonly List<int[]> Received = new List<int[]>();

        protected override void WndProc(ref Message m)
        {
            if (m.Msg >= 1200 && m.Msg < 1300)
                lock (Received)
                    Received.Add(new[] { m.Msg, (int)m.WParam, (int)m.LParam });
            base.WndProc(ref m);
        }
    }

    public void Post(int msg, int wParam = 0, int lParam = 0) => Assert.NotEqual(0, PostMessage(m_Handle, (uint)msg, wParam, lParam));

    public void Connect()
    {
        m_Client = On(() =>
        {
            Client client = new Client();
            client.CreateControl();
            return client;
        });
        Post(1124, On(() => (int)m_Client.Handle));
    }

    public void Forget()
    {
        lock (m_Client.Received)
            m_Client.Received.Clear();
    }

    public int[][] Received()
    {
        lock (m_Client.Received)
            return m_Client.Received.ToArray();
    }

    // The first message msg received since the last Forget that fits, waiting for it
    public int[] Expect(int msg, Func<int[], bool> fits = null, int milliseconds = 15000)
    {
        int[] found = null;
        WaitFor(() => (found = Received().FirstOrDefault(m => m[0] == msg && (fits == null || fits(m)))) != null, milliseconds, "message " + msg);
        return found;
    }

    // Waits for a status message whose bits fit
    public int[] Status(Func<int, bool> fits)
    {
        Forget();
        return Expect(1206, m => fits(m[1]));
    }
}
