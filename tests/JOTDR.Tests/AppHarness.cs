using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Xml;
using OgreDotNet;
using RaltaRio.JOTDR;
using Application = RaltaRio.JOTDR.Application;
using Button = RaltaRio.GUI.Button;

namespace JOTDR.Tests
{
    // The program as Main joins it: the real Application, built in a temporary working folder holding a copy of the
    // data (which the test may change before Start), with the launch dialog answered from a WinForms timer.
    internal sealed class AppHarness : IDisposable
    {
        internal const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private string oldDirectory;
        private System.Windows.Forms.Timer timer;
        public readonly string Folder;
        public Application App;

        /// <summary>
        /// Copies the data into a fresh folder and makes it the working directory, so files the
        /// test or the program writes there, such as UserSettings.xml, stay out of the build
        /// output.
        /// </summary>
        public AppHarness()
        {
            string data = AppDomain.CurrentDomain.BaseDirectory;
            // A new GUID per harness gives each test its own folder, even when an earlier run left
            // one behind.
            Folder = Path.Combine(Path.GetTempPath(), "jotdr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // A missing data file makes File.Copy throw here, before the test itself runs.
            foreach (string name in new string[] { "ProgramSettings.xml", "ProgramText.english.xml", "resources.cfg" })
                File.Copy(Path.Combine(data, name), Path.Combine(Folder, name));
            CopyFolder(Path.Combine(data, "GUI"), Path.Combine(Folder, "GUI"));
            CopyFolder(Path.Combine(data, "stories"), Path.Combine(Folder, "stories"));
            // Kept so Dispose can put it back.
            oldDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Folder;
        }

        /// <summary>
        /// Copies the whole tree below from. File.Copy is not told to overwrite, so a file already
        /// at the target throws.
        /// </summary>
        public static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        public void Start()
        {
            Start(null, true);
        }

        // adjust (may be null) gets the LaunchForm first; then its OK (ok) or Cancel button is pressed.
        public void Start(Action<Form> adjust, bool ok)
        {
            // A WinForms timer ticks on this thread only while a message loop runs. Here that is
            // the loop of the launch dialog shown while the Application is built.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in System.Windows.Forms.Application.OpenForms)
                {
                    if (form is LaunchForm)
                    {
                        // Stopped before the click so a later tick cannot press a button again
                        // while the form closes.
                        timer.Stop();
                        if (adjust != null)
                            adjust(form);
                        ((System.Windows.Forms.Button)form.Controls[ok ? "ok" : "cancel"]).PerformClick();
                        return;
                    }
                }
            };
            timer.Start();
            try
            {
                // true lets a non-public constructor be used.
                App = (Application)Activator.CreateInstance(typeof(Application), true);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps what the constructor throws. Rethrowing the inner exception
                // with its own stack lets tests see the real exception type.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            finally
            {
                // Also stops the timer when no launch form ever showed, so it cannot answer a
                // later dialog.
                timer.Stop();
            }
        }

        // Starts, leaves the title screen by Esc and runs until the main menu shows.
        public void StartInMainMenu()
        {
            Start();
            SkipTitle();
        }

        public GUI2 Gui
        {
            get { return App.gui; }
        }

        // Runs frames as the frame loop does; false once a frame handler ends the loop.
        public bool RunFrames(int count, float secondsPerFrame)
        {
            for (int i = 0; i < count; i++)
            {
                if (!App.mRoot.RenderOneFrame(secondsPerFrame))
                    return false;
            }
            return true;
        }

        // Esc on the title screen, then the frames of its fade out and of the menu's fade in.
        public void SkipTitle()
        {
            // 27 is the character Esc produces.
            Key(KeyCode.KC_ESCAPE, (char)27);
            // 60 frames of 0.1 s give 6 s of game time for both fades.
            RunFrames(60, 0.1f);
        }

        public void Key(KeyCode keyCode, char keyChar)
        {
            App.mEventHandler.InjectKeyPress(keyCode, keyChar);
            App.mEventHandler.InjectKeyRelease(keyCode, keyChar);
        }

        // Moves the GUI cursor to (x, y) in screen fractions and clicks the left button there.
        public void ClickAt(float x, float y)
        {
            // The injected move is relative and in pixels. Going from 0.5 to 0.7 across an
            // 800-pixel-wide viewport is a move of 0.2 * 800 = 160.
            App.mEventHandler.InjectMouseMove((x - App.gui.guiSystem.mouseX) * App.mViewport.ActualWidth,
                (y - App.gui.guiSystem.mouseY) * App.mViewport.ActualHeight);
            App.mEventHandler.InjectMouseDown((uint)MouseButtonID.MB_Left);
            App.mEventHandler.InjectMouseUp((uint)MouseButtonID.MB_Left);
        }

        // Clicks the centre of a GUI button (or any GUI item) as the window shows it.
        public void Click(RaltaRio.GUI.GUIItem item)
        {
            // Left and top are relative to the parent, so the chain up to the root is summed. A
            // 0.2-wide item at left 0.1 in a container at left 0.3 is clicked at 0.3 + 0.1 + 0.1 =
            // 0.5.
            OverlayElement element = item.GetOverlayElement();
            float x = Field<float>(element, "width") / 2;
            float y = Field<float>(element, "height") / 2;
            for (OverlayElement e = element; e != null; e = Field<OverlayElement>(e, "parent"))
            {
                x += Field<float>(e, "left");
                y += Field<float>(e, "top");
            }
            ClickAt(x, y);
        }

        // Clicks a part (a private Button field, e.g. "upButton") of a GUI item the given number of times.
        public void ClickPart(object item, string part, int times)
        {
            for (int i = 0; i < times; i++)
                Click(Field<Button>(item, part));
        }

        // The n-th visible line of a GUI list.
        public static Button ListLine(RaltaRio.GUI.List list, int line)
        {
            int index = 0;
            foreach (Button button in Field<System.Collections.Generic.LinkedList<Button>>(list, "itemButtons"))
            {
                if (index++ == line)
                    return button;
            }
            throw new ArgumentOutOfRangeException("line");
        }

        // The visible line of a GUI list that shows this text.
        public static Button ListLine(RaltaRio.GUI.List list, string text)
        {
            foreach (Button button in Field<System.Collections.Generic.LinkedList<Button>>(list, "itemButtons"))
            {
                if (button.Text == text)
                    return button;
            }
            throw new ArgumentException("No line shows " + text, "text");
        }

        public static bool Shown(RaltaRio.GUI.Overlay overlay)
        {
            return Field<OgreDotNet.Overlay>(overlay, "overlay").isVisible();
        }

        // A private field of owner, declared in its class or a base class.
        private static FieldInfo FindField(object owner, string name)
        {
            // GetField never returns private fields declared in a base class, so each class in the
            // chain is asked on its own.
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>
        /// Reads a field by name however private it is. The cast throws when T does not match the
        /// field's type.
        /// </summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)FindField(owner, name).GetValue(owner);
        }

        public static void SetField(object owner, string name, object value)
        {
            FindField(owner, name).SetValue(owner, value);
        }

        // Writes UserSettings.xml with these elements inside its root.
        public void WriteUserSettings(string inner)
        {
            // inner is written as is, so it must already be well-formed XML.
            File.WriteAllText(PathOf("UserSettings.xml"), "<settings>" + inner + "</settings>");
        }

        // The text of the first element of that name in the saved UserSettings.xml, null when there is none.
        public string UserSetting(string element)
        {
            XmlDocument document = new XmlDocument();
            document.Load(PathOf("UserSettings.xml"));
            XmlNodeList nodes = document.GetElementsByTagName(element);
            // GetElementsByTagName searches the whole document in document order, so an element of
            // that name nested anywhere counts.
            return nodes.Count == 0 ? null : nodes[0].InnerText;
        }

        public void Dispose()
        {
            // The App is disposed before the directory goes back and the folder is deleted, since
            // the folder cannot be removed while it is current or its files are open.
            if (timer != null)
                timer.Dispose();
            if (App != null)
                App.Dispose();
            Environment.CurrentDirectory = oldDirectory;
            try
            {
                // A folder still held open is left behind rather than failing the test.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
