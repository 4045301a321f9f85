// Stand-in for Unity's Input System: the keys and the mouse movement of the current frame, which
// the host's part sets before each update.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        public KeyControl(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public bool isPressed { get; private set; }

        // True only in the first frame that the key is held.
        public bool wasPressedThisFrame { get; private set; }

        // Called by the host once a frame with whether the key is held during it.
        public void Hold(bool held)
        {
            wasPressedThisFrame = held && !isPressed;
            isPressed = held;
        }
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f1Key { get; } = new KeyControl("f1");
        public KeyControl f2Key { get; } = new KeyControl("f2");
        public KeyControl f3Key { get; } = new KeyControl("f3");
        public KeyControl f4Key { get; } = new KeyControl("f4");
        public KeyControl f5Key { get; } = new KeyControl("f5");
        public KeyControl rKey { get; } = new KeyControl("r");
        public KeyControl eKey { get; } = new KeyControl("e");
        public KeyControl qKey { get; } = new KeyControl("q");
        public KeyControl upArrowKey { get; } = new KeyControl("upArrow");
        public KeyControl downArrowKey { get; } = new KeyControl("downArrow");
        public KeyControl leftArrowKey { get; } = new KeyControl("leftArrow");
        public KeyControl rightArrowKey { get; } = new KeyControl("rightArrow");
        public KeyControl leftShiftKey { get; } = new KeyControl("leftShift");
        public KeyControl leftCtrlKey { get; } = new KeyControl("leftCtrl");
        public KeyControl equalsKey { get; } = new KeyControl("equals");
        public KeyControl minusKey { get; } = new KeyControl("minus");
        public KeyControl numpadPlusKey { get; } = new KeyControl("numpadPlus");
        public KeyControl numpadMinusKey { get; } = new KeyControl("numpadMinus");

        public IEnumerable<KeyControl> allKeys => GetType().GetProperties()
            .Where(p => p.PropertyType == typeof(KeyControl))
            .Select(p => (KeyControl)p.GetValue(this));
    }

    public class Vector2Control
    {
        // This frame's value, set by the host.
        public Vector2 value { get; set; }

        public Vector2 ReadValue() => value;
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        // This frame's movement.
        public Vector2Control delta { get; } = new Vector2Control();
    }
}
