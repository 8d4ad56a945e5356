using System.Security.Cryptography;

namespace ObroZo;

public sealed partial class VoiceRecorder
{
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    /// <summary>
    /// The number of audio input devices; 0 means there is no microphone.
    /// </summary>
    public static int Devices() => (int)waveInGetNumDevs();
    /// <summary>
    /// Encodes the recording and hands it to the sender; the audio is zeroed afterwards either way.
    /// </summary>
    public async Task SendTo(Func<byte[], Action, Task> sender)
    {
        byte[] data = await FinishAac();
        try { await sender(data, () => { }); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
}
