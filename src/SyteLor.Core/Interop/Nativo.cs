/*
 * Declares the user32, dwmapi and gdi32 entry points and constants that screen capture and area
 * detection call. EnumWindows and EnumChildWindows hand each window handle to a callback.
 * Visibility, minimized state, extended style and DWM attributes give facts about a window, while
 * GetWindowRect and the DWM frame bounds give its rectangle. The GDI functions fit the usual copy
 * sequence: get a screen DC, create a compatible DC and bitmap, select the bitmap, BitBlt, then
 * delete and release in reverse order.
 */
using System.Runtime.InteropServices;

namespace SyteLor.Core.Interop;

/// <summary>As chamadas do Windows que a captura e a deteccao de areas usam.</summary>
internal static class Nativo
{
    public const int GWL_EXSTYLE = -20;
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    public const int DWMWA_CLOAKED = 14;
    public const int SM_XVIRTUALSCREEN = 76;
    public const int SM_YVIRTUALSCREEN = 77;
    public const int SM_CXVIRTUALSCREEN = 78;
    public const int SM_CYVIRTUALSCREEN = 79;
    public const uint SRCCOPY = 0x00CC0020;
    public const uint CAPTUREBLT = 0x40000000;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Win32 field order is left, top, right, bottom, so width is Right - Left; Sequential
        /// layout keeps that order when marshalled.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Returning false from the callback stops the enumeration; lParam arrives as passed to the
    /// enumerating call.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")]
    public static extern bool EnumChildWindows(IntPtr pai, EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")]
    public static extern int GetWindowLong(IntPtr hwnd, int indice);
    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int indice);
    /// <summary>
    /// GetDC with IntPtr.Zero gives the DC of the whole screen, and each GetDC needs a matching
    /// ReleaseDC.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")]
    public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    /// <summary>
    /// Both overloads reach one export, and the size argument must match the out type; the return
    /// is an HRESULT, 0 on success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(IntPtr hwnd, int atributo, out int valor, int tamanho);
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(IntPtr hwnd, int atributo, out RECT valor, int tamanho);

    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int largura, int altura);
    [DllImport("gdi32.dll")]
    public static extern IntPtr SelectObject(IntPtr hdc, IntPtr objeto);
    /// <summary>
    /// CAPTUREBLT can be OR-ed with SRCCOPY so layered windows are included in the copy.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool BitBlt(IntPtr destino, int x, int y, int largura, int altura,
        IntPtr origem, int xOrigem, int yOrigem, uint operacao);
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr objeto);
    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(IntPtr hdc);
}
