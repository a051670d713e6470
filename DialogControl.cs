using System;
using System.Timers;

namespace AutoWeb
{
    /// <summary>
    /// Watches beside the agent on a timer. Each tick first runs the agent's user abort check, then
    /// answers Internet Explorer's modal dialogs: it fills the Choose File to Upload dialog with
    /// CurrentUploadFile, saves downloads and closes the Download complete dialog, and reports each
    /// download dialog it saw through the flags that WaitForFileDownload reads and clears.
    /// </summary>
    public class DialogControl
    {
        public string CurrentUploadFile;

        public bool FileDownloadDialogSeen;

        public bool SaveFileAsDialogSeen;

        public bool DownloadCompleteDialogSeen;

        private AutoWebBase autoWebBase;
        private IeDriver ieDriver;
        private Timer dialogTimer;

        public DialogControl(AutoWebBase autoWebBase, IeDriver ieDriver)
        {
            this.autoWebBase = autoWebBase;
            this.ieDriver = ieDriver;

            dialogTimer = new Timer(1000);
            dialogTimer.Elapsed += new ElapsedEventHandler(OnDialogTimer);
            dialogTimer.Start();
        }

        /// <summary>
        /// The dialogs are found through user32, which exists only on Windows; elsewhere the first
        /// call throws and the timer swallows it, after the abort check has run.
        /// </summary>
        private void OnDialogTimer(object oSender, ElapsedEventArgs argElapsedEvent)
        {
            autoWebBase.CheckForUserAbort(ieDriver);

            // Presses the button with the given text in the dialog.
            Action<IntPtr, string> pressButton = (hDialog, sButtonText) =>
                NativeWin32.SendMessage(NativeWin32.FindWindowEx(hDialog, IntPtr.Zero, "Button", sButtonText), NativeWin32.BM_CLICK, IntPtr.Zero, null);

            IntPtr hWnd = NativeWin32.FindWindow(null, "Choose File to Upload");
            if (hWnd != IntPtr.Zero)
            {
                autoWebBase.WriteCaptureFile("Choose File to Upload dialog seen, setting file '" + CurrentUploadFile + "'", 0);
                // The file name box is the edit control inside the dialog's combo box.
                IntPtr hComboBoxEx = NativeWin32.FindWindowEx(hWnd, IntPtr.Zero, "ComboBoxEx32", null);
                IntPtr hComboBox = NativeWin32.FindWindowEx(hComboBoxEx, IntPtr.Zero, "ComboBox", null);
                IntPtr hEdit = NativeWin32.FindWindowEx(hComboBox, IntPtr.Zero, "Edit", null);
                NativeWin32.SendMessage(hEdit, NativeWin32.WM_SETTEXT, IntPtr.Zero, CurrentUploadFile);
                pressButton(hWnd, "&Open");
            }

            hWnd = NativeWin32.FindWindow(null, "File Download");
            if (hWnd != IntPtr.Zero)
            {
                autoWebBase.WriteCaptureFile("File Download dialog seen, pressing Save", 0);
                pressButton(hWnd, "&Save");
                FileDownloadDialogSeen = true;
            }

            hWnd = NativeWin32.FindWindow(null, "Save As");
            if (hWnd != IntPtr.Zero)
            {
                autoWebBase.WriteCaptureFile("Save As dialog seen, pressing Save", 0);
                pressButton(hWnd, "&Save");
                SaveFileAsDialogSeen = true;
            }

            hWnd = NativeWin32.FindWindow(null, "Download complete");
            if (hWnd != IntPtr.Zero)
            {
                autoWebBase.WriteCaptureFile("Download complete dialog seen, pressing Close", 0);
                pressButton(hWnd, "Close");
                DownloadCompleteDialogSeen = true;
            }
        }
    }
}
