/*
 * Adds or removes a Send To shortcut for the app by creating the Windows Shell Link COM object,
 * setting its target, description and icon, and saving it through IPersistFile. Every path is
 * recomputed on each access. All failures are swallowed, so a caller learns the outcome only by
 * reading Exists afterward.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Garrinia.App.Services;

/// <summary>
/// The Send To entry, written as a shortcut file. It points at the app's execution alias when that
/// exists, otherwise at the running executable.
/// </summary>
public static class SendToShortcut
{
    private static string SendToFolder => Environment.GetFolderPath(
        Environment.SpecialFolder.SendTo);

    private static string LinkPath => Path.Combine(SendToFolder, "Garrinia.lnk");

    // app execution aliases live here
    private static string AliasPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "WindowsApps", "garrinia.exe");

    /// <summary>
    /// This reflects only whether the shortcut file is on disk, not where it points.
    /// </summary>
    public static bool Exists => File.Exists(LinkPath);

    public static void Set(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                // Disabling when no shortcut exists does nothing.
                if (File.Exists(LinkPath)) File.Delete(LinkPath);
                return;
            }

            var target = File.Exists(AliasPath) ? AliasPath : Environment.ProcessPath;
            // With no target and no Send To folder there is nothing to write, so the method
            // returns without a shortcut.
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(SendToFolder)) return;

            Directory.CreateDirectory(SendToFolder);
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetDescription("Send with Garrinia");
            var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "Garrinia.ico");
            // Without the bundled icon, the shortcut uses the first icon of the target program.
            link.SetIconLocation(File.Exists(icon) ? icon : target, 0);
            ((IPersistFile)link).Save(LinkPath, true);
            // This is not reached when an earlier call throws, because the catch below swallows
            // the error.
            Marshal.ReleaseComObject(link);
        }
        catch (Exception)
        {
            // best effort: not worth taking the app down for
        }
    }

    /// <summary>
    /// The Guid binds this empty class to a COM class, so new ShellLink() creates that COM object.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    // The vtable is declared in full, in order, but unused members are typed loosely: only SetPath,
    // SetDescription, SetIconLocation and Save are ever called.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idl);
        void SetIDList(IntPtr idl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int cch, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relPath, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
