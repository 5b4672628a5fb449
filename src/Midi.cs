using System.Collections.Generic;
using NAudio;
using NAudio.Midi;

namespace nplay24
{
    /// <summary>
    /// Sounds notes on the first MIDI output device. Without one, every call does nothing.
    /// </summary>
    public class Midi
    {
        private readonly MidiOut? midiOut;

        // Notes sounding on each of the 16 channels, so they can be ended together.
        private readonly HashSet<int>[] soundingNotes = new HashSet<int>[16];

        public Midi()
        {
            for (int i = 0; i < soundingNotes.Length; i++)
            {
                soundingNotes[i] = new HashSet<int>();
            }

            if (MidiOut.NumberOfDevices > 0)
            {
                // A device held by another program cannot be opened; the player then stays silent.
                try
                {
                    midiOut = new MidiOut(0);
                }
                catch (MmException)
                {
                }
            }
        }

        /// <summary>
        /// ch is 0-based (0..15); NAudio numbers channels from 1.
        /// </summary>
        public void NoteOn(int ch, int note, int vel)
        {
            midiOut?.Send(MidiMessage.StartNote(note, vel, ch + 1).RawData);
            soundingNotes[ch].Add(note);
        }

        public void AllNotesOffByArray(int ch)
        {
            foreach (var note in soundingNotes[ch])
            {
                midiOut?.Send(MidiMessage.StopNote(note, 0, ch + 1).RawData);
            }
            soundingNotes[ch].Clear();
        }
    }
}
