/*
 * Polls one registry value on a thread-pool timer and raises RegistryValueChanged whenever its
 * string form differs from the last one read. Start records that first reading before the timer
 * begins, and Stop disposes the timer.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.Service.Utilities
{
    public class RegistryValueChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Watches one registry value and raises RegistryValueChanged when its data changes (it reads
    /// the value every half second).
    /// </summary>
    public class RegistryValueChange
    {
        private readonly RegistryKey _hive;
        private readonly string _subKey;
        private readonly string _valueName;
        private Timer _timer;
        private string _last;

        public event EventHandler<RegistryValueChangedEventArgs> RegistryValueChanged;

        public RegistryValueChange(RegistryKey hive, string subKey, string valueName)
        {
            _hive = hive;
            _subKey = subKey;
            _valueName = valueName;
        }

        public void Start()
        {
            // The baseline is taken here, so a value that is already present when Start runs
            // raises no event, and handlers are called on thread-pool threads, not on the
            // caller's.
            _last = Read();
            _timer = new Timer(Poll, null, 500, 500);
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        private void Poll(object state)
        {
            string current = Read();
            // A missing key or value reads as null, so a value that appears or disappears also
            // counts as a change.
            if (current != _last)
            {
                _last = current;
                RegistryValueChanged?.Invoke(this, new RegistryValueChangedEventArgs());
            }
        }

        private string Read()
        {
            using (RegistryKey key = _hive.OpenSubKey(_subKey))
            {
                object value = key == null ? null : key.GetValue(_valueName);
                return value == null ? null : value.ToString();
            }
        }
    }
}
