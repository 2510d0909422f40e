/*
 * Serves IClock's Now from Unity's Time.time, the scaled seconds since the game started.
 */
using KydlCore.Common;
using KydlCore.Core;
using GunPowdered.Core;
using UnityEngine;

namespace GunPowdered.Integrations.Valheim
{
    internal sealed class GameClock : IClock
    {
        public float Now { get { return Time.time; } }
    }
}
