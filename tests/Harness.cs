using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Wait
    {
        /// <summary>Polls until the condition holds, or fails.</summary>
        public static void Until(Func<bool> condition, string what, int ms = 5000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < ms, "timed out waiting for " + what);
                Thread.Sleep(5);
            }
        }

        static readonly BlockingCollection<Action> s_gameThreadWork = StartGameThread();

        /// <summary>
        /// The thread that the games run on, as a game's main thread, with no SynchronizationContext of
        /// its own. It is one thread for all tests, since Mono's WinForms keeps to the first thread that
        /// shows a window.
        /// </summary>
        static BlockingCollection<Action> StartGameThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action test in work.GetConsumingEnumerable())
                    test();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>Runs a test on the game thread.</summary>
        public static void OnGameThread(Action test)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                s_gameThreadWork.Add(() =>
                {
                    try { test(); }
                    catch (Exception e) { error = e; }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Xdotool(string arguments)
        {
            Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }).WaitForExit();
            Thread.Sleep(30);
        }
    }

    /// <summary>
    /// The server's own Program, run as a program of its own: in an AppDomain of its own (with its own
    /// connection to the display, as a process has), on a thread of its own, in Folder.
    /// </summary>
    static class Server
    {
        static ServerHost s_host;

        public static readonly string Root = Path.Combine(Path.GetTempPath(), "hypercube-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>Six folders below Root, so that the client's "..\..\..\..\..\..\screenshots" lands in Root.</summary>
        public static readonly string Folder = Path.Combine(Root, "1", "2", "3", "4", "5", "6");
        public static byte[] LevelAtFirstStart;

        public static string LevelFile => Path.Combine(Folder, "level_0.hca");
        public static bool Running => s_host != null && s_host.Running;

        /// <summary>Runs the work on the server's window thread; it must capture nothing, and takes its values in args.</summary>
        public static T Do<T>(Func<object[], T> work, params object[] args) => s_host.Do(work, args);

        public static void Call(string method) => Do(a => InServer.Call((string)a[0]), method);
        public static string Log => Do(a => InServer.Form.richTextBox1.Text);
        public static string[] Connections => Do(a => InServer.Form.listBox1.Items.Cast<object>().Select(item => item.ToString()).ToArray());
        public static void Click(string button) => Do(a => InServer.Click((string)a[0]), button);

        public static void WaitUntilGone(long id)
        {
            string listed = NetUtility.ToHexString(id) + " ";
            if (Running)
                Wait.Until(() => !Connections.Any(line => line.StartsWith(listed)), "the server to drop " + listed);
        }

        /// <summary>Starts the server in Folder if it is not running (a test may have closed it) and presses Start.</summary>
        public static void Run()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            if (!Running)
            {
                AppDomain domain = AppDomain.CreateDomain("server", null, AppDomain.CurrentDomain.SetupInformation);
                s_host = (ServerHost)domain.CreateInstanceAndUnwrap(typeof(ServerHost).Assembly.FullName, typeof(ServerHost).FullName);
                s_host.Run();
            }
            if (LevelAtFirstStart == null)
                LevelAtFirstStart = File.ReadAllBytes(LevelFile);
            Click("Start");
        }
    }

    /// <summary>Lives in the server's AppDomain and runs Program.Main there.</summary>
    public class ServerHost : MarshalByRefObject
    {
        Thread m_thread;

        public bool Running => m_thread != null && m_thread.IsAlive;

        public void Run()
        {
            m_thread = new Thread(() => InServer.Call("Main")) { IsBackground = true };
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
            Wait.Until(() => InServer.Field("s_server") != null && InServer.Form.IsHandleCreated, "the server window");
        }

        public T Do<T>(Func<object[], T> work, object[] args) => (T)InServer.Form.Invoke((Func<T>)(() => work(args)));

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>The server's state, as seen from within its AppDomain.</summary>
    static class InServer
    {
        const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        static readonly Type Program = typeof(ChatServer.GLOBALS).Assembly.GetType("ChatServer.Program");

        public static ChatServer.Form1 Form => (ChatServer.Form1)Field("s_form");
        public static ChatServer.Player[] Players => (ChatServer.Player[])Field("s_players");
        public static ChatServer.Item[] Items => (ChatServer.Item[])Field("s_items");

        public static object Field(string name) => Program.GetField(name, Static).GetValue(null);
        public static bool Call(string method) => Program.GetMethod(method, Static).Invoke(null, null) == null;

        public static bool Click(string button)
        {
            Form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            return true;
        }
    }

    /// <summary>A client that speaks the game's wire messages directly, as GameNetworked writes and reads them.</summary>
    class Wire : IDisposable
    {
        readonly NetClient m_client = new NetClient(new NetPeerConfiguration("chat"));
        readonly List<KeyValuePair<byte, NetIncomingMessage>> m_data = new List<KeyValuePair<byte, NetIncomingMessage>>();
        public NetConnectionStatus Status;
        public string Reason;
        public byte Index;

        public Wire(string name = null)
        {
            m_client.Start();
            m_client.Connect("127.0.0.1", 14242, m_client.CreateMessage("hail"));
            Wait.Until(() => { Pump(); return Status == NetConnectionStatus.Connected || Status == NetConnectionStatus.Disconnected; }, "the connection");
            if (name != null)
            {
                Send((byte)0x00, name);
                Index = Expect(0x00).ReadByte();
            }
        }

        public long Id => m_client.UniqueIdentifier;

        void Pump()
        {
            NetIncomingMessage message;
            while ((message = m_client.ReadMessage()) != null)
            {
                if (message.MessageType == NetIncomingMessageType.StatusChanged)
                {
                    Status = (NetConnectionStatus)message.ReadByte();
                    Reason = message.ReadString();
                }
                else
                    m_data.Add(new KeyValuePair<byte, NetIncomingMessage>(message.ReadByte(), message));
            }
        }

        public void Send(params object[] fields)
        {
            NetOutgoingMessage message = m_client.CreateMessage();
            foreach (object field in fields)
            {
                if (field is byte) message.Write((byte)field);
                else if (field is bool) message.Write((bool)field);
                else if (field is int) message.Write((int)field);
                else if (field is float) message.Write((float)field);
                else message.Write((string)field);
            }
            m_client.SendMessage(message, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>A position message as SendPosition writes it, unrotated.</summary>
        public void Move(Vector3 pos, byte room, int frame, byte health = 100)
        {
            Send((byte)0x05, frame, Index, pos.X, pos.Y, pos.Z, room, 0f, 0f, 0f, 1f, 0f, 0f, health);
        }

        /// <summary>A new item message (0x0d) as AddItem writes it, unrotated.</summary>
        public void AddItem(byte index, byte type, Vector3 pos, int room)
        {
            Send((byte)0x0d, index, type, pos.X, pos.Y, pos.Z, (byte)room, 0f, 0f, 0f, 1f);
        }

        public void RemoveItem(byte index)
        {
            Send((byte)0x0e, index, (byte)3, (byte)0);
        }

        /// <summary>The next data message of this type, its type byte read.</summary>
        public NetIncomingMessage Expect(byte type, int ms = 5000)
        {
            NetIncomingMessage found = null;
            Wait.Until(() =>
            {
                Pump();
                int at = m_data.FindIndex(pair => pair.Key == type);
                if (at >= 0)
                {
                    found = m_data[at].Value;
                    m_data.RemoveAt(at);
                }
                return found != null;
            }, "message 0x" + type.ToString("x2"), ms);
            return found;
        }

        /// <summary>Whether a data message of this type comes within the time.</summary>
        public bool Gets(byte type, int ms = 500)
        {
            try { Expect(type, ms); return true; }
            catch (Xunit.Sdk.TrueException) { return false; }
        }

        /// <summary>Leaves, and waits until the server has dropped this connection.</summary>
        public void Dispose()
        {
            m_client.Disconnect("bye");
            Server.WaitUntilGone(Id);
        }
    }

    /// <summary>
    /// GameNetworked as Game.Run drives it, one frame at a time on the calling thread, its two start
    /// prompts answered as a user answers them.
    /// </summary>
    class Client : IDisposable
    {
        const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        static readonly GameTime Frame = (GameTime)Activator.CreateInstance(typeof(GameTime), Instance, null,
            new object[] { TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60) }, null);
        static readonly TextWriter s_runnersConsole = System.Console.Out;
        static readonly StringWriter s_console = new StringWriter();
        readonly int m_consoleFrom;

        public readonly _RENDAVAN.GameNetworked Game;
        public readonly Form Window;
        public string ShownName, ShownAddress;

        public Client(string name, bool join = true)
        {
            System.Console.SetOut(s_console);
            m_consoleFrom = s_console.GetStringBuilder().Length;
            _RENDAVAN.GLOBALS.CREATIVE_MODE = false;
            bool answering = true;
            Thread answerer = new Thread(() =>
            {
                while (answering)
                {
                    foreach (Form prompt in Application.OpenForms.Cast<Form>().ToArray())
                        if (prompt.Text == "Username" && ShownName == null || prompt.Text == "Server IP" && ShownAddress == null)
                            prompt.Invoke((Action)(() => Answer(prompt, name)));
                    Thread.Sleep(20);
                }
            }) { IsBackground = true };
            answerer.Start();
            Game = new _RENDAVAN.GameNetworked();
            answering = false;
            Window = (Form)typeof(Game).GetProperty("Form", Instance).GetValue(Game);
            Window.Show();
            Invoke("Initialize");
            if (join)
                StepUntil(() => Me != null && !Get<bool>("playerIsDead") && Me.GetIsOnGround(), "joining, spawning and landing");
        }

        /// <summary>Reads the prompt's default, types the name into the user name prompt, and presses Ok.</summary>
        void Answer(Form prompt, string name)
        {
            TextBox box = prompt.Controls.OfType<TextBox>().Single();
            if (prompt.Text == "Username")
            {
                ShownName = box.Text;
                box.Text = name;
            }
            else
                ShownAddress = box.Text;
            prompt.Controls.OfType<Button>().Single().PerformClick();
        }

        public _RENDAVAN.Player Me => (_RENDAVAN.Player)Invoke("GetPlayer");
        public byte Index => Get<byte>("playerIndex");
        public _RENDAVAN.Player[] Players => Get<_RENDAVAN.Player[]>("players");
        public _RENDAVAN.Item[] Items => Get<_RENDAVAN.Item[]>("items");
        public _RENDAVAN.Cube[] Cubes => Get<_RENDAVAN.Cube[]>("cubes");
        public string Console => s_console.ToString().Substring(m_consoleFrom);

        public T Get<T>(string field) => (T)typeof(_RENDAVAN.GameNetworked).GetField(field, Instance).GetValue(Game);
        public void Set(string field, object value) => typeof(_RENDAVAN.GameNetworked).GetField(field, Instance).SetValue(Game, value);

        public object Invoke(string method, params object[] args)
        {
            MethodInfo info = typeof(_RENDAVAN.GameNetworked).GetMethods(Instance | BindingFlags.DeclaredOnly)
                .Single(m => m.Name == method && m.GetParameters().Length == args.Length);
            try { return info.Invoke(Game, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>One pass of Game.Run's loop: window messages, then Update and Draw.</summary>
        public void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Application.DoEvents();
                Invoke("Update", Frame);
                Invoke("Draw", Frame);
            }
        }

        public void StepUntil(Func<bool> condition, string what, int ms = 5000) =>
            Wait.Until(() => { Step(); return condition(); }, what, ms);

        /// <summary>Gives the window the focus, as clicking it does.</summary>
        public void Focus()
        {
            Wait.Xdotool("windowfocus " + Window.Handle);
            StepUntil(() => Game.IsActive, "the focus");
        }

        /// <summary>Holds a key (xdotool's name for it) for some frames, then lets it go.</summary>
        public void Hold(string key, int frames)
        {
            Wait.Xdotool("keydown " + key);
            Step(frames);
            Wait.Xdotool("keyup " + key);
            Step();
        }

        public void Click(int button)
        {
            Wait.Xdotool("mousedown " + button);
            Step(2);
            Wait.Xdotool("mouseup " + button);
            Step();
        }

        public void Dispose()
        {
            System.Console.SetOut(s_runnersConsole);
            Game.Shutdown();
            Game.Dispose();
            Server.WaitUntilGone(Get<NetClient>("s_client").UniqueIdentifier);
        }
    }
}
