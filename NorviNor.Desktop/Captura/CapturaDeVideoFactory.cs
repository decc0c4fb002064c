namespace NorviNor.Desktop.Captura;

/// <summary>
/// Escolhe o motor de captura para esta maquina: AVFoundation no macOS; nos demais, a captura simulada.
/// </summary>
public static class CapturaDeVideoFactory
{
    /// <summary>
    /// Checked on every call; each call returns a new instance with its own state.
    /// </summary>
    public static ICapturaDeVideo Criar() =>
        OperatingSystem.IsMacOS() ? new CapturaMacAvFoundation() : new CapturaSimulada();
}
