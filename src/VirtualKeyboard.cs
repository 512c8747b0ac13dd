using System;
using System.Diagnostics;

/// <summary>
/// Starts the Windows touch keyboard for the kiosk's input fields and stops it again. The
/// environment variable TOUCH_KEYBOARD may name another program to start.
/// </summary>
public class VirtualKeyboard {
    private const string TabTipPath = @"C:\Program Files\Common Files\microsoft shared\ink\TabTip.exe";
    private Process keyboardProcess;

    public void ShowTouchKeyboard() {
        // Only one keyboard runs at a time.
        if (keyboardProcess != null && !keyboardProcess.HasExited) {
            return;
        }
        string program = Environment.GetEnvironmentVariable("TOUCH_KEYBOARD");
        if (string.IsNullOrEmpty(program)) {
            program = TabTipPath;
        }
        keyboardProcess = Process.Start(program);
    }

    public void HideTouchKeyboard() {
        if (keyboardProcess != null && !keyboardProcess.HasExited) {
            keyboardProcess.Kill();
        }
        keyboardProcess = null;
    }
}
