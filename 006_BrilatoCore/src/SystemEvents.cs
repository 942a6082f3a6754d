/*
 * Defines system events as bit flags, so several can be combined in one int, and attaches a UI
 * type editor for editing them.
 */
using ImageUIProtocol;
using NLog;
using JalbeNix;
using PerformanceMonitoring;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Design;
using TubeBase;
using TubeBase.Algorithms;
using TubeBase.Interface;
using TubeBase.Settings;
using TubeContracts;
using TubeContracts.Structs;
using TubeInterop;
using TubeResources;
using TubeSpeedAdvancedAlgorithms;
using TubeUtilities;
using TubeUtilities.Algorithms;
using TubeUtilities.Helpers;
using Vision;


namespace Brilato.Core
{
    [Editor(typeof(nqFlaggedEnumEditor), typeof(UITypeEditor))]
    [nqWrappedEnum(typeof(SystemEvents))]
    [Flags]
    public enum SystemEvents : int
    {
        /// <summary>
        /// Zero means no flag is set, so HasFlag(None) is true for any value.
        /// </summary>
        None = 0,

        DiscardReferenceImage = 1,

        /// <summary>
        /// Value 8 is a single bit, so it combines with DiscardReferenceImage: 1 | 8 gives 9.
        /// </summary>
        UpdateSettingsWindow = 8


    }
}
