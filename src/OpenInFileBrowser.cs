using System;
using UnityEngine;

/// <summary>
/// Tells the desktop system the app runs on, and hands a file or folder to its file browser.
/// </summary>
public static class OpenInFileBrowser {
    public static bool IsInMacOS {
        get { return Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer; }
    }

    public static bool IsInWinOS {
        get { return Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer; }
    }

    public static void Open(string path) {
        Application.OpenURL(new Uri(path).AbsoluteUri);
    }
}
