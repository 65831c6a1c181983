using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace SyteLor.App;

/// <summary>
/// Atalhos globais com <c>RegisterHotKey</c> — explicitos, auditaveis e
/// sem hook de teclado: cada atalho vira um id proprio registrado na janela
/// oculta do thread da UI. Os hotkeys chegam pela mensagem de thread
/// (ThreadFilterMessage) e pelo HwndHook da janela oculta — por isso sao
/// duas vias, ambas com o mesmo despacho.
/// </summary>
public sealed class TeclaAtalho : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int BASE_ID = 0x0A10;
    private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002,
                       MOD_SHIFT = 0x0004, MOD_WIN = 0x0008, MOD_NOREPEAT = 0x4000;

    private readonly HwndSource? _janelaOculta;
    private readonly IntPtr _alvo;
    private readonly HashSet<int> _reservadas = new();

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr h, int id);

    /// <summary>Identificador da janela que recebe os hotkeys (0 = nenhuma).</summary>
    public IntPtr Alvo => _alvo;

    public event Action<int>? Acionada; // recebe o indice do atalho

    public TeclaAtalho()
    {
        try
        {
            // Janela oculta no MESMO thread da UI: os hotkeys chegam nela
            // como WM_HOTKEY, despachados pela propria bomba de mensagens
            // do WPF — sem thread dedicado lendo GetMessage por id.
            var p = new HwndSourceParameters("SyteLorAtalho")
            {
                Width = 1, Height = 1,
                PositionX = -32000, PositionY = -32000,
                WindowStyle = unchecked((int)0x80000000), // WS_POPUP
            };
            _janelaOculta = new HwndSource(p);
            _janelaOculta.AddHook(Filtro);
            _alvo = _janelaOculta.Handle;
        }
        catch (Exception)
        {
            // With no hidden window, _alvo stays zero and RegisterHotKey binds to the calling
            // thread, whose WM_HOTKEY reaches only FiltroLinha.
            _janelaOculta = null;
            _alvo = IntPtr.Zero;
        }
        ComponentDispatcher.ThreadFilterMessage += FiltroLinha;
    }

    private IntPtr Filtro(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool tratado)
    {
        if (msg == WM_HOTKEY && Avisar(wp.ToInt32())) tratado = true;
        return IntPtr.Zero;
    }

    // Via da mensagem de thread — ve os WM_HOTKEY antes do despacho para a
    // janela; a do HwndHook cobre o que chegar direto na janela oculta.
    private void FiltroLinha(ref MSG msg, ref bool tratado)
    {
        // Skips a message another filter already handled, so one press raises Acionada at most
        // once. A handled message is also not dispatched to the window, so the HwndHook does not
        // see it again.
        if (tratado) return;
        if (msg.message == WM_HOTKEY && Avisar(msg.wParam.ToInt32())) tratado = true;
    }

    private bool Avisar(int idBruto)
    {
        int idx = idBruto - BASE_ID;
        // Ids this instance never registered return false and pass through untouched.
        if (!_reservadas.Contains(idx)) return false;
        Acionada?.Invoke(idx);
        return true;
    }

    /// <summary>true se o sistema aceitou o atalho.</summary>
    public bool Registrar(int numero, ModifierKeys mods, Key tecla)
    {
        // Releases any earlier combination under this number before registering the new one.
        Soltar(numero);
        // MOD_NOREPEAT stops a held key from firing repeatedly.
        uint m = MOD_NOREPEAT;
        if (mods.HasFlag(ModifierKeys.Control)) m |= MOD_CONTROL;
        if (mods.HasFlag(ModifierKeys.Alt)) m |= MOD_ALT;
        if (mods.HasFlag(ModifierKeys.Shift)) m |= MOD_SHIFT;
        if (mods.HasFlag(ModifierKeys.Windows)) m |= MOD_WIN;

        uint vk = (uint)KeyInterop.VirtualKeyFromKey(tecla);
        if (vk == 0) return false;

        // The id is offset by BASE_ID: numero 3 becomes 0x0A13, and Avisar subtracts it back to 3.
        if (!RegisterHotKey(_alvo, BASE_ID + numero, m, vk)) return false;
        // Only added on success, so Soltar and Dispose unregister only ids the system accepted.
        _reservadas.Add(numero);
        return true;
    }

    public void Soltar(int numero)
    {
        if (!_reservadas.Remove(numero)) return;
        UnregisterHotKey(_alvo, BASE_ID + numero);
    }

    public void Dispose()
    {
        foreach (var n in _reservadas.ToList())
            UnregisterHotKey(_alvo, BASE_ID + n);
        _reservadas.Clear();
        // ComponentDispatcher is static and would otherwise keep this instance alive.
        ComponentDispatcher.ThreadFilterMessage -= FiltroLinha;
        _janelaOculta?.Dispose();
    }
}
