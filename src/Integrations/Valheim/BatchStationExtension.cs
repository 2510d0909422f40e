using System.Collections.Generic;
using KydlCore.Common;
using GunPowdered.Core;
using UnityEngine;

namespace GunPowdered.Integrations.Valheim
{
    // Furnace and Foundry extensions. A prefab carrying this component counts as an extension of a
    // batch station standing within Range metres of it.
    //
    // Counting, not a hover join: OnEnable/OnDisable maintain a live list, and a look-up walks the
    // list, drops what is no longer there, and keeps what is in range.
    internal sealed class BatchStationExtension : MonoBehaviour
    {
        // Metres, measured from the given point to the position of the part that carries this
        // component.
        internal const float Range = 5f;

        /// <summary>
        /// Every enabled extension that is not a build ghost, shared by all instances and all
        /// stations. Entries that compare null under Unity stay here until KindsNear prunes them.
        /// </summary>
        private static readonly List<BatchStationExtension> Live = new List<BatchStationExtension>();

        [SerializeField] private string _station;
        [SerializeField] private string _kind;

        internal string Station { get { return _station; } set { _station = value; } }
        internal string Kind { get { return _kind; } set { _kind = value; } }

        private bool Placed
        {
            get { ZNetView view = GetComponent<ZNetView>(); return view != null && view.IsValid(); }
        }

        private void OnEnable()
        {
            // A kind set before enabling is kept; otherwise it falls back to the prefab name.
            if (Kind == null) { Kind = Utils.GetPrefabName(gameObject); }
            // A build ghost is not a part at all and counts nothing.
            if (Player.IsPlacementGhost(gameObject))
            {
                if (RuleLog.IsOn()) { ModLog.Verbose("BatchStationExtension.OnEnable: " + Kind + " is a build ghost, not counted - returns"); }
                return;
            }
            // Keeps one entry per instance even if OnEnable runs twice without an OnDisable
            // between.
            if (!Live.Contains(this)) { Live.Add(this); }
            if (RuleLog.IsOn()) { ModLog.Verbose("BatchStationExtension.OnEnable: " + Kind + " for " + Station + " at " + transform.position + " counted, " + Live.Count + " live extension(s)"); }
        }
        private void OnDisable()
        {
            Live.Remove(this);
            if (RuleLog.IsOn()) { ModLog.Verbose("BatchStationExtension.OnDisable: " + Kind + " for " + Station + " removed, " + Live.Count + " live extension(s)"); }
        }

        // The kinds of this station's extensions within Range of point - the counting in one
        // call, so the hover reads the list once instead of asking per kind.
        internal static List<string> KindsNear(string station, Vector3 point)
        {
            List<string> kinds = new List<string>();
            // Walks backwards so RemoveAt(i) shifts only entries already visited.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                BatchStationExtension e = Live[i];
                if (e == null) { Live.RemoveAt(i); if (RuleLog.IsOn()) { ModLog.Verbose("BatchStationExtension.KindsNear: skips to the next item (continue) because e == null (line 55)"); } continue; }
                // An extension whose ZNetView is not valid yet is skipped but stays listed, so it
                // counts once it becomes valid.
                if (!e.Placed) { if (RuleLog.IsOn()) { ModLog.Verbose("BatchStationExtension.KindsNear: skips to the next item (continue) because !e.Placed (line 56)"); } continue; }
                Vector3 d = e.transform.position - point;
                // One entry per extension, so two extensions of the same kind add that kind twice.
                if (e.Station == station && StationPlacementRules.InRange(d.x, d.y, d.z, Range)) { kinds.Add(e.Kind); }
            }
            // The live set changes as extensions are placed and destroyed, and a hover looks this up
            // every frame - at most one line per station per couple of seconds, not one per frame.
            if (RuleLog.IsOn()) { ModLog.Every("BatchStationExtension.KindsNear:" + station, 2.0, "BatchStationExtension.KindsNear(" + station + ", " + point + "): returns " + kinds.Count + " of " + Live.Count + " live extension(s)"); }
            return kinds;
        }
    }
}
