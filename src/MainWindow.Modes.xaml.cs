/*
 * Declares the enumerations for the player state, play order, output device type and repeat
 * setting, and a loop that takes text messages from other processes over a named pipe.
 */
using NAudio.Wave;
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static nplay24.MeteringSampleProvider;

namespace nplay24
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public enum Modes
        {
            Stop = 0,
            Play,
            Pause,
            Wait_B,
            AB,
            Pause_Wait_B,
            Pause_AB,
        }

        public enum PlayModes
        {
            Folder,
            ShuffleFolder,
            ShuffleAll,
            One,
        }

        public enum SoundDeviceTypes
        {
            MME,
            ASIO,
            WASAPI,
        }

        public enum RepeatModes
        {
            OFF,
            ON,
        }

        private async Task ListenToPipeAsync(Action<string> action)
        {
            while (true)
            {
                // A new server per pass: it waits for one client, reads until that client closes
                // its end, hands the whole text to action and is disposed before the next pass;
                // only an exception ends the loop.
                using var namedPipeServerStream = new NamedPipeServerStream("Nplay24Pipe");
                await namedPipeServerStream.WaitForConnectionAsync();
                using var streamReader = new StreamReader(namedPipeServerStream);
                var pipeMessage = await streamReader.ReadToEndAsync();
                action(pipeMessage);
            }
        }
    }
}
