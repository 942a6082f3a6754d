/*
 * Records live camera stripes into one raw file per camera while recording is on. Start opens the
 * files in a given folder under a lock and sets the flag that Record checks. Record decides from
 * the options and the sync LED state whether a frame is kept, stamps the line number and LED state
 * as digits into the first stripe's memory, and writes each stripe's bytes straight to its file
 * handle. Stop clears the flag and disposes the files under the same lock. Start must run before
 * Record, because Record indexes the stream array that Start builds.
 */
using System;
using System.CodeDom;
using TubeInterop;
using System.IO;
using AuxiliaryFunctions.IO;

namespace TubeSystem.CameraLiveStream
{
    public class nqCameraStreamWriter
    {


        /// <summary>
        /// Overlay settings used by Record. Start replaces both fields with its arguments, which
        /// may be null, and Record then skips that overlay.
        /// </summary>
        public nqLineNumberDraw lineNumberDraw = nqLineNumberDraw.CreateDefault(false);
        public nqSyncLedStateDraw syncLedStateDraw = nqSyncLedStateDraw.CreateDefault(false);

        /// <summary>
        /// Read on every Record call, so a change takes effect on the next frame without a restart.
        /// </summary>
        public nqCameraWriterEaVOptions options = nqCameraWriterEaVOptions.cwoEaVRecordNotEavOrUndefinedOrAll;
        /// <summary>
        /// Whether or not the writer is actually writing right now.
        /// </summary>
        public bool IsRecordingOn
        {
            get { return isRecordingOn; }
        }

        /// <summary>
        /// Start writing to the file
        /// </summary>
        public bool Start(int aStripeWidthPerCamera, int aNumberOfStripeCamerasExpected, string fullPath, nqLineNumberDraw aLineNumberDraw, nqSyncLedStateDraw aSyncLedStateDraw)
        {
            // A second Start while recording changes nothing, keeps the old files and drawers, and
            // still returns true.
            if (!isRecordingOn)
            {
                numberOfStripeCamerasExpected = aNumberOfStripeCamerasExpected;
                stripeWidthPerCamera = aStripeWidthPerCamera;
                this.lineNumberDraw = aLineNumberDraw;
                this.syncLedStateDraw = aSyncLedStateDraw;
                // simulation stream initialization
                lock (simulationStreamLockObject)
                {
                    // One stream per expected camera. Record writes stripe i to entry i, so it
                    // must get no more stripes than this count.
                    simulationOutputStreamsWithPtr = new nqFileStreamWithPtr[aNumberOfStripeCamerasExpected];
                    
                    for (int j = 0; j < aNumberOfStripeCamerasExpected; j++)
                    {
                        // The file name is the pattern filled with the camera index 0, 1, ... and
                        // joined to fullPath.
                        string fileName = Path.Combine(fullPath, string.Format(nqFile.OutputSimulationStreamFileNamePattern, j));
                        simulationOutputStreamsWithPtr[j] = new nqFileStreamWithPtr(fileName);
                    }

                    // Set inside the lock, so Record cannot see the flag before every stream
                    // exists.
                    writeSimulationStream = true;
                }

                isRecordingOn = true;
            }

            return isRecordingOn;
        }
        /// <summary>
        /// Stop writing to the file.
        /// </summary>
        public bool Stop()
        {

            if (isRecordingOn)
            {

                // stop writing to a file
                // simulation stream finalization
                lock (simulationStreamLockObject)
                {
                    // Cleared before disposing, under the same lock Record holds while writing. A
                    // running write therefore finishes first, and later calls skip writing instead
                    // of using a closed handle.
                    writeSimulationStream = false;
                    foreach (nqFileStreamWithPtr stream in simulationOutputStreamsWithPtr)
                    {
                        stream.Dispose();
                    }
                }

                isRecordingOn = false;
            }

            // Returns true once stopped, and also when Stop is called while not recording.
            return !isRecordingOn;

        }

        /// <summary>
        /// Decides from options and the LED data whether to keep the frame, then writes it. With
        /// cwoEaVRecordNotEavOrUndefinedOrAll every frame is kept. With the other options, only
        /// frames with a nonzero sync LED state are kept: for any such state, only with
        /// syncLedsStateError set, or only with it clear. Example: cwoEaVRecordWithBadLedCodeOnly
        /// with state 5 and error true records, while the same option with error false, or with
        /// state 0, does not.
        /// </summary>
        public void Record(
            IntPtr[] aStripes,
            int aCameraStripeHeight_lines, 
            int aNumberOfLinesToSkipFromTopDuringCopyStripe, 
            long aCurrentLineNumber,
            int aCurrentSyncLedState,
            bool syncLedsStateError)
        {
            // determine whether the frame should be recorded based on the stored options and the current data
                        // generally true
            bool record = (options == nqCameraWriterEaVOptions.cwoEaVRecordNotEavOrUndefinedOrAll);

            // override true if the sync led state is something other than 0 (eav/undefined)
            if (
                aCurrentSyncLedState != 0 // eav or undefined
                && (
                    (options == nqCameraWriterEaVOptions.cwoEaVRecordWithAnyLedCode)
                    ||
                    (
                        options == nqCameraWriterEaVOptions.cwoEaVRecordWithBadLedCodeOnly
                        &&
                        syncLedsStateError
                        )
                    ||
                    (
                        options == nqCameraWriterEaVOptions.cwoEaVRecordWithGoodLedCodeOnly
                        &&
                        !syncLedsStateError
                        )
                )
                )
            {
                record = true;
            }



            if (record)
            {
                // simulation stream
                lock (simulationStreamLockObject)
                {
                    // False before Start and after Stop, so frames arriving then are dropped
                    // without any error.
                    if (writeSimulationStream)
                    {

                        for (int i = 0; i < aStripes.Length; i++)
                        {
                            unsafe
                            {
                                byte* ptr = (byte*)aStripes[i];
                                // Each line is stripeWidthPerCamera * 4 bytes, so skipping 2 lines
                                // of a 1024-wide stripe moves the pointer 2 * 1024 * 4 = 8192
                                // bytes.
                                ptr += aNumberOfLinesToSkipFromTopDuringCopyStripe * stripeWidthPerCamera * 4;

                                // Overlays go only into the first stripe and are drawn into the
                                // source buffer itself, so they end up in the bytes written below
                                // and also stay in the caller's memory.
                                if (i == 0)
                                {
                                    //first stripe    
                                    if (lineNumberDraw != null && lineNumberDraw.isEnabled)
                                    {
                                        nqFastMemoryDraw.DrawSegmentCode(
                                            (IntPtr)ptr, 
                                            stripeWidthPerCamera, lineNumberDraw.xPosition, 
                                            lineNumberDraw.yPosition, 
                                            aCurrentLineNumber, 
                                            lineNumberDraw.digits, 
                                            lineNumberDraw.space, 
                                            0);
                                    }


                                    if (syncLedStateDraw != null && syncLedStateDraw.isEnabled)
                                    {
                                        // The last argument is 2 instead of 0 when
                                        // syncLedsStateError is set.
                                        nqFastMemoryDraw.DrawSegmentCode(
                                            (IntPtr)ptr, 
                                            stripeWidthPerCamera, syncLedStateDraw.xPosition, 
                                            syncLedStateDraw.yPosition, 
                                            aCurrentSyncLedState, 
                                            syncLedStateDraw.digits, 
                                            syncLedStateDraw.space,
                                            syncLedsStateError ? 2 : 0);
                                    }


                                }




                                uint pdwWritten = 0;

                                // Writes aCameraStripeHeight_lines full lines starting after the
                                // skipped lines. For example, 100 lines of width 1024 give 100 *
                                // 1024 * 4 = 409600 bytes.
                                Kernel32.WriteFile(
                                  simulationOutputStreamsWithPtr[i].fileHandle,
                                  ((IntPtr)ptr),
                                  (uint)(aCameraStripeHeight_lines * stripeWidthPerCamera * 4),
                                  out pdwWritten,
                                  IntPtr.Zero);

                            }
                        }
                    }
                }
                    
            }
                

        }

        /// <summary>
        /// Guards writeSimulationStream and the stream array across Start, Stop and Record.
        /// </summary>
        object simulationStreamLockObject = new object();
        bool writeSimulationStream;
        nqFileStreamWithPtr[] simulationOutputStreamsWithPtr;
        int numberOfStripeCamerasExpected;
        int stripeWidthPerCamera;
        bool isRecordingOn;

    }


}
