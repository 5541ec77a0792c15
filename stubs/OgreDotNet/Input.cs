// Stand-in for OgreDotNet (renderer): the event handler that brings frame, keyboard and mouse events to the game.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace OgreDotNet
{
    // Ogre's key codes (the DirectInput scan codes).
    public enum KeyCode
    {
        KC_UNASSIGNED = 0x00,
        KC_ESCAPE = 0x01,
        KC_1 = 0x02,
        KC_2 = 0x03,
        KC_3 = 0x04,
        KC_4 = 0x05,
        KC_5 = 0x06,
        KC_6 = 0x07,
        KC_7 = 0x08,
        KC_8 = 0x09,
        KC_9 = 0x0A,
        KC_0 = 0x0B,
        KC_Q = 0x10,
        KC_W = 0x11,
        KC_E = 0x12,
        KC_R = 0x13,
        KC_T = 0x14,
        KC_Y = 0x15,
        KC_U = 0x16,
        KC_I = 0x17,
        KC_O = 0x18,
        KC_P = 0x19,
        KC_RETURN = 0x1C,
        KC_A = 0x1E,
        KC_S = 0x1F,
        KC_D = 0x20,
        KC_F = 0x21,
        KC_G = 0x22,
        KC_H = 0x23,
        KC_J = 0x24,
        KC_K = 0x25,
        KC_L = 0x26,
        KC_Z = 0x2C,
        KC_X = 0x2D,
        KC_C = 0x2E,
        KC_V = 0x2F,
        KC_B = 0x30,
        KC_N = 0x31,
        KC_M = 0x32,
        KC_SPACE = 0x39,
        KC_F1 = 0x3B,
        KC_F2 = 0x3C,
        KC_F3 = 0x3D,
        KC_F4 = 0x3E,
        KC_F5 = 0x3F,
        KC_F6 = 0x40,
        KC_F7 = 0x41,
        KC_F8 = 0x42,
        KC_F9 = 0x43,
        KC_F10 = 0x44,
        KC_F11 = 0x57,
        KC_F12 = 0x58
    }

    // Ogre 1.x mouse button masks.
    public enum MouseButtonID
    {
        MB_Left = 16,
        MB_Right = 32
    }

    public class FrameEvent
    {
        private float timeSinceLastFrame;

        internal FrameEvent(float timeSinceLastFrame)
        {
            this.timeSinceLastFrame = timeSinceLastFrame;
        }

        // Seconds.
        public float TimeSinceLastFrame
        {
            get { return timeSinceLastFrame; }
        }
    }

    public class KeyEvent
    {
        private KeyCode keyCode;
        private char keyChar;

        internal KeyEvent(KeyCode keyCode, char keyChar)
        {
            this.keyCode = keyCode;
            this.keyChar = keyChar;
        }

        public KeyCode KeyCode
        {
            get { return keyCode; }
        }

        public char KeyChar
        {
            get { return keyChar; }
        }
    }

    public class MouseEvent
    {
        private uint buttonID;

        internal MouseEvent(uint buttonID)
        {
            this.buttonID = buttonID;
        }

        // A MouseButtonID value: 16 left, 32 right.
        public uint ButtonID
        {
            get { return buttonID; }
        }
    }

    public class MouseMotionEvent
    {
        private float deltaX;
        private float deltaY;

        internal MouseMotionEvent(float deltaX, float deltaY)
        {
            this.deltaX = deltaX;
            this.deltaY = deltaY;
        }

        // Fractions of the window's width and height.
        public float DeltaX
        {
            get { return deltaX; }
        }

        public float DeltaY
        {
            get { return deltaY; }
        }
    }

    public delegate bool FrameListenerDelegate(FrameEvent e);
    public delegate void KeyListenerDelegate(KeyEvent e);
    public delegate void MouseListenerDelegate(MouseEvent e);
    public delegate void MouseMotionListenerDelegate(MouseMotionEvent e);

    // The window's keyboard and mouse, and tests, give input through the Inject methods.
    public class EventHandler
    {
        private static Dictionary<Keys, KeyCode> keyCodes;

        private Root root;
        private RenderWindow window;
        private uint buttonsDown;
        private List<Keys> keysDown = new List<Keys>();
        private bool haveMousePosition;
        private int lastMouseX;
        private int lastMouseY;

        public event FrameListenerDelegate FrameStarted;
        public event FrameListenerDelegate FrameEnded;
        public event KeyListenerDelegate KeyPressed;
        public event KeyListenerDelegate KeyReleased;
        public event KeyListenerDelegate KeyClicked;
        public event MouseMotionListenerDelegate MouseMoved;
        public event MouseMotionListenerDelegate MouseDragged;
        public event MouseListenerDelegate MousePressed;
        public event MouseListenerDelegate MouseReleased;

        static EventHandler()
        {
            keyCodes = new Dictionary<Keys, KeyCode>();
            keyCodes.Add(Keys.Escape, KeyCode.KC_ESCAPE);
            keyCodes.Add(Keys.Return, KeyCode.KC_RETURN);
            keyCodes.Add(Keys.Space, KeyCode.KC_SPACE);
            for (int i = 0; i < 26; i++)
                keyCodes.Add(Keys.A + i, (KeyCode)Enum.Parse(typeof(KeyCode), "KC_" + (char)('A' + i)));
            for (int i = 0; i < 10; i++)
            {
                KeyCode digit = (KeyCode)Enum.Parse(typeof(KeyCode), "KC_" + i);
                keyCodes.Add(Keys.D0 + i, digit);
                // Number pad digits give the same codes as the digit row here, whereas Ogre's
                // number pad keys have codes of their own (KC_NUMPAD0 and on).
                keyCodes.Add(Keys.NumPad0 + i, digit);
            }
            for (int i = 0; i < 12; i++)
                keyCodes.Add(Keys.F1 + i, (KeyCode)Enum.Parse(typeof(KeyCode), "KC_F" + (i + 1)));
        }

        public EventHandler(Root root, RenderWindow window)
        {
            this.root = root;
            this.window = window;
        }

        // Makes this a frame listener of the root and wires the window's keyboard and mouse to it.
        public void SubscribeEvents()
        {
            root.AddFrameListener(this);
            window.KeyDown += WindowKeyDown;
            window.KeyUp += WindowKeyUp;
            window.MouseMove += WindowMouseMove;
            window.MouseDown += WindowMouseDown;
            window.MouseUp += WindowMouseUp;
        }

        internal bool RaiseFrameStarted(FrameEvent e)
        {
            return Raise(FrameStarted, e);
        }

        internal bool RaiseFrameEnded(FrameEvent e)
        {
            return Raise(FrameEnded, e);
        }

        private static bool Raise(FrameListenerDelegate handlers, FrameEvent e)
        {
            if (handlers == null)
                return true;
            foreach (FrameListenerDelegate handler in handlers.GetInvocationList())
            {
                if (!handler(e))
                    return false;
            }
            return true;
        }

        public void InjectKeyPress(KeyCode keyCode, char keyChar)
        {
            if (KeyPressed != null)
                KeyPressed(new KeyEvent(keyCode, keyChar));
        }

        // A release raises KeyReleased, then KeyClicked.
        public void InjectKeyRelease(KeyCode keyCode, char keyChar)
        {
            KeyEvent e = new KeyEvent(keyCode, keyChar);
            if (KeyReleased != null)
                KeyReleased(e);
            if (KeyClicked != null)
                KeyClicked(e);
        }

        // dx and dy in pixels; the events carry them as fractions of the window's size. With a button held the
        // move is a drag.
        public void InjectMouseMove(float dx, float dy)
        {
            MouseMotionEvent e = new MouseMotionEvent(dx / window.width, dy / window.height);
            if (buttonsDown != 0)
            {
                if (MouseDragged != null)
                    MouseDragged(e);
            }
            else if (MouseMoved != null)
                MouseMoved(e);
        }

        // button: a MouseButtonID value (16 left, 32 right).
        public void InjectMouseDown(uint button)
        {
            buttonsDown |= button;
            if (MousePressed != null)
                MousePressed(new MouseEvent(button));
        }

        public void InjectMouseUp(uint button)
        {
            buttonsDown &= ~button;
            if (MouseReleased != null)
                MouseReleased(new MouseEvent(button));
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (keysDown.Contains(e.KeyCode))
                return;
            keysDown.Add(e.KeyCode);
            InjectKeyPress(MapKey(e.KeyCode), KeyChar(e));
        }

        private void WindowKeyUp(object sender, KeyEventArgs e)
        {
            keysDown.Remove(e.KeyCode);
            InjectKeyRelease(MapKey(e.KeyCode), KeyChar(e));
        }

        private static KeyCode MapKey(Keys key)
        {
            KeyCode keyCode;
            if (keyCodes.TryGetValue(key, out keyCode))
                return keyCode;
            // Keys outside the letters, digits, F1 to F12, Escape, Return and Space (the arrows,
            // for example) come through as KC_UNASSIGNED here; Ogre has a code of its own for each
            // of them.
            return KeyCode.KC_UNASSIGNED;
        }

        private static char KeyChar(KeyEventArgs e)
        {
            if (e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z)
                return (char)((e.Shift ? 'A' : 'a') + (e.KeyCode - Keys.A));
            if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9)
                return (char)('0' + (e.KeyCode - Keys.D0));
            if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
                return (char)('0' + (e.KeyCode - Keys.NumPad0));
            if (e.KeyCode == Keys.Space)
                return ' ';
            // Punctuation and all other keys give no character here, and Shift changes only
            // letters, so Shift+1 still gives '1'. Ogre gives the character the key types, shifted
            // symbols included.
            return '\0';
        }

        private void WindowMouseMove(object sender, MouseEventArgs e)
        {
            if (haveMousePosition && (e.X != lastMouseX || e.Y != lastMouseY))
                InjectMouseMove(e.X - lastMouseX, e.Y - lastMouseY);
            haveMousePosition = true;
            lastMouseX = e.X;
            lastMouseY = e.Y;
        }

        private void WindowMouseDown(object sender, MouseEventArgs e)
        {
            uint button = ButtonID(e.Button);
            if (button != 0)
                InjectMouseDown(button);
        }

        private void WindowMouseUp(object sender, MouseEventArgs e)
        {
            uint button = ButtonID(e.Button);
            if (button != 0)
                InjectMouseUp(button);
        }

        private static uint ButtonID(MouseButtons button)
        {
            if (button == MouseButtons.Left)
                return (uint)MouseButtonID.MB_Left;
            if (button == MouseButtons.Right)
                return (uint)MouseButtonID.MB_Right;
            // The middle button and any others give 0 and raise no event, whereas Ogre's input
            // also reports the middle button, with mask 64.
            return 0;
        }
    }
}
