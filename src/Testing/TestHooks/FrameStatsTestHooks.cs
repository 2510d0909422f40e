/*
 * Measures frame timing and garbage-collector activity between two test hooks. The start hook adds
 * a FrameStatsProbe to the plugin's game object on first use, then resets and enables it; the stop
 * hook disables it and returns its report. While enabled, the probe's Update records each frame's
 * unscaled duration, the heap growth and whether a gen-0 collection happened. Report then turns
 * those samples into one summary line.
 */
using System;
using System.Collections.Generic;
using GunPowdered.Bootstrap;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

/// <summary>
/// Per-frame timing and managed-heap allocation over the measurement window, started and stopped by test hooks.
/// </summary>
internal static class FrameStatsTestHooks
{
    /// <summary>
    /// Created once and reused; later starts only clear and re-enable it.
    /// </summary>
    private static FrameStatsProbe _probe;

    [TestHook("GunPowdered.frameStatsStart")]
    private static string Start()
    {
        ModLog.Verbose("FrameStatsTestHooks.Start()");
        if (_probe == null)
        {
            _probe = Plugin.Instance.gameObject.AddComponent<FrameStatsProbe>();
        }

        _probe.Clear();
        _probe.enabled = true;
        ModLog.Verbose("FrameStatsTestHooks.Start: returns collecting");
        return "collecting";
    }

    [TestHook("GunPowdered.frameStatsStop")]
    private static string Stop()
    {
        ModLog.Verbose("FrameStatsTestHooks.Stop()");
        if (_probe == null)
        {
            ModLog.Verbose("FrameStatsTestHooks.Stop: never started - returns why");
            return "never started";
        }

        // Disabling stops Update, so no frames are added between here and the report.
        _probe.enabled = false;
        var report = _probe.Report() + ", debug log " + ModLog.DebugOn;
        ModLog.Info($"FrameStatsTestHooks.Stop: returns {report}");
        return report;
    }
}

/// <summary>
/// Per-frame delta timing and managed-heap allocation over the measurement window.
/// </summary>
internal sealed class FrameStatsProbe : MonoBehaviour
{
    private readonly List<float> _ms = new(8192);
    private readonly List<float> _gcMs = new(64);
    private long _bytes;
    /// <summary>
    /// Heap size seen at the previous frame. Only rises above it are added to _bytes, so memory
    /// freed by a collection is never subtracted.
    /// </summary>
    private long _lastMem;
    private long _maxMem;
    private int _gcAtStart;
    private int _lastGc;
    private float _startedAt;

    internal void Clear()
    {
        _ms.Clear();
        _gcMs.Clear();
        _bytes = 0;
        _maxMem = 0;
        // The baseline is taken here, so the first frame counts only the growth since the reset.
        _lastMem = System.GC.GetTotalMemory(false);
        _gcAtStart = _lastGc = System.GC.CollectionCount(0);
        _startedAt = Time.realtimeSinceStartup;
        ModLog.Verbose($"FrameStatsProbe.Clear: cleared, heap {_lastMem >> 20} MB, GC count {_gcAtStart}");
    }

    private void Update()
    {
        var ms = Time.unscaledDeltaTime * 1000f;
        _ms.Add(ms);
        var mem = System.GC.GetTotalMemory(false);
        if (mem > _lastMem)
        {
            _bytes += mem - _lastMem;
        }

        if (mem > _maxMem)
        {
            _maxMem = mem;
        }

        _lastMem = mem;
        var gc = System.GC.CollectionCount(0);
        if (gc != _lastGc)
        {
            // The length of each frame in which the gen-0 count changed is kept separately and
            // feeds the GC frames figures.
            _gcMs.Add(ms);
            _lastGc = gc;
        }

        if (RuleLog.Due("frame-stats-probe", 10))
        {
            ModLog.Every("frame-stats-probe", 10, $"FrameStatsProbe: {_ms.Count} frames recorded");
        }
    }

    internal string Report()
    {
        if (_ms.Count == 0) { ModLog.Verbose("FrameStatsProbe.Report: no frames - returns"); return "frames 0"; }

        // The median is the element at half the count in a sorted copy. With frames of 10, 12, 20
        // and 40 ms it takes index 2, which is 20 ms. The thresholds count frames of at least 50
        // and at least 100 ms.
        var sorted = new List<float>(_ms);
        sorted.Sort();
        var sum = 0f;
        var over50 = 0;
        var over100 = 0;
        foreach (var m in _ms)
        {
            sum += m;
            if (m >= 50f) { over50++; }
            if (m >= 100f) { over100++; }
        }

        // The allocation rate divides bytes by the wall-clock seconds since Clear, with the
        // elapsed time floored at 1 ms so it never divides by zero. The shifts by 20 turn bytes
        // into whole megabytes.
        var summary = $"frames {_ms.Count}, average {sum / _ms.Count:0.0} ms, median {sorted[sorted.Count / 2]:0.0} ms, worst {sorted[sorted.Count - 1]:0} ms, over 50 ms {over50}, over 100 ms {over100}" + $", alloc {_bytes / 1024f / Mathf.Max(0.001f, Time.realtimeSinceStartup - _startedAt):0} KB/s ({_bytes / 1024f / _ms.Count:0.0} KB per frame), heap max {_maxMem >> 20} MB" + $", GC {System.GC.CollectionCount(0) - _gcAtStart} in {Time.realtimeSinceStartup - _startedAt:0} s, GC frames {GcFrames()}"; ModLog.Verbose($"FrameStatsProbe.Report: returns {summary}"); return summary;
    }

    private string GcFrames()
    {
        if (_gcMs.Count == 0) { ModLog.Verbose("FrameStatsProbe.GcFrames: no collection - returns none"); return "none"; }

        var sum = 0f;
        var worst = 0f;
        foreach (var m in _gcMs)
        {
            sum += m;
            if (m > worst) { worst = m; }
        }

        var summary = $"average {sum / _gcMs.Count:0} ms, worst {worst:0} ms"; ModLog.Verbose($"FrameStatsProbe.GcFrames: returns {summary}"); return summary;
    }

}
