/*
 * Small data classes that carry input events. InputEvent is an empty base, so events of different
 * kinds can share one type and be told apart by their runtime type. Each subclass only copies its
 * constructor arguments into public fields. The key events carry both a character and an
 * OgreDotNet KeyCode, the same pair that GUISystem.NotifyKeyDown and NotifyKeyUp accept.
 */
using Microsoft.DirectX;

namespace RaltaRio.JOTDR
{
    internal class InputEvent
    {
    }

    internal class MouseMoveEvent : InputEvent
    {
        /// <summary>
        /// Relative movement, matching GUISystem.NotifyMouseMove, which adds the deltas to the
        /// normalised cursor position.
        /// </summary>
        public float deltaX, deltaY;

        public MouseMoveEvent(float deltaX, float deltaY)
        {
            this.deltaX = deltaX;
            this.deltaY = deltaY;
        }
    }
    
    internal class MousePressEvent : InputEvent
    {
        /// <summary>
        /// Buttons here are plain integer IDs, whereas GUISystem takes a MouseButton value.
        /// </summary>
        public int buttonID;

        public MousePressEvent(int buttonID)
        {
            this.buttonID = buttonID;
        }
    }

    internal class MouseReleaseEvent : InputEvent
    {
        public int buttonID;

        public MouseReleaseEvent(int buttonID)
        {
            this.buttonID = buttonID;
        }
    }

    internal class KeyPressEvent : InputEvent
    {
        public char keyChar;
        public OgreDotNet.KeyCode keyCode;

        public KeyPressEvent(char keyChar, OgreDotNet.KeyCode keyCode)
        {
            this.keyChar = keyChar;
            this.keyCode = keyCode;
        }
    }

    internal class KeyReleaseEvent : InputEvent
    {
        public char keyChar;
        public OgreDotNet.KeyCode keyCode;

        public KeyReleaseEvent(char keyChar, OgreDotNet.KeyCode keyCode)
        {
            this.keyChar = keyChar;
            this.keyCode = keyCode;
        }
    }
}
