/*
 * Holds integer settings keyed by section and key joined with a slash. A later SetValue overwrites
 * an earlier one for the same pair. GetValue returns the given default for a pair never set.
 */
namespace Alsaren.DataManager.Process {
    using System.Collections.Generic;

    /// <summary>
    /// Image-processing settings, stored by section and key.
    /// </summary>
    public class ImagePP {
        private readonly Dictionary<string, int> _values = new Dictionary<string, int>();

        public void SetValue(string section, string key, int value) {
            _values[section + "/" + key] = value;
        }

        public int GetValue(string section, string key, int defaultValue) {
            int value;
            return _values.TryGetValue(section + "/" + key, out value) ? value : defaultValue;
        }
    }
}
