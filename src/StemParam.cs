/*
 * Holds one stem's volume and on/off switch for data binding. Each setter that really changes its
 * value raises PropertyChanged and then calls MainWindow.Instance.UpdateMix with Index. So Index
 * must match the stem's slot, and MainWindow.Instance must be set, before any change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace nplay24
{
    /// <summary>
    /// Volume and on/off state of one stem; a change remixes the stems.
    /// </summary>
    public class StemParam : INotifyPropertyChanged
    {
        private float volume = 1f;
        private bool enabled = true;

        public string Name { get; set; } = "";

        /// <summary>
        /// Position in StemParams and in the mixer's Mix array.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 0..1
        /// </summary>
        public float Volume
        {
            get => volume;
            set
            {
                if (volume == value) return;
                volume = value;
                OnPropertyChanged();
                MainWindow.Instance.UpdateMix(Index);
            }
        }

        public bool Enabled
        {
            get => enabled;
            set
            {
                if (enabled == value) return;
                enabled = value;
                OnPropertyChanged();
                MainWindow.Instance.UpdateMix(Index);
            }
        }

        /// <summary>
        /// Each setter skips equal values, so Reset on a stem already at 1 and on gives no
        /// notification or remix; otherwise it can remix up to twice.
        /// </summary>
        public void Reset()
        {
            Volume = 1f;
            Enabled = true;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
