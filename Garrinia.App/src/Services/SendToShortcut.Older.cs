/*
 * Adds or removes the "Send to" shortcut. Set(true) chooses a target and builds a .lnk through the
 * shell-link COM object, saving it with IPersistFile, while Set(false) deletes the file. Exists
 * only checks that the .lnk file is there, not where it points. Every failure inside Set is
 * swallowed.
 */
using System.Runtime.InteropServices;

namespace Garrinia.App.Services;

/// <summary>
/// The "Send to" menu entry: a plain shortcut in the user's SendTo folder pointing at the
/// packaged app alias in %LOCALAPPDATA%\Microsoft\WindowsApps when it exists, otherwise at the
/// running executable.
/// </summary>
public static class SendToShortcut
{
    /// <summary>
    /// These properties are evaluated again on each access, so they follow the current user's
    /// folders.
    /// </summary>
    private static string SendToFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.SendTo);

    private static string LinkPath => Path.Combine(SendToFolder, "Garrinia.lnk");

    private static string AliasPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "WindowsApps", "garrinia.exe");

    public static bool Exists => File.Exists(LinkPath);

    public static void Set(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                if (File.Exists(LinkPath)) File.Delete(LinkPath);
                return;
            }

            // Prefer the packaged app alias; fall back to this process's own path.
            var target = File.Exists(AliasPath) ? AliasPath : Environment.ProcessPath;
            // ProcessPath can be null, and GetFolderPath returns an empty string when the folder
            // can't be resolved. In either case nothing is written.
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(SendToFolder)) return;

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(SendToFolder);
            // Creating the COM class and casting it to the interface gives the link object that is
            // then filled in and saved.
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetDescription("Send with Garrinia");
            // Use the bundled icon when it's there; otherwise the target's own.
            var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "Garrinia.ico");
            // Icon index 0 is the first icon in either the .ico file or the target executable.
            link.SetIconLocation(File.Exists(icon) ? icon : target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(LinkPath, fRemember: true);
            Marshal.ReleaseComObject(link);
        }
        catch (Exception)
        {
            // A shortcut we couldn't write doesn't stop the app from running.
        }
    }

    /// <summary>
    /// The Guid attribute binds this empty class to the COM class that creates shell links.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>
    /// COM calls these methods by vtable slot, so they must stay in exactly this order, including
    /// the ones that are never called.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file,
            int cch, nint findData, uint flags);
        void GetIDList(out nint idl);
        void SetIDList(nint idl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder iconPath,
            int cch, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relPath, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
