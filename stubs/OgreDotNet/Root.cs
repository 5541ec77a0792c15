// Stand-in for OgreDotNet (renderer): Root with its one render system, its configuration options and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace OgreDotNet
{
    public enum FilterOptions
    {
        FO_ANISOTROPIC = 3
    }

    public class Root
    {
        private List<RenderSystem> renderers = new List<RenderSystem>();
        private RenderSystem renderSystem;
        private RenderWindow autoCreatedWindow;
        private List<SceneManager> sceneManagers = new List<SceneManager>();
        private List<EventHandler> frameListeners = new List<EventHandler>();

        // The managers belong to the root, as in Ogre: a new root starts them afresh.
        public Root(string pluginFileName, string configFileName, string logFileName)
        {
            OverlayManager.Reset();
            MaterialManager.Reset();
            MeshManager.Reset();
            ResourceGroupManager.Reset();
            // The plugin, config and log file names are ignored and only this one render system is
            // offered, while Ogre loads its render systems from the plugins the plugin file lists.
            renderers.Add(new RenderSystem("Direct3D9 Rendering Subsystem"));
        }

        public RenderSystemList GetAvailableRenderers()
        {
            return new RenderSystemList(renderers);
        }

        public void SetRenderSystem(RenderSystem renderSystem)
        {
            this.renderSystem = renderSystem;
        }

        public RenderSystem RenderSystem
        {
            get { return renderSystem; }
        }

        public TextureManager TextureManager
        {
            get { return TextureManager.Instance; }
        }

        public MeshManager MeshManager
        {
            get { return MeshManager.Instance; }
        }

        // Opens the render window at the chosen video mode.
        public RenderWindow Initialise(bool autoCreateWindow, string windowTitle)
        {
            if (renderSystem == null)
                throw new InvalidOperationException("No render system has been set.");
            if (autoCreateWindow)
            {
                string videoMode = renderSystem.GetOption("Video Mode");
                string[] size = videoMode.Substring(0, videoMode.IndexOf('@')).Split('x');
                // For "800 x 600 @ 32-bit colour" the text before '@' splits on 'x' into 800 and
                // 600; the form always opens windowed at that size, and Full Screen, VSync and
                // anti aliasing are not applied, unlike Ogre, which applies them when it creates
                // the window.
                autoCreatedWindow = new RenderWindow(windowTitle, int.Parse(size[0].Trim()), int.Parse(size[1].Trim()));
                autoCreatedWindow.Show();
            }
            return autoCreatedWindow;
        }

        public RenderWindow GetAutoCreatedWindow()
        {
            return autoCreatedWindow;
        }

        public SceneManager CreateSceneManager(ushort typeMask, string instanceName)
        {
            foreach (SceneManager existing in sceneManagers)
            {
                if (existing.name == instanceName)
                    throw new ArgumentException("A scene manager named '" + instanceName + "' already exists.", "instanceName");
            }
            // typeMask is ignored here; Ogre uses it to choose the kind of scene manager it
            // creates.
            SceneManager sceneManager = new SceneManager(instanceName);
            sceneManagers.Add(sceneManager);
            return sceneManager;
        }

        public void AddResourceLocation(string name, string locType, string groupName)
        {
            ResourceGroupManager.Instance.addResourceLocation(name, locType, groupName);
        }

        internal void AddFrameListener(EventHandler listener)
        {
            if (!frameListeners.Contains(listener))
                frameListeners.Add(listener);
        }

        // The frame loop: each frame with the time the clock measured since the last one; it ends when a frame
        // handler returns false or the window has been closed.
        public void StartRendering()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double lastTime = 0;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                float elapsed = (float)(now - lastTime);
                lastTime = now;
                if (!RenderOneFrame(elapsed))
                    break;
                if (autoCreatedWindow != null && autoCreatedWindow.Closed)
                    break;
            }
        }

        // One frame: window messages are pumped (input reaches the event handlers), FrameStarted is raised, the
        // scenes are updated and the window drawn, then FrameEnded is raised. False when a handler returned false.
        public bool RenderOneFrame(float timeSinceLastFrame)
        {
            Application.DoEvents();
            FrameEvent frameEvent = new FrameEvent(timeSinceLastFrame);
            foreach (EventHandler listener in new List<EventHandler>(frameListeners))
            {
                if (!listener.RaiseFrameStarted(frameEvent))
                    return false;
            }
            foreach (SceneManager sceneManager in sceneManagers)
                sceneManager.UpdateScene();
            if (autoCreatedWindow != null)
                autoCreatedWindow.Redraw();
            foreach (EventHandler listener in new List<EventHandler>(frameListeners))
            {
                if (!listener.RaiseFrameEnded(frameEvent))
                    return false;
            }
            return true;
        }

        public void Dispose()
        {
            if (autoCreatedWindow != null)
                autoCreatedWindow.Destroy();
            autoCreatedWindow = null;
            frameListeners.Clear();
            sceneManagers.Clear();
        }
    }

    public class RenderSystemList : IEnumerable<RenderSystem>
    {
        private List<RenderSystem> renderSystems;

        internal RenderSystemList(List<RenderSystem> renderSystems)
        {
            this.renderSystems = new List<RenderSystem>(renderSystems);
        }

        public IEnumerator<RenderSystem> GetEnumerator()
        {
            return renderSystems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return renderSystems.GetEnumerator();
        }
    }

    public class RenderSystem
    {
        private string name;
        private ConfigOptionMap options = new ConfigOptionMap();

        internal RenderSystem(string name)
        {
            this.name = name;
            // These options and their values are fixed, not found from the hardware; Ogre's
            // Direct3D 9 render system builds its device and video mode lists from the adapters
            // and modes it finds.
            options.Add("Anti aliasing", "None", new string[] { "None", "Level 2" });
            options.Add("Full Screen", "Yes", new string[] { "Yes", "No" });
            options.Add("Rendering Device", "Stand-in Display Adapter", new string[] { "Stand-in Display Adapter" });
            options.Add("VSync", "No", new string[] { "Yes", "No" });
            options.Add("Video Mode", "800 x 600 @ 32-bit colour",
                new string[] { "640 x 480 @ 32-bit colour", "800 x 600 @ 32-bit colour", "1024 x 768 @ 32-bit colour" });
        }

        public string Name
        {
            get { return name; }
        }

        // Texture filtering has no effect: no textures are drawn.
        public void _setTextureUnitFiltering(int unit, FilterOptions minFilter, FilterOptions magFilter, FilterOptions mipFilter)
        {
        }

        public ConfigOptionMap GetConfigOptions()
        {
            return options;
        }

        // Takes only one of the option's possible values.
        public void SetConfigOption(string name, string value)
        {
            ConfigOption option = options.Find(name);
            if (option == null)
                throw new ArgumentException("There is no option named '" + name + "'.", "name");
            if (Array.IndexOf(option.possibleValues, value) < 0)
                throw new ArgumentException("'" + value + "' is not a possible value of '" + name + "'.", "value");
            option.currentValue = value;
        }

        internal string GetOption(string name)
        {
            return options.Find(name).currentValue;
        }
    }

    // The options in key order, as in Ogre's map.
    public class ConfigOptionMap
    {
        private SortedList<string, ConfigOption> options = new SortedList<string, ConfigOption>(StringComparer.Ordinal);

        internal ConfigOptionMap()
        {
        }

        internal void Add(string key, string currentValue, string[] possibleValues)
        {
            options.Add(key, new ConfigOption(currentValue, possibleValues));
        }

        internal ConfigOption Find(string key)
        {
            ConfigOption option;
            options.TryGetValue(key, out option);
            return option;
        }

        public uint size()
        {
            return (uint)options.Count;
        }

        public string getitemKey(int index)
        {
            return options.Keys[index];
        }

        public ConfigOption getitemValue(int index)
        {
            return options.Values[index];
        }
    }

    public class ConfigOption
    {
        public string currentValue;
        public readonly string[] possibleValues;

        internal ConfigOption(string currentValue, string[] possibleValues)
        {
            this.currentValue = currentValue;
            this.possibleValues = possibleValues;
        }
    }
}
