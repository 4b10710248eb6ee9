using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VoiceChangerNative {
    /// <summary>
    /// The wave input and output devices that winmm lists; Id is the device index.
    /// </summary>
    public static class AudioEndpoints {
        private const uint WaveMapper = uint.MaxValue;
        private const uint DrvmMapperPreferredGet = 0x2000 + 21;

        public static List<DeviceInfo> Inputs() {
            var devices = new List<DeviceInfo>();
            int count = waveInGetNumDevs();
            for (int index = 0; index < count; index++) {
                var caps = new WaveInCaps();
                if (waveInGetDevCapsW(new UIntPtr((uint)index), ref caps, Marshal.SizeOf(typeof(WaveInCaps))) == 0) devices.Add(new DeviceInfo { Id = index, Name = caps.Name, Display = caps.Name });
            }
            return devices;
        }

        /// <summary>
        /// A VB-Audio cable's input counts as a virtual output: what plays there reaches the
        /// cable's microphone.
        /// </summary>
        public static List<DeviceInfo> Outputs() {
            var devices = new List<DeviceInfo>();
            int count = waveOutGetNumDevs();
            for (int index = 0; index < count; index++) {
                var caps = new WaveOutCaps();
                if (waveOutGetDevCapsW(new UIntPtr((uint)index), ref caps, Marshal.SizeOf(typeof(WaveOutCaps))) != 0) continue;
                bool virtualOutput = caps.Name.IndexOf("CABLE", StringComparison.OrdinalIgnoreCase) >= 0 || caps.Name.IndexOf("VB-Audio", StringComparison.OrdinalIgnoreCase) >= 0;
                devices.Add(new DeviceInfo { Id = index, Name = caps.Name, Display = caps.Name, IsVirtualOutput = virtualOutput });
            }
            return devices;
        }

        /// <summary>
        /// The name of the input Windows prefers, or "" when there is none.
        /// </summary>
        public static string DefaultInputName() {
            uint device, flags;
            if (waveInMessage(new UIntPtr(WaveMapper), DrvmMapperPreferredGet, out device, out flags) != 0) return "";
            foreach (DeviceInfo input in Inputs()) if (input.Id == device) return input.Name;
            return "";
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveInCaps {
            public ushort ManufacturerId, ProductId;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public uint Formats;
            public ushort Channels, Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveOutCaps {
            public ushort ManufacturerId, ProductId;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public uint Formats;
            public ushort Channels, Reserved;
            public uint Support;
        }

        [DllImport("winmm.dll")] private static extern int waveInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int waveInGetDevCapsW(UIntPtr deviceId, ref WaveInCaps caps, int size);
        [DllImport("winmm.dll")] private static extern int waveOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int waveOutGetDevCapsW(UIntPtr deviceId, ref WaveOutCaps caps, int size);
        [DllImport("winmm.dll")] private static extern int waveInMessage(UIntPtr handle, uint message, out uint device, out uint flags);
    }

    /// <summary>
    /// Records a clone sample from the default microphone through an MCI waveaudio device.
    /// </summary>
    public static class VoiceRecorder {
        private const string Alias = "clonesample";
        private static readonly Stopwatch clock = new Stopwatch();

        public static bool IsRecording { get; private set; }

        /// <summary>
        /// False when MCI refuses to open or record.
        /// </summary>
        public static bool Start() {
            if (Mci("open new type waveaudio alias " + Alias) != 0) return false;
            if (Mci("record " + Alias) != 0) { Mci("close " + Alias); return false; }
            clock.Restart();
            IsRecording = true;
            return true;
        }

        /// <summary>
        /// Saves the recording as a WAV file at path and returns its length in seconds; 0 when
        /// nothing was recorded or saved.
        /// </summary>
        public static double Stop(string path) {
            if (!IsRecording) return 0;
            Mci("stop " + Alias);
            double seconds = clock.Elapsed.TotalSeconds;
            IsRecording = false;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            int saved = Mci("save " + Alias + " \"" + path + "\"");
            Mci("close " + Alias);
            return saved == 0 ? seconds : 0;
        }

        private static int Mci(string command) { return mciSendStringW(command, null, 0, IntPtr.Zero); }

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int mciSendStringW(string command, StringBuilder returnString, int returnLength, IntPtr callback);
    }
}
