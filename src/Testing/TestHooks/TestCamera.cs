using GunPowdered.Bootstrap;
using KydlCore.Common;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Moves the game's camera for a test hook, and puts it back.
    /// <para>
    /// Placing the camera pauses the game's own camera behaviour, so nothing moves the camera
    /// away again until it is given back.
    /// </para>
    /// <para>
    /// The safety: a camera that is still paused SafetySeconds after the place that paused it
    /// gets switched back on and logged. The timer restarts on every place, so a test holding
    /// the camera for its whole run is fine, and one test's leftover can never hang the next.
    /// </para>
    /// </summary>
    internal static class TestCamera
    {
        /// <summary>How long after the last Place a forgotten camera stays paused before the
        /// safety switches it back on.</summary>
        internal const float SafetySeconds = 10f;

        /// <summary>
        /// Counts every Place. Each safety timer keeps the count it started with, so only the timer
        /// from the latest Place can give the camera back.
        /// </summary>
        private static int _pause;

        /// <summary>
        /// Put the game's camera down at a place, looking at a point, and switch the game's own
        /// camera behaviour off so nothing hands the camera back. Returns whether there WAS a
        /// game camera for it to move.
        /// </summary>
        internal static bool Place(Vector3 at, Vector3 target, string why)
        {
            GameCamera cam = GameCamera.instance;
            Camera cameraComponent = cam != null ? cam.GetComponent<Camera>() : null;
            if (cameraComponent == null)
            {
                ModLog.Verbose("TestCamera.Place(" + why + "): no game camera - returns false");
                return false;
            }
            // The game's camera behaviour is switched off before the camera is moved, so its own
            // update cannot pull the camera back to the player.
            cam.enabled = false;
            cameraComponent.transform.position = at;
            cameraComponent.transform.LookAt(target);
            // The count goes up before the timer starts, so this timer carries this Place's
            // number.
            Plugin.Instance.StartCoroutine(GiveBackLater(++_pause, SafetySeconds));
            ModLog.Verbose("TestCamera.Place(" + why + "): camera paused at " + at.ToString("0.00") +
                           ", looking at " + target.ToString("0.00"));
            return true;
        }

        /// <summary>Switch the game's camera behaviour back on again. Returns whether it is on.</summary>
        internal static bool GiveBack(string why)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null)
            {
                ModLog.Verbose("TestCamera.GiveBack(" + why + "): no game camera - returns false");
                return false;
            }
            // Kept only for the log. Giving back a camera that is already on is harmless and still
            // returns true.
            bool wasOff = !cam.enabled;
            cam.enabled = true;
            ModLog.Verbose("TestCamera.GiveBack(" + why + "): paused before " + wasOff + " - returns " + cam.enabled);
            return cam.enabled;
        }

        private static IEnumerator GiveBackLater(int pause, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // Stops if a later Place has taken over, if the camera is gone, or if the test already
            // gave it back.
            if (pause != _pause || GameCamera.instance == null || GameCamera.instance.enabled) yield break;
            ModLog.Info("TestCamera: still paused " + seconds.ToString("0") + " s after Place (the test " +
                        "never gave it back) - running again");
            GiveBack("safety timer");
        }
    }
}
