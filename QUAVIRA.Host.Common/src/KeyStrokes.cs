namespace QUAVIRA.Host.Common
{
    /// <summary>
    /// The key strokes virtual keys give: letters in the case shift and caps lock give, the digits
    /// and the punctuation with their shifted pairs, the control keys by code; what a key can't
    /// give comes as 0.
    /// </summary>
    internal static class KeyStrokes
    {
        /// <summary>
        /// Windows virtual-key codes. The shifted pairs below follow the US keyboard layout.
        /// </summary>
        public const int Back = 8;
        public const int Clear = 12;
        public const int Return = 13;
        public const int Escape = 27;
        public const int Space = 32;
        public const int Semicolon = 186;
        public const int EqualsSign = 187;
        public const int Comma = 188;
        public const int Minus = 189;
        public const int Period = 190;
        public const int Slash = 191;
        public const int Grave = 192;
        public const int OpenBracket = 219;
        public const int Backslash = 220;
        public const int CloseBracket = 221;
        public const int Quote = 222;
        private const string ShiftedDigits = ")!@#$%^&*(";

        /// <summary>The stroke a virtual key gives, or 0 where it gives none.</summary>
        public static byte Of(int virtualKey, bool shift, bool capsLock)
        {
            if (virtualKey is >= 'A' and <= 'Z')
            {
                // Capital only when exactly one of shift and caps lock is on. Adding 32 lowers the
                // letter: 'Q' (81) becomes 'q' (113), so shift with caps lock on gives 'q'.
                return (byte)(shift != capsLock ? virtualKey : virtualKey + 32);
            }

            if (virtualKey is >= '0' and <= '9')
            {
                // The shifted symbol is indexed by the digit, so '1' with shift gives '!'. Caps
                // lock does not affect digits.
                return (byte)(shift ? ShiftedDigits[virtualKey - '0'] : virtualKey);
            }

            string pair = virtualKey switch
            {
                Semicolon => ";:",
                EqualsSign => "=+",
                Comma => ",<",
                Minus => "-_",
                Period => ".>",
                Slash => "/?",
                Grave => "`~",
                OpenBracket => "[{",
                Backslash => "\\|",
                CloseBracket => "]}",
                Quote => "'\"",
                _ => null,
            };
            if (pair != null)
            {
                // Index 0 is unshifted and 1 is shifted; caps lock is ignored here too.
                return (byte)pair[shift ? 1 : 0];
            }

            // Control keys and space give their own code whatever the shift state.
            if (virtualKey is Back or Clear or Return or Escape or Space)
            {
                return (byte)virtualKey;
            }

            return 0;
        }
    }
}
