/*
 * Holds Windows virtual-key codes and small helpers around them. Digit, F and Letter compute codes
 * from the start of a contiguous run, and IsModifier classifies the modifier keys. NumpadTwin
 * pairs top-row keys with their numpad counterparts in both directions. Name turns a code into the
 * text shown in combos, with a hex fallback for any code it does not list.
 */
namespace BentoBox
{
    /// <summary>Windows virtual-key codes used by the hotkey map, plus their
    /// display names and numpad twins.</summary>
    internal static class Vk
    {
        /// <summary>
        /// For contiguous runs only the endpoints are named (D0, A and Z, NumPad0, F1 and F24). The
        /// helpers and the range patterns in Name rely on the codes in between running in sequence.
        /// </summary>
        public const int Back = 8;
        public const int Tab = 9;
        public const int Enter = 13;
        public const int Shift = 16;
        public const int Control = 17;
        public const int Menu = 18;
        public const int Pause = 19;
        public const int CapsLock = 20;
        public const int Escape = 27;
        public const int Space = 32;
        public const int PageUp = 33;
        public const int PageDown = 34;
        public const int End = 35;
        public const int Home = 36;
        public const int Left = 37;
        public const int Up = 38;
        public const int Right = 39;
        public const int Down = 40;
        public const int PrintScreen = 44;
        public const int Insert = 45;
        public const int Delete = 46;
        public const int D0 = 48;
        public const int A = 65;
        public const int Z = 90;
        public const int LWin = 91;
        public const int RWin = 92;
        public const int Apps = 93;
        public const int NumPad0 = 96;
        public const int Multiply = 106;
        public const int Add = 107;
        public const int Subtract = 109;
        public const int Decimal = 110;
        public const int Divide = 111;
        public const int F1 = 112;
        public const int F24 = 135;
        public const int NumLock = 144;
        public const int Scroll = 145;
        public const int LShift = 160;
        public const int RShift = 161;
        public const int LControl = 162;
        public const int RControl = 163;
        public const int LMenu = 164;
        public const int RMenu = 165;
        public const int Oem1 = 186;
        public const int Oemplus = 187;
        public const int Oemcomma = 188;
        public const int OemMinus = 189;
        public const int OemPeriod = 190;
        public const int OemQuestion = 191;
        public const int Oemtilde = 192;
        public const int OemOpenBrackets = 219;
        public const int Oem5 = 220;
        public const int OemCloseBrackets = 221;
        public const int Oem7 = 222;
        public const int Oem102 = 226;

        /// <summary>
        /// Digit(7) is 48 + 7 = 55, the top-row 7 key. The argument is not checked, so only 0 to 9
        /// gives a digit key.
        /// </summary>
        public static int Digit(int n) => D0 + n;

        /// <summary>
        /// Counts from 1, so F(1) is 112 and F(6) is 117.
        /// </summary>
        public static int F(int n) => F1 + n - 1;

        /// <summary>
        /// Letter key codes equal uppercase ASCII, so Letter('b') gives 'B', which is 66.
        /// Characters with no uppercase form pass through unchanged.
        /// </summary>
        public static int Letter(char c) => char.ToUpperInvariant(c);

        /// <summary>
        /// Covers the generic Shift, Ctrl and Alt codes 16 to 18, their left and right forms 160 to
        /// 165, and the Win keys 91 and 92. Apps (93) does not count as a modifier.
        /// </summary>
        public static bool IsModifier(int vk) =>
            (vk >= LShift && vk <= RMenu)
            || (vk >= Shift && vk <= Menu)
            || vk == LWin || vk == RWin;

        /// <summary>The same key on the other side of the keyboard: top-row digits and
        /// numpad digits, =/Num + and -/Num -. 0 when there is none.</summary>
        public static int NumpadTwin(int vk)
        {
            // Top-row 7 is 55, which maps to 96 + 7 = 103 (Num 7). The next line maps 103 back to
            // 55.
            if (vk >= D0 && vk <= D0 + 9) return NumPad0 + (vk - D0);
            if (vk >= NumPad0 && vk <= NumPad0 + 9) return D0 + (vk - NumPad0);
            switch (vk)
            {
                // Every pair maps both ways, so the twin of a twin is the original key: 187 (=)
                // goes to 107 (Num +) and back.
                case Oemplus: return Add;
                case Add: return Oemplus;
                case OemMinus: return Subtract;
                case Subtract: return OemMinus;
                // Callers treat any result above 0 as having a twin.
                default: return 0;
            }
        }

        /// <summary>
        /// Digits and letters render as their own character because their codes equal ASCII, so 55
        /// gives "7" and 66 gives "B". Numpad digits render as "Num 7", and 117 renders as "F6".
        /// Oem5 and Oem102 both show a backslash. An unlisted code such as 255 gives "Key 0xFF".
        /// </summary>
        public static string Name(int vk) => vk switch
        {
            0 => "",
            Back => "Backspace",
            Tab => "Tab",
            Enter => "Enter",
            Escape => "Esc",
            Space => "Space",
            Pause => "Pause",
            PageUp => "PgUp",
            PageDown => "PgDn",
            End => "End",
            Home => "Home",
            Insert => "Ins",
            Delete => "Del",
            Left => "Left",
            Right => "Right",
            Up => "Up",
            Down => "Down",
            PrintScreen => "PrtSc",
            >= D0 and <= D0 + 9 => ((char)vk).ToString(),
            >= A and <= Z => ((char)vk).ToString(),
            >= NumPad0 and <= NumPad0 + 9 => "Num " + (vk - NumPad0),
            Multiply => "Num *",
            Add => "Num +",
            Subtract => "Num -",
            Decimal => "Num .",
            Divide => "Num /",
            >= F1 and <= F24 => "F" + (vk - F1 + 1),
            Apps => "Menu",
            Oem1 => ";",
            Oemplus => "=",
            Oemcomma => ",",
            OemMinus => "-",
            OemPeriod => ".",
            OemQuestion => "/",
            Oemtilde => "`",
            OemOpenBrackets => "[",
            Oem5 => "\\",
            OemCloseBrackets => "]",
            Oem7 => "'",
            Oem102 => "\\",
            _ => $"Key 0x{vk:X2}",
        };
    }
}
