using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelveLin.w7
    {
    /// <summary>
    /// ProgressBar, that also shows its Value and Style on the taskbar button of the
    /// ContainerControl's window (Windows 7 and later, when ShowInTaskbar is set). Elsewhere it is
    /// a plain ProgressBar.
    /// </summary>
    public class Windows7ProgressBar : ProgressBar
        {
        /// <summary>
        /// The control whose window owns the taskbar button (usually the form) 
        /// </summary>
        public ContainerControl ContainerControl { get; set; }

        /// <summary>
        /// Show the progress on the taskbar button as well 
        /// </summary>
        public bool ShowInTaskbar { get; set; }

        public new int Value
            {
            get { return base.Value; }
            set
                {
                base.Value = value;
                SetTaskbarProgress();
                }
            }

        public new ProgressBarStyle Style
            {
            get { return base.Style; }
            set
                {
                base.Style = value;
                SetTaskbarProgress();
                }
            }

        static bool IsWindows7OrLater
            {
            get
                {
                OperatingSystem os = Environment.OSVersion;
                return os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 1);
                }
            }

        void SetTaskbarProgress()
            {
            if (ShowInTaskbar && ContainerControl != null && IsWindows7OrLater)
                {
                SetTaskbarProgress(ContainerControl.Handle);
                }
            }

        void SetTaskbarProgress(IntPtr handle)
            {
            ITaskbarList3 taskbar = (ITaskbarList3)new TaskbarList();
            taskbar.HrInit();
            if (Style == ProgressBarStyle.Marquee)
                {
                taskbar.SetProgressState(handle, ThumbnailProgressState.Indeterminate);
                }
            else
                {
                taskbar.SetProgressState(handle, ThumbnailProgressState.Normal);
                taskbar.SetProgressValue(handle, (ulong)(Value - Minimum), (ulong)(Maximum - Minimum));
                }
            }

        [ComImport]
        [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
        [ClassInterface(ClassInterfaceType.None)]
        class TaskbarList
            {
            }

        /// <summary>
        /// The shell's ITaskbarList3: the methods up to SetProgressState, in vtable order 
        /// </summary>
        [ComImport]
        [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3
            {
            // ITaskbarList
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            // ITaskbarList2
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
            // ITaskbarList3
            void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);
            void SetProgressState(IntPtr hwnd, ThumbnailProgressState tbpFlags);
            }
        }
    }
