/*
 * Records mono 16-bit PCM at 44100 Hz from a Windows input device through the winmm waveIn API,
 * and returns it as a WAV byte array or as AAC. Start opens the device, passing the ready event's
 * handle as the callback, queues four unmanaged buffers and runs Capture on a background task.
 * Each time the event is signaled, Capture copies filled buffers into the audio stream and
 * requeues them. Stop ends that loop, waits for it, resets and closes the device and frees the
 * buffers; Finish and Dispose both go through it. Each instance records only once.
 */
using System.IO;
using System.Security.Cryptography;
using NAudio.Wave;
namespace ObroZo;
public sealed partial class VoiceRecorder:IDisposable{
    /// <summary>
    /// Sequential layout with Pack=2 gives the field offsets the waveIn API reads; ExtraSize stays
    /// 0 for plain PCM.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,Pack=2)] private struct WaveFormat{public ushort FormatTag,Channels;public uint SamplesPerSecond,AverageBytesPerSecond;public ushort BlockAlign,BitsPerSample,ExtraSize;}
    /// <summary>
    /// Capture reads bit 1 of Flags to tell that the device has filled a buffer.
    /// </summary>
    private struct WaveHeader{public IntPtr Data;public uint BufferLength,BytesRecorded;public UIntPtr User;public uint Flags,Loops;public IntPtr Next;public UIntPtr Reserved;}
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInOpen(out IntPtr handle,uint device,ref WaveFormat format,IntPtr callback,UIntPtr instance,uint flags);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(IntPtr handle,IntPtr header,uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(IntPtr handle,IntPtr header,uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInAddBuffer(IntPtr handle,IntPtr header,uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInStart(IntPtr handle);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInReset(IntPtr handle);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInClose(IntPtr handle);
    private readonly AutoResetEvent ready=new(false);
    private readonly List<(IntPtr Header,IntPtr Data)> buffers=[];
    private readonly MemoryStream audio=new();
    private IntPtr handle;
    private volatile bool recording;
    private Task? worker;
    private bool started,disposed;
    private const int SampleRate=44100;
    public const int MaximumSeconds=60;
    /// <summary>
    /// 44100 samples × 2 bytes × 60 s = 5,292,000 bytes, the most audio that is kept.
    /// </summary>
    private const int Limit=SampleRate*2*MaximumSeconds;
    private long recordedBytes;
    /// <summary>
    /// The worker publishes the length through Interlocked, so another thread can read it; 88200
    /// bytes gives 1.0 second.
    /// </summary>
    public double Seconds=>Interlocked.Read(in recordedBytes)/(double)(SampleRate*2);
    private static readonly uint HeaderSize=(uint)System.Runtime.InteropServices.Marshal.SizeOf<WaveHeader>();
    static void Check(uint result){if(result!=0)throw new IOException($"Microphone error {result}. Check Windows microphone privacy settings and input device.");}
    /// <summary>
    /// The started flag makes a second Start throw even after Finish, so one instance gives one
    /// recording.
    /// </summary>
    public void Start(){ObjectDisposedException.ThrowIf(disposed,this);if(started)throw new IOException("Recording has already started. Close this window to record again.");started=true;
        var format=new WaveFormat{FormatTag=1,Channels=1,SamplesPerSecond=SampleRate,AverageBytesPerSecond=SampleRate*2,BlockAlign=2,BitsPerSample=16};
        try{Check(waveInOpen(out handle,uint.MaxValue,ref format,ready.SafeWaitHandle.DangerousGetHandle(),UIntPtr.Zero,0x00050000));
            // Each buffer holds 8820 bytes, which is 0.1 s of audio. The pair is added to buffers
            // before prepare, so Stop frees it even if prepare or add fails.
            for(int index=0;index<4;index++){IntPtr data=System.Runtime.InteropServices.Marshal.AllocHGlobal(8820);IntPtr header=System.Runtime.InteropServices.Marshal.AllocHGlobal((int)HeaderSize);System.Runtime.InteropServices.Marshal.StructureToPtr(new WaveHeader{Data=data,BufferLength=8820},header,false);buffers.Add((header,data));Check(waveInPrepareHeader(handle,header,HeaderSize));Check(waveInAddBuffer(handle,header,HeaderSize));}
            // recording is set before the worker starts, or Capture would exit at once. The device
            // starts last, once the worker is already waiting.
            recording=true;worker=Task.Run(Capture);Check(waveInStart(handle));
        }catch{Stop();throw;}}
    /// <summary>
    /// The event can merge several signals into one wake, so each wake scans every buffer. count
    /// clamps to the space left: with 5,290,000 bytes stored and 8820 recorded, 2000 are kept. At
    /// the limit the loop returns without requeueing. A Check failure faults the task, and Stop
    /// rethrows it.
    /// </summary>
    private void Capture(){while(recording){ready.WaitOne(); if(!recording)return; foreach(var item in buffers){var header=System.Runtime.InteropServices.Marshal.PtrToStructure<WaveHeader>(item.Header);if((header.Flags&1)!=0){int count=Math.Min((int)header.BytesRecorded,Limit-(int)audio.Length);if(count>0){byte[]bytes=new byte[count];System.Runtime.InteropServices.Marshal.Copy(header.Data,bytes,0,count);audio.Write(bytes);Interlocked.Exchange(ref recordedBytes,audio.Length);}if(audio.Length>=Limit)return;Check(waveInAddBuffer(handle,item.Header,HeaderSize));}}}}
    /// <summary>
    /// Setting the event wakes a waiting worker so it sees recording=false. Headers are unprepared
    /// only after waveInReset has returned them. Cleanup finishes before any worker failure is
    /// rethrown.
    /// </summary>
    private void Stop(){recording=false;ready.Set();Exception? failure=null;try{worker?.GetAwaiter().GetResult();}catch(Exception error){failure=error;}worker=null;if(handle!=0){waveInReset(handle);foreach(var item in buffers)waveInUnprepareHeader(handle,item.Header,HeaderSize);waveInClose(handle);handle=0;}foreach(var item in buffers){System.Runtime.InteropServices.Marshal.FreeHGlobal(item.Header);System.Runtime.InteropServices.Marshal.FreeHGlobal(item.Data);}buffers.Clear();if(failure!=null)throw new IOException("Microphone capture failed",failure);}
    /// <summary>
    /// The 0.7 s minimum is 61,740 bytes. The 44-byte header sets the RIFF size to the data length
    /// plus 36.
    /// </summary>
    public byte[] Finish(){ObjectDisposedException.ThrowIf(disposed,this);Stop();if(audio.Length<SampleRate*2*0.7)throw new IOException("Record at least 0.7 seconds before sending");using var stream=new MemoryStream();using(var writer=new BinaryWriter(stream,System.Text.Encoding.ASCII,true)){writer.Write("RIFF"u8);writer.Write((uint)audio.Length+36);writer.Write("WAVEfmt "u8);writer.Write(16);writer.Write((ushort)1);writer.Write((ushort)1);writer.Write(SampleRate);writer.Write(SampleRate*2);writer.Write((ushort)2);writer.Write((ushort)16);writer.Write("data"u8);writer.Write((uint)audio.Length);writer.Write(audio.ToArray());writer.Flush();return stream.ToArray();}}
    /// <summary>
    /// AAC is encoded at 32000 bits per second. Output below 800 bytes or above 2,097,118 bytes
    /// throws. The WAV copy is zeroed in the finally block even when encoding fails.
    /// </summary>
    public async Task<byte[]> FinishAac(){byte[] wave=Finish();try{return await Task.Run(()=>{using var input=new MemoryStream(wave,false);using var reader=new WaveFileReader(input);using var output=new MemoryStream();MediaFoundationEncoder.EncodeToAac(reader,output,32000);var bytes=output.ToArray();if(bytes.Length<800||bytes.Length>2*1024*1024-34)throw new IOException("Voice message is outside the server size limit");return bytes;});}finally{CryptographicOperations.ZeroMemory(wave);}}
    /// <summary>
    /// The stream's buffer is cleared before disposal, and disposed is set even when Stop throws.
    /// </summary>
    public void Dispose(){if(disposed)return;try{Stop();}finally{if(audio.TryGetBuffer(out var secret))secret.AsSpan().Clear();audio.Dispose();ready.Dispose();disposed=true;}}
}
