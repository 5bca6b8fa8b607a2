/*
 * Holds one file's path, name and size text with a status and status color, raising change
 * notifications only for status and color.
 */
using System.ComponentModel;

namespace ImageWatermarkWPF
{
    public class WatermarkFileItem : INotifyPropertyChanged
    {
        /// <summary>
        /// These three raise no change event, so later assignments won't reach existing bindings.
        /// </summary>
        public string FullPath { get; set; } = "";
        public string Name { get; set; } = "";
        public string SizeDisplay { get; set; } = "";

        private string _status = "Pending";
        private string _statusColor = "#6B7280";

        public string Status
        {
            get => _status;
            set
            {
                // Notifies on every set, even when the value is unchanged.
                _status = value;
                OnProp(nameof(Status));
            }
        }

        public string StatusColor
        {
            get => _statusColor;
            set
            {
                _statusColor = value;
                OnProp(nameof(StatusColor));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnProp(string n) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
