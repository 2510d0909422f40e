// Replacement of the core library (KydlCore), written from the mod's calls: holds back a game
// (gamepad) button from the game while a condition holds. The core plug-in's Harmony prefixes on
// ZInput.GetButton/GetButtonDown/GetButtonUp answer false for a held-back button; RealDown asks
// past the mask.
using System;
using System.Collections.Generic;

namespace KydlCore.Common
{
    public static class KyPadMask
    {
        private sealed class Claim
        {
            public string Button;
            public Func<bool> WhileTrue;
            public string Reason;
        }

        private static readonly List<Claim> Claims = new List<Claim>();
        [ThreadStatic] private static bool _real;

        /// <summary>Holds the button back while whileTrue() holds; the same button and reason again replaces the earlier claim.</summary>
        public static bool Add(string zinputButton, Func<bool> whileTrue, string reason)
        {
            if (string.IsNullOrEmpty(zinputButton) || whileTrue == null) return false;
            Claims.RemoveAll(c => c.Button == zinputButton && c.Reason == reason);
            Claims.Add(new Claim { Button = zinputButton, WhileTrue = whileTrue, Reason = reason });
            ModLog.Verbose("KyPadMask: " + zinputButton + " held back while " + reason);
            return true;
        }

        /// <summary>Whether the button went down this frame, whatever the mask.</summary>
        public static bool RealDown(string zinputButton)
        {
            _real = true;
            try { return ZInput.GetButtonDown(zinputButton); }
            finally { _real = false; }
        }

        internal static bool Masked(string button)
        {
            if (_real || button == null) return false;
            foreach (Claim c in Claims)
            {
                if (c.Button != button) continue;
                try { if (c.WhileTrue()) return true; }
                catch (Exception e) { ModLog.Warn("KyPadMask: the condition for " + button + " (" + c.Reason + ") failed: " + e.Message); }
            }
            return false;
        }

        /// <summary>Harmony prefix on ZInput's button reads (parameter "name" as the game's).</summary>
        internal static bool ButtonPrefix(string name, ref bool __result)
        {
            if (!Masked(name)) return true;
            __result = false;
            return false;
        }
    }
}
