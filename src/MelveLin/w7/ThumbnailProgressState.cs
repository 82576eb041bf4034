using System;
using System.Linq;

namespace MelveLin.w7
    {
    // ReSharper disable InconsistentNaming
    // ReSharper disable IdentifierTypo
    /// <summary>
    /// The state of the progress button. Normal (green), Error (red), Pause (yellow) 
    /// </summary>
    public enum ProgressBarState
        {
        /// <summary>
        /// Normal state, progressbar is green 
        /// </summary>
        Normal = 0x00000001,
        /// <summary>
        /// Error state, progressbar is red 
        /// </summary>
        Error = 0x00000002,
        /// <summary>
        /// Pause state, progressbar is yellow 
        /// </summary>
        Pause = 0x00000003,
        }

    /// <summary>
    /// Used by SetProgressState. CAUTION: Flags are not additive! (NoProgress = 0 for example). 
    /// </summary>
    [Flags]
    public enum ThumbnailProgressState
        {
        //TASKBAR	
        /// <summary>
        /// Stops displaying progress and returns the button to its normal state. Call this method with this flag to- dismiss the progress bar when the operation is complete or canceled. 
        /// </summary>
        NoProgress = 0x00000000,
        /// <summary>
        /// The progress indicator does not grow in size, but cycles repeatedly along the length of the taskbar button. 
        /// This indicates activity without specifying what proportion of the progress is complete. Progress is taking 
        ///place, but there is no prediction as to how long the operation will take. 
        /// </summary>
        Indeterminate = 0x00000001,
        /// <summary>
        /// The progress indicator grows in size from left to right in proportion to the estimated amount of the 
        /// operation completed. This is a determinate progress indicator; a prediction is being made as to the ratio of 
        /// completed work to total work. 
        /// </summary>
        Normal = 0x00000002,
        /// <summary>
        /// The progress indicator turns red to show that an error has occurred in one of the windows that is broadcasting
        /// progress. This is a determinate state. If the progress indicator is in the indeterminate state, it switches to 
        /// a red determinate display of a generic percentage not indicative of actual progress.
        /// </summary>
        Error = 0x00000004,
        /// <summary>
        /// The progress indicator turns yellow to show that progress is currently stopped in one of the windows but can 
        /// be resumed by the user. No error condition exists and nothing is preventing the progress from continuing. 
        /// This is a determinate state. If the progress indicator is in the indeterminate state, it switches to a yellow
        /// determinate display of a generic percentage not indicative of actual progress. 
        /// </summary>
        Paused = 0x00000008
        }
    }
